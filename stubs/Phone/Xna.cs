// Stand-in for XNA's audio on the phone: Microphone.Default (16000 Hz, 16-bit mono) hears the
// WAV file named by the setting CLOUDNOTES_MICROPHONE, or silence without one, and raises
// BufferReady from FrameworkDispatcher.Update once for each buffer of time passed since Start.
// SoundEffect takes PCM (FromStream reads a PCM WAV and refuses anything else); an instance is
// Playing for the sound's length, then Stopped; nothing is heard. GameTimer ticks on the UI loop.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PhoneStandIn;

namespace Microsoft.Xna.Framework
{
    public static class FrameworkDispatcher
    {
        public static void Update()
        {
            Audio.Microphone.Default.Update();
        }
    }

    public class GameTimerEventArgs : EventArgs { }

    public class GameTimer
    {
        public TimeSpan UpdateInterval { get; set; }
        public event EventHandler<GameTimerEventArgs> Update;
        public void Start() { UiLoop.StartTimer(this, UpdateInterval, () => Update?.Invoke(this, new GameTimerEventArgs())); }
        public void Stop() { UiLoop.StopTimer(this); }
    }
}

namespace Microsoft.Xna.Framework.Audio
{
    public enum MicrophoneState { Started, Stopped }

    public enum AudioChannels { Mono = 1, Stereo = 2 }

    public enum SoundState { Playing, Paused, Stopped }

    public sealed class Microphone
    {
        private static readonly Microphone defaultMicrophone = new Microphone();
        private Stream heard;
        private DateTime started;
        private long buffersRaised;

        private Microphone()
        {
            BufferDuration = TimeSpan.FromSeconds(1);
            State = MicrophoneState.Stopped;
        }

        public static Microphone Default { get { return defaultMicrophone; } }
        public int SampleRate { get { return 16000; } }
        /// <summary>
        /// Any duration is accepted here; XNA throws ArgumentOutOfRangeException unless it lies
        /// between 100 and 1000 milliseconds in 10-millisecond steps.
        /// </summary>
        public TimeSpan BufferDuration { get; set; }
        public MicrophoneState State { get; private set; }
        public event EventHandler<EventArgs> BufferReady;

        public int GetSampleSizeInBytes(TimeSpan duration)
        {
            return (int)(duration.Ticks * SampleRate / TimeSpan.TicksPerSecond) * 2;
        }

        public void Start()
        {
            var file = Environment.GetEnvironmentVariable("CLOUDNOTES_MICROPHONE");
            heard = string.IsNullOrEmpty(file) ? Stream.Null : SoundEffect.Samples(File.ReadAllBytes(file));
            started = DateTime.UtcNow;
            buffersRaised = 0;
            State = MicrophoneState.Started;
        }

        public void Stop() { State = MicrophoneState.Stopped; }

        /// <summary>Copies the next part of what was heard; past its end the microphone hears silence.</summary>
        public int GetData(byte[] buffer)
        {
            int read = 0, n;
            while (read < buffer.Length && (n = heard.Read(buffer, read, buffer.Length - read)) > 0) read += n;
            Array.Clear(buffer, read, buffer.Length - read);
            return buffer.Length;
        }

        internal void Update()
        {
            while (State == MicrophoneState.Started && (buffersRaised + 1) * BufferDuration.Ticks <= (DateTime.UtcNow - started).Ticks)
            {
                buffersRaised++;
                BufferReady?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public sealed class SoundEffect : IDisposable
    {
        internal readonly TimeSpan Duration;

        public SoundEffect(byte[] buffer, int sampleRate, AudioChannels channels)
        {
            // Only the length is kept and nothing is checked, whereas XNA refuses sample rates
            // outside 8000 to 48000 Hz.
            Duration = TimeSpan.FromSeconds(buffer.Length / (2.0 * sampleRate * (int)channels));
        }

        public static SoundEffect FromStream(Stream stream)
        {
            var data = new MemoryStream();
            stream.CopyTo(data);
            var wav = data.ToArray();
            int rate, channels;
            var samples = Samples(wav, out rate, out channels);
            return new SoundEffect(samples.ToArray(), rate, (AudioChannels)channels);
        }

        internal static MemoryStream Samples(byte[] wav)
        {
            int rate, channels;
            return Samples(wav, out rate, out channels);
        }

        /// <summary>The samples of a 16-bit PCM WAV file; anything else is refused.</summary>
        static MemoryStream Samples(byte[] wav, out int rate, out int channels)
        {
            rate = channels = 0;
            if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
                throw new ArgumentException("Not a WAV file.");
            bool pcm = false;
            for (int at = 12; at + 8 <= wav.Length;)
            {
                var id = Encoding.ASCII.GetString(wav, at, 4);
                int size = BitConverter.ToInt32(wav, at + 4);
                if (id == "fmt ")
                {
                    pcm = BitConverter.ToInt16(wav, at + 8) == 1 && BitConverter.ToInt16(wav, at + 22) == 16;
                    channels = BitConverter.ToInt16(wav, at + 10);
                    rate = BitConverter.ToInt32(wav, at + 12);
                }
                else if (id == "data")
                {
                    if (!pcm) break;
                    return new MemoryStream(wav, at + 8, Math.Min(size, wav.Length - at - 8));
                }
                at += 8 + size + (size & 1);
            }
            throw new ArgumentException("Not a 16-bit PCM WAV file.");
        }

        public SoundEffectInstance CreateInstance() { return new SoundEffectInstance(this); }

        /// <summary>
        /// Always true here; XNA gives false when no more sounds can play at once.
        /// </summary>
        public bool Play()
        {
            CreateInstance().Play();
            return true;
        }

        /// <summary>Holds no native memory here, so there is nothing to release.</summary>
        public void Dispose() { }
    }

    public sealed class SoundEffectInstance
    {
        private readonly SoundEffect sound;
        private DateTime? started;

        internal SoundEffectInstance(SoundEffect sound) { this.sound = sound; }

        public SoundState State
        {
            get { return started.HasValue && DateTime.UtcNow - started.Value < sound.Duration ? SoundState.Playing : SoundState.Stopped; }
        }

        public void Play() { started = DateTime.UtcNow; }
        public void Stop() { started = null; }
    }
}
