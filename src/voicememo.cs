using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Data.Linq;
using System.Linq;
using System.Runtime.CompilerServices;
using System.IO;
using System.Windows.Media.Imaging;
using System.IO.IsolatedStorage;
using System.Threading;
using System.Windows.Threading;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;

namespace CloudNotes
{
    public partial class voicememo : PhoneApplicationPage
    {
        /// <summary>
        /// Microphone.Default is shared by the whole app; this page only attaches its BufferReady
        /// handler while recording and detaches it in stopButton_Click, which also runs when the
        /// page is left with back while recording.
        /// </summary>
        Microphone microphone = Microphone.Default;

        // Allows us to store off the captured data
        MemoryStream stream = new MemoryStream();

        // Buffer for microphone data
        private const int BYTES_PER_SAMPLE = 2;
        /// <summary>
        /// Sized in recordButton_Click from BufferDuration, so each BufferReady fills it
        /// completely; it stays null until the first recording starts.
        /// </summary>
        private byte[] buffer;

        // Sound effect instance used for playback
        private SoundEffectInstance soundInstance;

        // Sound played
        private bool soundIsPlaying = false;

        // Blank image for microphone and speaker
        BitmapImage blankImage;

        // Microphone image for microphone
        BitmapImage microphoneImage;

        // Speaker image for speaker
        BitmapImage speakerImage;
		
		private string selectedItem;
        DateTime now;
        string nowstr;
        /// <summary>
        /// Relative isolated-storage path; the constructor sets a timestamped default, and
        /// OnNavigatedTo replaces it with the memo's existing file so a save overwrites that file.
        /// </summary>
        private string isoVoiceFileName = "";
        private BabyMemo memo;
        /// <summary>
        /// Set once recording starts and cleared once the recording is saved, by saveButton_Click or
        /// the prompt, so leaving the page after recording without saving asks whether to save.
        /// </summary>
        private bool changed = false;
        /// <summary>
        /// True when the page was opened without selectedItem, until the memo is first saved; then
        /// the memo is inserted on save rather than updated, and delete skips the database.
        /// </summary>
        private bool newitem = false;
        DispatcherTimer dt;

        public voicememo()
        {
            InitializeComponent();
            // Timer to simulate the XNA game loop (Microphone is from XNA)
            dt = new DispatcherTimer();
            // 33 ms is about 30 updates per second, frequent enough for XNA audio and microphone
            // events to be pumped and for the end of playback to be noticed promptly.
            dt.Interval = TimeSpan.FromMilliseconds(33);
            dt.Tick += new EventHandler(dt_Tick);
            dt.Start();

            // Load in our microphone/speaker images
            blankImage = new BitmapImage(new Uri("Icons/blank.png", UriKind.RelativeOrAbsolute));
            microphoneImage = new BitmapImage(new Uri("Icons/microphone.png", UriKind.RelativeOrAbsolute));
            speakerImage = new BitmapImage(new Uri("Icons/speaker.png", UriKind.RelativeOrAbsolute));
			now = System.DateTime.Now;
			// Second resolution only: two recordings started within the same second would get the
			// same file name.
			nowstr = now.ToString("yyyyMMdd_HHmmss");
			isoVoiceFileName = "sound\\" + nowstr + ".wav";
		}

        // XNA's FrameworkDispatcher is updated by the timer
        void dt_Tick(object sender, EventArgs e)
        {
            try
            {
                // Microphone and SoundEffect events are raised only while
                // FrameworkDispatcher.Update runs; failures are swallowed so the timer keeps
                // ticking.
                FrameworkDispatcher.Update();
            }
            catch { }

            // If a sound is playing and we reach the end, make sure the user can play/record sound again
            if (soundIsPlaying)
            {
                // soundInstance is created on the playback thread, so soundIsPlaying is set only
                // after it exists; checking the flag first avoids reading a null instance.
                if (soundInstance.State != SoundState.Playing)
                {
                    soundIsPlaying = false;
                    SetButtonStates(true, true, false, true);
                    UserHelp.Text = "点击播放\n或 录音";
                    this.StatusImage.Source = blankImage;
                }
            }
        }

