// Stand-in for Silverlight's capture devices (System.Windows.Media: CaptureSource, sinks, FileSink).
// The camera sends 640x480 Format32bppArgb frames at the format's rate from the image files of the folder the host
// names (each for a second, in name order, the last kept; none: black). The microphone sends 16-bit PCM in real
// time from the WAV file the host names, then silence (none: silence). FileSink writes the frames it gets to its
// isolated-storage file behind a small header — a stand-in container, not MP4.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace System.Windows.Media
{
    public enum PixelFormatType { Unknown, Format8bppGrayscale, Format32bppArgb }
    public enum WaveFormatType { Pcm = 1 }
    public enum CaptureState { Stopped, Started, Failed }

    public class VideoFormat
    {
        public VideoFormat(PixelFormatType pixelFormat, int pixelWidth, int pixelHeight, float framesPerSecond)
        {
            PixelFormat = pixelFormat; PixelWidth = pixelWidth; PixelHeight = pixelHeight; FramesPerSecond = framesPerSecond;
        }
        public PixelFormatType PixelFormat { get; private set; }
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }
        public float FramesPerSecond { get; private set; }
    }

    public class AudioFormat
    {
        public AudioFormat(WaveFormatType waveFormat, int samplesPerSecond, int bitsPerSample, int channels)
        {
            WaveFormat = waveFormat; SamplesPerSecond = samplesPerSecond; BitsPerSample = bitsPerSample; Channels = channels;
        }
        public WaveFormatType WaveFormat { get; private set; }
        public int SamplesPerSecond { get; private set; }
        public int BitsPerSample { get; private set; }
        public int Channels { get; private set; }
    }

    /// <summary>
    /// In this stub, a `VideoCaptureDevice` left with no `DesiredFormat` makes
    /// `CaptureSource.Start` fall back to 640x480 `Format32bppArgb` at 30 frames a second.
    /// </summary>
    public class VideoCaptureDevice : DependencyObject
    {
        public VideoFormat DesiredFormat { get; set; }
    }

    public class AudioCaptureDevice : DependencyObject
    {
        private int _frameSize = 100;
        public AudioFormat DesiredFormat { get; set; }
        /// <summary>Milliseconds of sound in each buffer.</summary>
        public int AudioFrameSize { get { return _frameSize; } set { _frameSize = value; } }
    }

    public static class CaptureDeviceConfiguration
    {
        /// <summary>Set by the host: the microphone's WAV file and the camera's image folder.</summary>
        internal static string MicrophoneWav;
        internal static string CameraFolder;

        public static bool AllowedDeviceAccess { get { return true; } }
        public static bool RequestDeviceAccess() { return true; }
        public static VideoCaptureDevice GetDefaultVideoCaptureDevice()
        {
            return new VideoCaptureDevice { DesiredFormat = new VideoFormat(PixelFormatType.Format32bppArgb, 640, 480, 30) };
        }
        public static AudioCaptureDevice GetDefaultAudioCaptureDevice() { return new AudioCaptureDevice(); }
    }

    /// <summary>What a sink shares: the capture source it is attached to.</summary>
    public abstract class CaptureSink
    {
        private CaptureSource _source;
        public CaptureSource CaptureSource
        {
            get { return _source; }
            set { if (_source != null) _source.Detach(this); _source = value; if (value != null) value.Attach(this); }
        }
    }

    public abstract class VideoSink : CaptureSink
    {
        protected abstract void OnCaptureStarted();
        protected abstract void OnCaptureStopped();
        protected abstract void OnFormatChange(VideoFormat videoFormat);
        protected abstract void OnSample(long sampleTimeInHundredNanoseconds, long frameDurationInHundredNanoseconds, byte[] sampleData);
        internal void Started(VideoFormat f) { OnCaptureStarted(); OnFormatChange(f); }
        internal void Stopped() { OnCaptureStopped(); }
        internal void Sample(long t, long d, byte[] data) { OnSample(t, d, data); }
    }

    public abstract class AudioSink : CaptureSink
    {
        protected abstract void OnCaptureStarted();
        protected abstract void OnCaptureStopped();
        protected abstract void OnFormatChange(AudioFormat audioFormat);
        protected abstract void OnSamples(long sampleTimeInHundredNanoseconds, long sampleDurationInHundredNanoseconds, byte[] sampleData);
        internal void Started(AudioFormat f) { OnCaptureStarted(); OnFormatChange(f); }
        internal void Stopped() { OnCaptureStopped(); }
        internal void Samples(long t, long d, byte[] data) { OnSamples(t, d, data); }
    }

    /// <summary>
    /// Only camera frames are written here and the microphone's sound is never recorded, whereas
    /// the phone's `FileSink` records the audio with the video in its MP4 file.
    /// </summary>
    public sealed class FileSink : CaptureSink
    {
        private Stream _file;
        private int _frames;
        public string IsolatedStorageFileName { get; set; }

        /// <summary>Header: "FSNK", width, height, frames per second (x1000), frame count; then per frame a length and a JPEG.</summary>
        internal void Started(VideoFormat f)
        {
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            _file = new IsolatedStorageFileStream(IsolatedStorageFileName, FileMode.Create, FileAccess.ReadWrite, store);
            var w = new BinaryWriter(_file);
            w.Write(new[] { (byte)'F', (byte)'S', (byte)'N', (byte)'K' });
            w.Write(f.PixelWidth); w.Write(f.PixelHeight); w.Write((int)(f.FramesPerSecond * 1000)); w.Write(0);
            _frames = 0;
        }

        internal void Sample(VideoFormat f, byte[] bgra)
        {
            if (_file == null) return;
            var ms = new MemoryStream();
            using (var img = SixLabors.ImageSharp.Image.LoadPixelData<Bgra32>(bgra, f.PixelWidth, f.PixelHeight)) img.SaveAsJpeg(ms);
            var w = new BinaryWriter(_file);
            w.Write((int)ms.Length);
            w.Write(ms.GetBuffer(), 0, (int)ms.Length);
            _frames++;
        }

        internal void Stopped()
        {
            if (_file == null) return;
            _file.Position = 16;
            new BinaryWriter(_file).Write(_frames);
            _file.Dispose();
            _file = null;
        }
    }

    public class CaptureSource : DependencyObject
    {
        private readonly List<object> _sinks = new List<object>();
        private Thread _video, _audio;
        private volatile bool _running;
        private VideoFormat _videoFormat;

        public VideoCaptureDevice VideoCaptureDevice { get; set; }
        public AudioCaptureDevice AudioCaptureDevice { get; set; }
        /// <summary>
        /// This stub never sets `Failed`; in Silverlight the state becomes `Failed` when a capture
        /// device fails.
        /// </summary>
        public CaptureState State { get; private set; }

        private object[] Sinks { get { lock (_sinks) return _sinks.ToArray(); } }

        internal void Attach(object sink)
        {
            lock (sink)
            {
                lock (_sinks) _sinks.Add(sink);
                if (State == CaptureState.Started) StartSink(sink);
            }
        }

        /// <summary>Waits for a sample being handed to the sink: once detached it gets no more, as on the phone.</summary>
        internal void Detach(object sink)
        {
            bool had;
            lock (sink)
            {
                lock (_sinks) had = _sinks.Remove(sink);
                if (had && State == CaptureState.Started) StopSink(sink);
            }
        }

        private void Deliver(object sink, Action hand)
        {
            lock (sink)
            {
                bool attached;
                lock (_sinks) attached = _sinks.Contains(sink);
                if (attached) hand();
            }
        }

        public void Start()
        {
            if (State == CaptureState.Started) return;
            State = CaptureState.Started;
            _running = true;
            _videoFormat = VideoCaptureDevice == null ? null : (VideoCaptureDevice.DesiredFormat ?? new VideoFormat(PixelFormatType.Format32bppArgb, 640, 480, 30));
            foreach (var s in Sinks) StartSink(s);
            if (_videoFormat != null) { _video = new Thread(FeedVideo) { IsBackground = true, Name = "Camera" }; _video.Start(); }
            if (AudioCaptureDevice != null) { _audio = new Thread(FeedAudio) { IsBackground = true, Name = "Microphone" }; _audio.Start(); }
        }

        public void Stop()
        {
            if (State != CaptureState.Started) return;
            _running = false;
            foreach (var t in new[] { _video, _audio })
                if (t != null && t != Thread.CurrentThread) t.Join();
            _video = _audio = null;
            State = CaptureState.Stopped;
            foreach (var s in Sinks) StopSink(s);
        }

        private MicrophoneFeed _mic;

        private void StartSink(object s)
        {
            if (s is VideoSink && _videoFormat != null) ((VideoSink)s).Started(_videoFormat);
            else if (s is FileSink && _videoFormat != null) ((FileSink)s).Started(_videoFormat);
            else if (s is AudioSink && AudioCaptureDevice != null)
            {
                // The audio device's `DesiredFormat` is ignored here: audio sinks get the WAV
                // file's format, or 16 kHz mono 16-bit PCM when there is no file, whereas
                // Silverlight captures in the `DesiredFormat` it is given.
                if (_mic == null) _mic = new MicrophoneFeed(CaptureDeviceConfiguration.MicrophoneWav);
                ((AudioSink)s).Started(_mic.Format);
            }
        }

        private static void StopSink(object s)
        {
            if (s is VideoSink) ((VideoSink)s).Stopped();
            else if (s is FileSink) ((FileSink)s).Stopped();
            else if (s is AudioSink) ((AudioSink)s).Stopped();
        }

        /// <summary>How long the camera has shown its scene: a restart goes on from there, as the mic's WAV does.</summary>
        private long _shown;

        private void FeedVideo()
        {
            var f = _videoFormat;
            var frames = Camera.LoadFrames(CaptureDeviceConfiguration.CameraFolder, f.PixelWidth, f.PixelHeight);
            long interval = (long)(10000000 / Math.Max(1, f.FramesPerSecond));
            var clock = Stopwatch.StartNew();
            for (long n = 0; _running; n++)
            {
                long t = _shown;
                _shown += interval;
                var frame = (byte[])frames[(int)Math.Min(frames.Length - 1, t / 10000000)].Clone();
                foreach (var s in Sinks)
                {
                    if (s is VideoSink) Deliver(s, () => ((VideoSink)s).Sample(t, interval, frame));
                    else if (s is FileSink) Deliver(s, () => ((FileSink)s).Sample(f, frame));
                }
                Pace(clock, (n + 1) * interval);
            }
        }

        private void FeedAudio()
        {
            if (_mic == null) _mic = new MicrophoneFeed(CaptureDeviceConfiguration.MicrophoneWav);
            var mic = _mic;
            int bytes = mic.Format.SamplesPerSecond * mic.Format.Channels * 2 * AudioCaptureDevice.AudioFrameSize / 1000;
            long duration = (long)AudioCaptureDevice.AudioFrameSize * 10000;
            var clock = Stopwatch.StartNew();
            for (long n = 0; _running; n++)
            {
                Pace(clock, (n + 1) * duration);
                if (!_running) break;
                var buffer = mic.Read(bytes);
                foreach (var s in Sinks.OfType<AudioSink>()) Deliver(s, () => s.Samples(n * duration, duration, buffer));
            }
        }

        private void Pace(Stopwatch clock, long dueTicks)
        {
            while (_running)
            {
                long wait = (dueTicks - clock.Elapsed.Ticks) / 10000;
                if (wait <= 0) return;
                Thread.Sleep((int)Math.Min(wait, 50));
            }
        }
    }

    /// <summary>The stand-in camera's pictures, as BGRA frames.</summary>
    internal static class Camera
    {
        internal static byte[][] LoadFrames(string folder, int width, int height)
        {
            var files = folder != null && Directory.Exists(folder)
                ? Directory.GetFiles(folder).Where(p => new[] { ".jpg", ".jpeg", ".png", ".bmp" }.Contains(Path.GetExtension(p).ToLowerInvariant())).OrderBy(p => p, StringComparer.Ordinal).ToArray()
                : new string[0];
            if (files.Length == 0) return new[] { new byte[width * height * 4] };
            return files.Select(p =>
            {
                using (var img = SixLabors.ImageSharp.Image.Load<Bgra32>(p))
                {
                    img.Mutate(c => c.Resize(width, height));
                    var bytes = new byte[width * height * 4];
                    img.CopyPixelDataTo(bytes);
                    return bytes;
                }
            }).ToArray();
        }
    }

    /// <summary>The stand-in microphone: the WAV file's 16-bit PCM, then silence.</summary>
    internal class MicrophoneFeed
    {
        private readonly byte[] _pcm = new byte[0];
        private int _pos;
        internal readonly AudioFormat Format = new AudioFormat(WaveFormatType.Pcm, 16000, 16, 1);

        internal MicrophoneFeed(string wavFile)
        {
            if (wavFile == null || !File.Exists(wavFile)) return;
            using (var r = new BinaryReader(File.OpenRead(wavFile)))
            {
                r.ReadBytes(12); // RIFF, size, WAVE
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = new string(r.ReadChars(4));
                    int size = r.ReadInt32();
                    if (id == "fmt ")
                    {
                        var fmt = r.ReadBytes(size);
                        int channels = BitConverter.ToInt16(fmt, 2), rate = BitConverter.ToInt32(fmt, 4), bits = BitConverter.ToInt16(fmt, 14);
                        if (bits != 16) throw new InvalidDataException("The microphone stand-in takes 16-bit PCM: " + wavFile);
                        Format = new AudioFormat(WaveFormatType.Pcm, rate, bits, channels);
                    }
                    else if (id == "data") { _pcm = r.ReadBytes(size); break; }
                    else r.ReadBytes(size + (size & 1));
                }
            }
        }

        internal byte[] Read(int count)
        {
            var buffer = new byte[count];
            int n = Math.Max(0, Math.Min(count, _pcm.Length - _pos));
            Buffer.BlockCopy(_pcm, _pos, buffer, 0, n);
            _pos += n;
            return buffer;
        }
    }
}
