/*
 * Tests voice memos against a fake microphone that replays a known WAV file. This means every
 * recording's bytes can be predicted exactly. The constructor writes seeded random samples behind
 * a header and points the microphone at that file through an environment variable. Record captures
 * two buffers, and Expected rebuilds the file a save should produce from a given byte count. The
 * tests compare the saved sound files byte for byte and check the prompts, app-bar states and
 * stored rows around recording, playback, saving, re-recording and deleting.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CloudNotes.Tests
{
    public class VoiceMemoTests : IDisposable
    {
        readonly Phone phone = new Phone();
        /// <summary>
        /// These are the bytes the fake microphone replays, and recordings should reproduce a
        /// prefix of them.
        /// </summary>
        readonly byte[] heard = new byte[64000];

        public VoiceMemoTests()
        {
            // A fixed seed makes the samples the same on every run, so the expected files stay
            // stable.
            new Random(7).NextBytes(heard);
            var wav = Path.Combine(phone.Folder, "heard.wav");
            using (var file = File.Create(wav))
            {
                // The header is written for mono at 16000 Hz, and the sound bytes follow it
                // directly.
                voicememo.WriteHeader(file, heard.Length, 1, 16000);
                file.Write(heard, 0, heard.Length);
            }
            // Recordings in this test read from this file instead of a real device.
            Environment.SetEnvironmentVariable("CLOUDNOTES_MICROPHONE", wav);
        }

        public void Dispose() { phone.Dispose(); }

        /// <summary>Records two half-second buffers on the open voice page.</summary>
        void Record()
        {
            phone.Host.Tap("recordButton");
            phone.Host.Wait(1250);
            phone.Host.Tap("stopButton");
        }

        string SoundPath(BabyMemo memo)
        {
            // Stored sound paths use backslashes, so they are converted before being combined with
            // the store folder.
            return Path.Combine(phone.Store, memo.sound.Replace('\\', '/'));
        }

        byte[] SoundFile(BabyMemo memo)
        {
            return File.ReadAllBytes(SoundPath(memo));
        }

        /// <summary>
        /// Builds what a saved sound should be: a header for the given byte count followed by that
        /// many bytes of heard. One buffer is 16000 bytes, so Record's two buffers give
        /// Expected(32000).
        /// </summary>
        byte[] Expected(int samples)
        {
            var expected = new MemoryStream();
            voicememo.WriteHeader(expected, samples, 1, 16000);
            expected.Write(heard, 0, samples);
            return expected.ToArray();
        }

        [Fact]
        public void RecordPlayAndSaveWritesTheHeaderAndWhatTheMicrophoneHeard()
        {
            phone.Host.Tap("voice");
            Record();
            phone.Host.Tap("playButton");
            Assert.Contains("播放\n", phone.Screen);
            // While playback runs, only Stop is enabled.
            Assert.Contains("app bar: [录音 (off)] [播放 (off)] [停止] [保存 (off)]", phone.Screen);
            // The wait outlasts the recorded length, so playback finishes and the other buttons
            // come back.
            phone.Host.Wait(1300);
            Assert.Contains("app bar: [录音] [播放] [停止 (off)] [保存]", phone.Screen);
            phone.Host.Tap("saveButton");
            var memo = App.ViewModel.AllBabyMemos.First();
            Assert.Equal("s", memo.memotype);
            Assert.Equal(Expected(32000), SoundFile(memo));
            Assert.Equal("s", phone.Stored.Single().memotype);
        }

        [Theory]
        [InlineData("ok", 1)]
        [InlineData("cancel", 0)]
        public void LeavingAfterRecordingAsksWhetherToSave(string answer, int saved)
        {
            phone.Host.Tap("voice");
            Record();
            phone.Host.Answer(answer);
            phone.Host.Back();
            Assert.Contains("是否保存当前录音？", phone.Output.ToString());
            Assert.Equal(saved, phone.Stored.Length);
            // With cancel no sound file stays in the sound folder, and with ok exactly one does.
            Assert.Equal(saved, Directory.GetFiles(Path.Combine(phone.Store, "sound")).Length);
        }

        [Fact]
        public void ASavedVoiceMemoPlaysWithoutItsHeaderAndIsRecordedAgain()
        {
            phone.Host.Tap("voice");
            Record();
            phone.Host.Tap("saveButton");
            var memo = App.ViewModel.AllBabyMemos.First();
            phone.Host.Select("allToDoItemsListBox", 0);
            Assert.Contains("app bar: [录音] [播放] [停止 (off)] [保存]", phone.Screen);
            // Saving a loaded memo without recording again must give the same file, with no second
            // header added.
            phone.Host.Tap("saveButton");
            Assert.Equal(Expected(32000), SoundFile(memo));
            phone.Host.Select("allToDoItemsListBox", 0);
            phone.Host.Tap("recordButton");
            // A 600 ms wait captures one buffer, so the re-recorded file holds 16000 bytes.
            phone.Host.Wait(600);
            phone.Host.Tap("stopButton");
            phone.Host.Tap("saveButton");
            Assert.Equal(Expected(16000), SoundFile(memo));
            // Recording again overwrites the memo's existing file and keeps its stored path
            // instead of adding a new file.
            Assert.Single(Directory.GetFiles(Path.Combine(phone.Store, "sound")));
            Assert.Equal(memo.sound, phone.Stored.Single().sound);
            phone.Host.Select("allToDoItemsListBox", 0);
            phone.Host.Answer("ok");
            phone.Host.Tap("删除");
            Assert.Empty(phone.Stored);
        }

        [Fact]
        public void VoiceForAPhotoIsPlayedFromTheViewer()
        {
            // The photo is queued as the camera's result before camr is tapped.
            phone.Host.Answer(phone.Photo(320, 240));
            phone.Host.Tap("camr");
            phone.Host.Select("allToDoItemsListBox", 0);
            phone.Host.Tap("录音");
            Record();
            phone.Host.Tap("saveButton");
            var memo = App.ViewModel.AllBabyMemos.Single();
            Assert.Equal("i", memo.memotype);
            Assert.Equal(Expected(32000), SoundFile(memo));
            Assert.Contains("=== /viewer.xaml?selectedItem=0 ===", phone.Screen);
            Assert.Contains("[播放]", phone.Screen);
            phone.Host.Tap("播放");
            Assert.False(phone.Host.Closed);
            Assert.DoesNotContain("无法读取", phone.Output.ToString());
            File.Delete(SoundPath(memo));
            // Two dialogs follow a failed play, so two answers are queued.
            phone.Host.Answer("ok", "ok");
            phone.Host.Tap("播放");
            Assert.Contains("无法读取 " + memo.sound, phone.Output.ToString());
            // A file that is not a wave file must fail playback without closing the app.
            File.WriteAllText(SoundPath(memo), "not a wave file");
            phone.Host.Answer("ok", "ok");
            phone.Host.Tap("播放");
            Assert.False(phone.Host.Closed);
        }

        [Fact]
        public void LeavingWhileRecordingStopsTheMicrophone()
        {
            phone.Host.Tap("voice");
            phone.Host.Tap("recordButton");
            phone.Host.Answer("cancel");
            phone.Host.Back();
            phone.Host.Tap("voice");
            Record();
            phone.Host.Tap("saveButton");
            // The earlier recording was stopped when leaving, so this one starts from the
            // beginning of the microphone data.
            Assert.Equal(Expected(32000), SoundFile(phone.Stored.Single()));
        }

        [Fact]
        public void ANewVoiceMemoSavedOnTheWayToTheTextPageIsSavedOnce()
        {
            phone.Host.Tap("voice");
            Record();
            // Answering ok saves the new recording while moving to the text page.
            phone.Host.Answer("ok");
            phone.Host.Tap("文字");
            phone.Host.Back();
            phone.Host.Tap("文字");
            phone.Host.Back();
            // After the first save, leaving and saving again must update that same memo rather
            // than store a second one.
            phone.Host.Tap("saveButton");
            Assert.False(phone.Host.Closed);
            Assert.Equal(Expected(32000), SoundFile(phone.Stored.Single()));
        }

        [Fact]
        public void TextFromANewOrSavedVoiceMemoOpensTheTextPage()
        {
            phone.Host.Tap("voice");
            phone.Host.Tap("文字");
            Assert.Contains("=== /textmemo.xaml ===", phone.Screen);
            phone.Host.Type("TextBox", "new");
            phone.Host.Tap("保存");
            phone.Host.Back();
            phone.Host.Tap("voice");
            Record();
            phone.Host.Tap("saveButton");
            phone.Host.Select("allToDoItemsListBox", 0);
            phone.Host.Tap("文字");
            Assert.Contains("=== /textmemo.xaml?selectedItem=0 ===", phone.Screen);
        }
    }
}