        // Event handler to read the microphone buffer as it is filled and copy it to a stream
        void microphone_BufferReady(object sender, EventArgs e)
        {
            // GetData copies exactly buffer.Length bytes of 16-bit mono PCM, so the stream grows
            // in 500 ms chunks.
            microphone.GetData(buffer);
            // Store the buffer in the MemoryStream for later decode
            stream.Write(buffer, 0, buffer.Length);
        }

        // Start recording the microphone
        private void recordButton_Click(object sender, EventArgs e)
        {
            // Set the length of the buffer in time(milliseconds)
            microphone.BufferDuration = TimeSpan.FromMilliseconds(500);
            // At a 16000 Hz sample rate, 500 ms is 8000 samples × 2 bytes = 16000 bytes.
            buffer = new byte[microphone.GetSampleSizeInBytes(microphone.BufferDuration)];

            // Discards earlier audio, including audio loaded from the memo's file, so a new
            // recording replaces it rather than appending.
            stream.SetLength(0);

            // Event handler to read the microphone data as it is collected
            microphone.BufferReady += new EventHandler<EventArgs>(microphone_BufferReady);

            // Start recording
            microphone.Start();
            SetButtonStates(false, false, true, false);
            UserHelp.Text = "录音";
            this.StatusImage.Source = microphoneImage;
            changed = true;
        }

        // Stop recording or playing, whichever is appropriate
        private void stopButton_Click(object sender, EventArgs e)
        {
            // soundInstance is null until the playback thread of the first play has created it, so
            // it is checked before its state is read.
            if (microphone.State == MicrophoneState.Started)
            {
                // In RECORD mode, user clicked the 
                // stop button to end recording
                microphone.BufferReady -= new EventHandler<EventArgs>(microphone_BufferReady);
                microphone.Stop();
            }
            else if (soundInstance != null && soundInstance.State == SoundState.Playing)
            {
                // In PLAY mode, user clicked the 
                // stop button to end playing back
                soundInstance.Stop();
            }

            SetButtonStates(true, true, false, true);
            UserHelp.Text = "就绪";
            this.StatusImage.Source = blankImage;
        }

        // Plays the captured audio
        private void playButton_Click(object sender, EventArgs e)
        {
            // An empty stream would give SoundEffect no samples, so play does nothing until audio
            // has been recorded or loaded.
            if (stream.Length > 0)
            {
                SetButtonStates(false, false, true, false);
                UserHelp.Text = "播放";
                this.StatusImage.Source = speakerImage;

                Thread playThrd = new Thread(new ThreadStart(playSound));
                playThrd.Start();
            }
        }

        /// <summary>
        /// The raw PCM is copied with ToArray, and the SoundEffect is given the microphone's
        /// current sample rate; the sample rate written in the file header is not read back.
        /// </summary>
        private void playSound()
        {
            // Play the audio on a separate thread, not on the UI thread.
            SoundEffect sound = new SoundEffect(stream.ToArray(), microphone.SampleRate, AudioChannels.Mono);
            soundInstance = sound.CreateInstance();
            soundIsPlaying = true;
            soundInstance.Play();
        }

        // Sets button states for each mode (RECORD, PLAY and IDLE)
        private void SetButtonStates(bool recordEnabled, bool playEnabled, bool stopEnabled, bool saveEnabled)
        {
            (this.ApplicationBar.Buttons[0] as ApplicationBarIconButton).IsEnabled = recordEnabled;
            (this.ApplicationBar.Buttons[1] as ApplicationBarIconButton).IsEnabled = playEnabled;
            (this.ApplicationBar.Buttons[2] as ApplicationBarIconButton).IsEnabled = stopEnabled;
			(this.ApplicationBar.Buttons[3] as ApplicationBarIconButton).IsEnabled = saveEnabled;
		}
		
