/*
 * Checks sign-in and upload against the simulated SkyDrive, a folder in the phone's drive path.
 * Sign-in shows the profile and makes the app folder with its bigpic, smallpic and sound
 * subfolders only when they are missing. Upload sends each memo's files once and records that in
 * the database. Drive lists what exists, so each test compares the folder tree before and after
 * its steps.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CloudNotes.Tests
{
    public class SkyDriveTests : IDisposable
    {
        readonly Phone phone = new Phone();

        public SkyDriveTests()
        {
            // The phone field is set up before this body runs, so the app is already started when
            // the name is set. Only later reads, such as sign-in, see it.
            Environment.SetEnvironmentVariable("CLOUDNOTES_LIVE_NAME", "Ada Lovelace");
        }

        public void Dispose() { phone.Dispose(); }

        string AppFolder { get { return Path.Combine(phone.Drive, "IxnevikCloudNotes"); } }

        string[] Drive()
        {
            if (!Directory.Exists(phone.Drive)) return new string[0];
            // Relative paths in ordinal order make the list comparable with a fixed array. A drive
            // folder that was never made gives an empty list.
            return Directory.GetFileSystemEntries(phone.Drive, "*", SearchOption.AllDirectories)
                .Select(p => Path.GetRelativePath(phone.Drive, p)).OrderBy(p => p, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void FirstSignInShowsTheProfileAndMakesTheFoldersOnce()
        {
            phone.Host.Tap("signInButton");
            Assert.Contains("Ada Lovelace", phone.Screen);
            Assert.Contains("<image " + new Uri(Path.Combine(phone.Drive, "me.jpg")).AbsoluteUri + ">", phone.Screen);
            var made = new[] { "IxnevikCloudNotes", "IxnevikCloudNotes/bigpic", "IxnevikCloudNotes/smallpic", "IxnevikCloudNotes/sound" };
            Assert.Equal(made, Drive());
            // Relaunching and signing in again must find the existing folders and make none twice.
            phone.Start();
            phone.Host.Tap("signInButton");
            Assert.Equal(made, Drive());
            Assert.Equal(new[] { "IxnevikCloudNotes", "bigpic", "smallpic", "sound" }, App.LiveViewModel.Albums.Select(a => a.Title));
            Assert.Equal("bigpic", App.LiveViewModel.bigpicSkyDrive.Title);
        }

        [Fact]
        public void UploadSendsEachFileOnceAndSavesTheFlags()
        {
            phone.Host.Tap("text");
            phone.Host.Type("TextBox", "words");
            phone.Host.Tap("保存");
            phone.Host.Answer(phone.Photo(320, 240));
            phone.Host.Tap("camr");
            phone.Host.Tap("voice");
            phone.Host.Tap("recordButton");
            // With the silent stub microphone, this records a short sound memo, so the upload has
            // a text, a photo and a sound memo.
            phone.Host.Tap("stopButton");
            phone.Host.Tap("saveButton");
            phone.Host.Tap("signInButton");
            phone.Host.Tap("btnTextUpload");

            var photo = phone.Stored.Single(m => m.memotype == "i");
            var voice = phone.Stored.Single(m => m.memotype == "s");
            Assert.True(photo.bigpicuploaded && photo.smallpicuploaded && voice.sounduploaded);
            // Flags are set only for files a memo has: a photo has no sound and a sound memo no
            // picture.
            Assert.False(photo.sounduploaded || voice.bigpicuploaded);
            var name = Path.GetFileName(photo.bigpic.Replace('\\', '/'));
            Assert.Equal(File.ReadAllBytes(Path.Combine(phone.Store, "bigpic", name)), File.ReadAllBytes(Path.Combine(AppFolder, "bigpic", name)));
            Assert.True(File.Exists(Path.Combine(AppFolder, "smallpic", name)));
            Assert.True(File.Exists(Path.Combine(AppFolder, "sound", Path.GetFileName(voice.sound.Replace('\\', '/')))));

            // Deleting the uploaded copies and relaunching shows that the second upload relies on
            // the saved flags. It sends nothing, even though the files are gone from the drive.
            foreach (var file in Directory.GetFiles(AppFolder, "*", SearchOption.AllDirectories)) File.Delete(file);
            phone.Start();
            phone.Host.Tap("signInButton");
            phone.Host.Tap("btnTextUpload");
            Assert.Empty(Directory.GetFiles(AppFolder, "*", SearchOption.AllDirectories));
        }

        [Theory]
        [InlineData("cancel", 0)]
        [InlineData("ok", 4)]
        public void UploadBeforeTheFoldersAreKnownOffersToMakeThem(string answer, int made)
        {
            phone.Host.Answer(answer);
            phone.Host.Tap("btnTextUpload");
            // Output collects the text the app shows, so the question can be checked there.
            Assert.Contains("尚未在SkyDrive上创建", phone.Output.ToString());
            Assert.Equal(made, Drive().Length);
        }

        [Fact]
        public void ADeletedSubfolderIsMadeAgainInsideTheAppFolder()
        {
            phone.Host.Tap("signInButton");
            Directory.Delete(Path.Combine(AppFolder, "sound"));
            phone.Start();
            phone.Host.Tap("signInButton");
            // The missing sound folder must come back under the app folder, not at the top of the
            // drive.
            Assert.Equal(new[] { "IxnevikCloudNotes", "IxnevikCloudNotes/bigpic", "IxnevikCloudNotes/smallpic", "IxnevikCloudNotes/sound" }, Drive());
            Assert.Equal("sound", App.LiveViewModel.soundSkyDrive.Title);
        }
    }
}