		/// <summary>
		/// The selectedItem query value is an index into AllBabyMemos, so it only identifies the
		/// same memo as long as that list's order does not change between pages.
		/// </summary>
		protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Handles selectedItem value on navigation to retrieve an individual item
            if (NavigationContext.QueryString.ContainsKey("selectedItem"))
            {
                selectedItem = NavigationContext.QueryString["selectedItem"];
                memo = App.ViewModel.AllBabyMemos.ElementAt<BabyMemo>(
                    Int32.Parse(selectedItem));

                // A memo with no sound, or whose file is missing, leaves the page idle with only
                // record enabled, as declared in the XAML.
                if (memo.sound != null && !memo.sound.Equals(""))
                {
                    string soundFile = memo.sound;
                    using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        if (isoStore.FileExists(soundFile))
                        {
                            using (IsolatedStorageFileStream soundstream = isoStore.OpenFile(soundFile, FileMode.Open, FileAccess.Read))
                            {
                                isoVoiceFileName = soundFile;

                                MemoryStream stream2 = new MemoryStream();
                                soundstream.CopyTo(stream2);
                                // Skips the 44-byte header written by WriteHeader so only PCM
                                // samples reach the playback stream; CopyTo starts at the position.
                                stream2.Seek(44, SeekOrigin.Begin);
                                // Store the buffer in the MemoryStream for later decode
                                stream.Seek(0, SeekOrigin.Begin);
                                stream.SetLength(0);
                                stream2.CopyTo(stream);

                                SetButtonStates(true, true, false, true);
                                UserHelp.Text = "点击播放\n或 录音";
                            }
                        }
                    }
                }
            }
			else if (memo == null)
			{
				newitem = true;
				// memotime reuses the time set in the constructor, which is the same time as the
				// default file name.
				memo = new BabyMemo { memotype = "s", memotime = now };
            }
        }
        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            if (e.NavigationMode == System.Windows.Navigation.NavigationMode.Back)
            {
                dt.Stop();
                if (microphone.State == MicrophoneState.Started)
                    stopButton_Click(this, EventArgs.Empty);
            }
            if (changed)
            {
                // Runs on every navigation away, including to the text page, while there are
                // unsaved recordings.
                MessageBoxResult result = MessageBox.Show("是否保存当前录音？", "信息提示", MessageBoxButton.OKCancel);

                if (result.Equals(MessageBoxResult.OK))
                {
                    using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // Check to see if the file exists.
                        if (isoStore.FileExists(isoVoiceFileName))
                        {
                            // CreateFile would also truncate the file; deleting first keeps the
                            // old recording from surviving if it is longer.
                            isoStore.DeleteFile(isoVoiceFileName);
                        }
                        using (IsolatedStorageFileStream voicestream = isoStore.CreateFile(isoVoiceFileName))
                        {
                            // Store the buffer in the MemoryStream for later decode
                            byte[] bytes = stream.ToArray();
                            // The channel count 1 matches the mono format used for both recording
                            // and playback.
                            WriteHeader(voicestream, bytes.Length, 1, microphone.SampleRate);
                            voicestream.Write(bytes, 0, bytes.Length);

                            voicestream.Close();
                        }
                    }
                    memo.sound = isoVoiceFileName;
                    if (newitem)
                    {
                        App.ViewModel.AddBabyMemo(memo);
                        newitem = false;
                    }
                    else
                    {
                        App.ViewModel.SaveChangesToDB();
                    }
                    changed = false;
                }
            }
            base.OnNavigatedFrom(e);
        }
        private void saveButton_Click(object sender, EventArgs e)
        {
            using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isoStore.FileExists(isoVoiceFileName))
                {
                    isoStore.DeleteFile(isoVoiceFileName);
                }
                // A new timestamped name is chosen after the old file is deleted, so the memo
                // points to a new file and the old recording is removed.
                now = System.DateTime.Now;
                nowstr = now.ToString("yyyyMMdd_HHmmss");
                isoVoiceFileName = "sound\\" + nowstr + ".wav";
                using (IsolatedStorageFileStream voicestream = isoStore.CreateFile(isoVoiceFileName))
                {
                    // Store the buffer in the MemoryStream for later decode
                    byte[] bytes = stream.ToArray();
                    WriteHeader(voicestream, bytes.Length, 1, microphone.SampleRate);
                    voicestream.Write(bytes, 0, bytes.Length);
                    
                    voicestream.Close();

                    changed = false;
                }
            }
            memo.sound = isoVoiceFileName;
            if (newitem)
            {
                App.ViewModel.AddBabyMemo(memo);
            }
            else
            {
                App.ViewModel.SaveChangesToDB();
            }
            // changed was cleared above, so OnNavigatedFrom will not ask a second time.
            NavigationService.GoBack();          
        }

        /// <summary>
        /// These are the ASCII tag bytes of the RIFF/WAVE header, written in the same order as the
        /// header layout.
        /// </summary>
        private static byte[] RIFF_HEADER = new byte[] { 0x52, 0x49, 0x46, 0x46 };
        private static byte[] FORMAT_WAVE = new byte[] { 0x57, 0x41, 0x56, 0x45 };
        private static byte[] FORMAT_TAG = new byte[] { 0x66, 0x6D, 0x74, 0x20 };
        private static byte[] AUDIO_FORMAT = new byte[] { 0x01, 0x00 };
        private static byte[] SUBCHUNK_ID = new byte[] { 0x64, 0x61, 0x74, 0x61 };

        /// <summary>
        /// Writes a fixed 44-byte PCM header. byteStreamSize is the data length only: for 16000
        /// data bytes the RIFF size is 16000 + 36 = 16036.
        /// </summary>
        public static void WriteHeader(Stream targetStream, int byteStreamSize, int channelCount, int sampleRate)
        {
            // For mono at 16000 Hz: 16000 × 1 × 2 = 32000 bytes per second; blockAlign = 2.
            int byteRate = sampleRate * channelCount * BYTES_PER_SAMPLE; // sample rate * # of channels * bits per sample/8
            int blockAlign = channelCount * BYTES_PER_SAMPLE;            // # of channels * bits per sample/8

            targetStream.Write(RIFF_HEADER, 0, RIFF_HEADER.Length);//0~4
            targetStream.Write(PackageInt(byteStreamSize + 44 - 8, 4), 0, 4);//4~8
            targetStream.Write(FORMAT_WAVE, 0, FORMAT_WAVE.Length);//8~12
            targetStream.Write(FORMAT_TAG, 0, FORMAT_TAG.Length);//12~16
            targetStream.Write(PackageInt(16, 4), 0, 4);//16~20
            targetStream.Write(AUDIO_FORMAT, 0, AUDIO_FORMAT.Length);//20~22
            targetStream.Write(PackageInt(channelCount, 2), 0, 2);//22~24
            targetStream.Write(PackageInt(sampleRate, 4), 0, 4);//24~28
            targetStream.Write(PackageInt(byteRate, 4), 0, 4);//28~32
            targetStream.Write(PackageInt(blockAlign, 2), 0, 2);//32~34
            // Bits per sample, which must agree with BYTES_PER_SAMPLE × 8.
            targetStream.Write(PackageInt(16, 2), 0, 2);//34~36
            targetStream.Write(SUBCHUNK_ID, 0, SUBCHUNK_ID.Length);//36~40
            targetStream.Write(PackageInt(byteStreamSize, 4), 0, 4);//40~44
        }

        // generates the fourByteInt from an integer. Length of returned byte array = 2 or 4 
        private static byte[] PackageInt(int source, int length = 2)
        {
            switch (length)
            {
                case 2:
                case 4:
                    byte[] data = new byte[length];
                    // Little-endian byte order, as WAV requires; for example 0x00003E80 gives 80
                    // 3E 00 00.
                    data[0] = (byte)(source & 0xFF);
                    data[1] = (byte)((source >> 8) & 0xFF);

                    if (length == 4)
                    {
                        data[2] = (byte)((source >> 16) & 0xFF);
                        data[3] = (byte)((source >> 24) & 0xFF);
                    }
                    return data;

                default:
                    throw new ArgumentException("length must be either 2 or 4", "length");
            }
        }
        /// <summary>
        /// The length fields are written as zero here; UpdateWavHeader fills them in once the
        /// stream is complete.
        /// </summary>
        public void WriteWavHeader(Stream stream, int sampleRate)
        {
            var encoding = System.Text.UTF8Encoding.UTF8;

            // Write out a stub header, since we may not know the eventual length
            stream.Write(encoding.GetBytes("RIFF"), 0, 4); // RIFF
            stream.Write(BitConverter.GetBytes(0), 0, 4); // Placeholder for length
            stream.Write(encoding.GetBytes("WAVE"), 0, 4); // WAVE
            stream.Write(encoding.GetBytes("fmt "), 0, 4); // Start of sub-chunk format
            stream.Write(BitConverter.GetBytes(16), 0, 4); // Length of sub-chunk
            stream.Write(BitConverter.GetBytes(System.Convert.ToInt16(1)), 0, 2); // PCM audio
            stream.Write(BitConverter.GetBytes(System.Convert.ToInt16(1)), 0, 2); // Channels (mono)
            stream.Write(BitConverter.GetBytes(sampleRate), 0, 4); // Sample rate
            stream.Write(BitConverter.GetBytes(sampleRate * 2), 0, 4); // Average bytes per second
            stream.Write(BitConverter.GetBytes(System.Convert.ToInt16(2)), 0, 2); // Block align
            stream.Write(BitConverter.GetBytes(System.Convert.ToInt16(16)), 0, 2); // Bit depth
            stream.Write(encoding.GetBytes("data"), 0, 4); // Data header
            stream.Write(BitConverter.GetBytes(0), 0, 4); // Placeholder for length
        }
        public void UpdateWavHeader(Stream stream)
        {
            if (!stream.CanSeek) throw new Exception("Can't seek stream to update wav header");

            // The caller's position is restored at the end so that writing can continue after the
            // header is patched.
            var pos = stream.Position;

            // Fill out the length placeholder in the header
            stream.Seek(4, SeekOrigin.Begin);
            // The RIFF size leaves out its own 8-byte tag and length field, and the data size
            // leaves out the whole 44-byte header.
            stream.Write(BitConverter.GetBytes((int)stream.Length - 8), 0, 4);

            // Fill out the data chunk length placeholder in the header
            stream.Seek(40, SeekOrigin.Begin);
            stream.Write(BitConverter.GetBytes((int)stream.Length - 44), 0, 4);

            stream.Seek(pos, SeekOrigin.Begin);
        }

        private void gobackMenuItem_Click(object sender, EventArgs e)
        {
            NavigationService.GoBack();
        }

        private void deleteMenuItem_Click(object sender, EventArgs e)
        {
            MessageBoxResult result = MessageBox.Show("确定删除此项的所有内容吗，包括图片、录音、文字？", "信息提示", MessageBoxButton.OKCancel);

            // A new, unsaved memo has no database row, so it is simply abandoned.
            if (result.Equals(MessageBoxResult.OK) && !newitem)
            {
                App.ViewModel.DeleteBabyMemo(memo);
            }
			
            NavigationService.GoBack();
        }

        private void textMenuItem_Click(object sender, EventArgs e)
        {
			// For a new memo selectedItem is null, so the text page opens as for a new memo.
			NavigationService.Navigate(new Uri(selectedItem == null ? "/textmemo.xaml" : "/textmemo.xaml?selectedItem=" + selectedItem, UriKind.Relative));
        }
    }
}
