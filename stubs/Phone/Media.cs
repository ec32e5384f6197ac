// Stand-in for Silverlight's MediaElement and MediaStreamSource (System.Windows.Controls, System.Windows.Media) and
// PeteBrown's WaveFormatEx. The element opens a WAV or the FileSink container (NaturalDuration from its header),
// plays with Position following the clock, pauses, stops, seeks, closes and raises CurrentStateChanged; with a
// MediaStreamSource it opens it and pulls samples while playing.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Media;

namespace System.Windows
{
    public struct Duration
    {
        private readonly TimeSpan? _ts;
        public Duration(TimeSpan timeSpan) { _ts = timeSpan; }
        public bool HasTimeSpan { get { return _ts.HasValue; } }
        /// <summary>
        /// A Duration with no time span reads as zero here, whereas Silverlight's Duration.TimeSpan
        /// throws for Automatic or Forever.
        /// </summary>
        public TimeSpan TimeSpan { get { return _ts ?? TimeSpan.Zero; } }
        public static implicit operator Duration(TimeSpan timeSpan) { return new Duration(timeSpan); }
        public static bool operator >=(Duration a, Duration b) { return a.TimeSpan >= b.TimeSpan; }
        public static bool operator <=(Duration a, Duration b) { return a.TimeSpan <= b.TimeSpan; }
        public override string ToString() { return HasTimeSpan ? TimeSpan.ToString() : "Automatic"; }
    }
}

namespace System.Windows.Media
{
    public enum MediaElementState { Closed, Opening, Buffering, Playing, Paused, Stopped, Individualizing, AcquiringLicense }
    public enum MediaStreamType { Audio, Video, Script }
    public enum MediaStreamAttributeKeys { CodecPrivateData, VideoFourCC, Width, Height }
    public enum MediaSourceAttributesKeys { CanSeek, Duration, DRMHeader }
    public enum MediaSampleAttributeKeys { KeyFrameFlag, DRMInitializationVector, BufferWidth, BufferHeight, FrameWidth, FrameHeight }
    public enum MediaStreamSourceDiagnosticKind { DownloadProgressAsPercent, BufferLevelInMilliseconds, BufferLevelInBytes }

    public class MediaStreamDescription
    {
        public MediaStreamDescription(MediaStreamType type, IDictionary<MediaStreamAttributeKeys, string> mediaStreamAttributes)
        {
            Type = type; MediaAttributes = mediaStreamAttributes;
        }
        public MediaStreamType Type { get; private set; }
        public IDictionary<MediaStreamAttributeKeys, string> MediaAttributes { get; private set; }
    }

    public class MediaStreamSample
    {
        public MediaStreamSample(MediaStreamDescription mediaStreamDescription, Stream stream, long offset, long count, long timestamp, IDictionary<MediaSampleAttributeKeys, string> attributes)
        {
            MediaStreamDescription = mediaStreamDescription; Stream = stream; Offset = offset; Count = count; Timestamp = timestamp; Attributes = attributes;
        }
        public MediaStreamDescription MediaStreamDescription { get; private set; }
        public Stream Stream { get; private set; }
        public long Offset { get; private set; }
        public long Count { get; private set; }
        public long Timestamp { get; private set; }
        public IDictionary<MediaSampleAttributeKeys, string> Attributes { get; private set; }
    }

    public abstract class MediaStreamSource
    {
        internal Controls.MediaElement Element;
        /// <summary>
        /// This stub never reads this value: it asks for a stream's next sample only once the clock
        /// reaches the last sample's time. Silverlight instead keeps this many milliseconds of
        /// audio buffered ahead of playback.
        /// </summary>
        public int AudioBufferLength { get; set; }

        protected internal abstract void OpenMediaAsync();
        protected internal abstract void GetSampleAsync(MediaStreamType mediaStreamType);
        protected internal abstract void SeekAsync(long seekToTime);
        protected internal abstract void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind);
        protected internal abstract void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription);
        protected internal abstract void CloseMedia();

        protected void ReportOpenMediaCompleted(IDictionary<MediaSourceAttributesKeys, string> mediaStreamAttributes, IEnumerable<MediaStreamDescription> availableMediaStreams)
        {
            if (Element != null) Element.SourceOpened(this, mediaStreamAttributes, availableMediaStreams.ToList());
        }

        protected void ReportGetSampleCompleted(MediaStreamSample mediaStreamSample)
        {
            if (Element != null) Element.SampleArrived(this, mediaStreamSample);
        }

        /// <summary>
        /// This does nothing in this stub, so the element goes on without waiting for it; in
        /// Silverlight a seek stays pending until the source calls this.
        /// </summary>
        protected void ReportSeekCompleted(long timeSeekedTo) { }
    }
}

namespace System.Windows.Controls
{
    public class MediaElement : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty = new DependencyProperty("Source");

        private readonly object _lock = new object();
        private readonly Stopwatch _clock = new Stopwatch();
        private TimeSpan _basePosition;
        private Timer _endTimer;
        private MediaStreamSource _mss;
        private Stream _stream;
        private List<MediaStreamDescription> _streams;
        private Uri _source;
        private bool _autoPlay = true;
        private MediaElementState _state = MediaElementState.Closed;

        /// <summary>The samples a MediaStreamSource handed over, in arrival order.</summary>
        internal readonly List<MediaStreamSample> ReceivedSamples = new List<MediaStreamSample>();

        public event RoutedEventHandler CurrentStateChanged;
        public event EventHandler<ExceptionRoutedEventArgs> MediaFailed;

        public bool AutoPlay { get { return _autoPlay; } set { _autoPlay = value; } }
        public Duration NaturalDuration { get; private set; }
        public MediaElementState CurrentState { get { return _state; } }

        public Uri Source
        {
            get { return _source; }
            // Any non-null URI closes the element and raises MediaFailed, unlike Silverlight,
            // which opens the media the URI names; only SetSource plays media here.
            set { _source = value; if (value == null) Close(); else Fail(new NotSupportedException("Only SetSource is served: " + value)); }
        }

        public TimeSpan Position
        {
            get
            {
                lock (_lock)
                {
                    var p = _basePosition + _clock.Elapsed;
                    return _mss == null && NaturalDuration.HasTimeSpan && p > NaturalDuration.TimeSpan ? NaturalDuration.TimeSpan : p;
                }
            }
            set
            {
                lock (_lock)
                {
                    if (_state == MediaElementState.Closed || _state == MediaElementState.Opening) return;
                    var d = NaturalDuration.TimeSpan;
                    _basePosition = value < TimeSpan.Zero ? TimeSpan.Zero : (_mss == null && value > d ? d : value);
                    if (_clock.IsRunning) _clock.Restart(); else _clock.Reset();
                }
                if (_mss != null) _mss.SeekAsync(value.Ticks);
                ArmEnd();
            }
        }

        /// <summary>Opens a WAV file or the FileSink container, read when the UI thread next runs; the stream is the element's until it closes.</summary>
        public void SetSource(Stream stream)
        {
            Close();
            SetState(MediaElementState.Opening);
            _stream = stream;
            // Only a RIFF WAVE file or the FSNK container opens; anything else raises MediaFailed,
            // whereas Silverlight's element also decodes formats such as MP3 and WMA.
            Dispatcher.BeginInvoke(() =>
            {
                if (_state != MediaElementState.Opening || _stream != stream) return;
                var bytes = new MemoryStream();
                try { stream.CopyTo(bytes); } catch (Exception e) { Fail(e); return; }
                TimeSpan? duration = ReadDuration(bytes.ToArray());
                if (duration == null) { Fail(new InvalidDataException("Unsupported media")); return; }
                Opened(duration.Value);
            });
        }

        public void SetSource(MediaStreamSource mediaStreamSource)
        {
            Close();
            SetState(MediaElementState.Opening);
            _mss = mediaStreamSource;
            _mss.Element = this;
            _mss.OpenMediaAsync();
        }

        internal void SourceOpened(MediaStreamSource mss, IDictionary<MediaSourceAttributesKeys, string> attributes, List<MediaStreamDescription> streams)
        {
            _streams = streams;
            string d;
            var duration = attributes.TryGetValue(MediaSourceAttributesKeys.Duration, out d) ? TimeSpan.FromTicks(long.Parse(d)) : TimeSpan.Zero;
            Dispatcher.BeginInvoke(() => { if (_mss == mss && _state == MediaElementState.Opening) Opened(duration); });
        }

        internal void SampleArrived(MediaStreamSource mss, MediaStreamSample sample)
        {
            lock (ReceivedSamples) ReceivedSamples.Add(sample);
            PullWhenDue(mss, sample.MediaStreamDescription.Type, TimeSpan.FromTicks(sample.Timestamp));
        }

        /// <summary>The next sample of a stream is asked for when the clock reaches the last one's time (not while paused).</summary>
        private async void PullWhenDue(MediaStreamSource mss, MediaStreamType type, TimeSpan time)
        {
            var tick = TimeSpan.FromMilliseconds(20);
            for (var left = time - Position; _mss == mss && (_state == MediaElementState.Paused || left > TimeSpan.Zero); left = time - Position)
                await System.Threading.Tasks.Task.Delay(left > tick ? left : tick);
            try { if (_mss == mss && _state == MediaElementState.Playing) mss.GetSampleAsync(type); }
            catch (Exception e) { Dispatcher.BeginInvoke(() => { if (_mss == mss) Fail(e); }); }
        }

        private void Opened(TimeSpan duration)
        {
            NaturalDuration = duration;
            lock (_lock) { _basePosition = TimeSpan.Zero; _clock.Reset(); }
            if (AutoPlay) Play(); else SetState(MediaElementState.Stopped);
        }

        public void Play()
        {
            if (_state == MediaElementState.Closed || _state == MediaElementState.Playing) return;
            if (_mss == null && Position >= NaturalDuration.TimeSpan) lock (_lock) _basePosition = TimeSpan.Zero;
            lock (_lock) _clock.Start();
            bool pull = _mss != null && _state != MediaElementState.Paused;
            SetState(MediaElementState.Playing);
            if (pull) foreach (var s in _streams) _mss.GetSampleAsync(s.Type);
            ArmEnd();
        }

        public void Pause()
        {
            if (_state != MediaElementState.Playing) return;
            lock (_lock) { _basePosition += _clock.Elapsed; _clock.Reset(); }
            SetState(MediaElementState.Paused);
            ArmEnd();
        }

        public void Stop()
        {
            if (_state == MediaElementState.Closed || _state == MediaElementState.Opening) return;
            lock (_lock) { _basePosition = TimeSpan.Zero; _clock.Reset(); }
            SetState(MediaElementState.Stopped);
            ArmEnd();
        }

        private void Close()
        {
            var mss = _mss;
            _mss = null;
            lock (_lock) { _basePosition = TimeSpan.Zero; _clock.Reset(); }
            NaturalDuration = new Duration();
            ArmEnd();
            if (mss != null) { mss.CloseMedia(); mss.Element = null; }
            if (_stream != null) { _stream.Dispose(); _stream = null; }
            SetState(MediaElementState.Closed);
        }

        private void Fail(Exception e)
        {
            Close();
            // The exception e is not passed on, so handlers cannot see the cause; Silverlight's
            // arguments carry it in ErrorException.
            if (MediaFailed != null) MediaFailed(this, new ExceptionRoutedEventArgs());
        }

        /// <summary>While a file plays, its end is met by a timer: Paused at the end.</summary>
        private void ArmEnd()
        {
            if (_endTimer != null) { _endTimer.Dispose(); _endTimer = null; }
            if (_state != MediaElementState.Playing || _mss != null) return;
            var left = NaturalDuration.TimeSpan - Position;
            _endTimer = new Timer(_ => Dispatcher.BeginInvoke(() =>
            {
                if (_state != MediaElementState.Playing || Position < NaturalDuration.TimeSpan) return;
                lock (_lock) { _basePosition = NaturalDuration.TimeSpan; _clock.Reset(); }
                SetState(MediaElementState.Paused);
            }), null, left < TimeSpan.Zero ? TimeSpan.Zero : left, Timeout.InfiniteTimeSpan);
        }

        private void SetState(MediaElementState s)
        {
            if (_state == s) return;
            _state = s;
            Dispatcher.BeginInvoke(() => { if (CurrentStateChanged != null) CurrentStateChanged(this, new RoutedEventArgs()); });
        }

        private static TimeSpan? ReadDuration(byte[] b)
        {
            if (b.Length >= 20 && Encoding.ASCII.GetString(b, 0, 4) == "FSNK")
                return TimeSpan.FromSeconds(BitConverter.ToInt32(b, 16) * 1000.0 / Math.Max(1, BitConverter.ToInt32(b, 12)));
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            int byteRate = 0;
            for (int p = 12; p + 8 <= b.Length; p += 8 + BitConverter.ToInt32(b, p + 4))
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                if (id == "fmt ") byteRate = BitConverter.ToInt32(b, p + 16);
                else if (id == "data" && byteRate > 0) return TimeSpan.FromSeconds(Math.Min(BitConverter.ToInt32(b, p + 4), b.Length - p - 8) / (double)byteRate);
            }
            return null;
        }
    }
}

namespace PeteBrown.SilverlightC64.Media
{
    /// <summary>The WAVEFORMATEX structure, as a MediaStreamSource's CodecPrivateData wants it.</summary>
    public class WaveFormatEx
    {
        public short FormatTag { get; set; }
        public short Channels { get; set; }
        public int SamplesPerSec { get; set; }
        public int AvgBytesPerSec { get; set; }
        public short BlockAlign { get; set; }
        public short BitsPerSample { get; set; }
        public short Size { get; set; }
        public byte[] ext { get; set; }

        public void ValidateWaveFormat()
        {
            if (FormatTag != 1) throw new System.ArgumentException("Only PCM is supported");
            if (BlockAlign != Channels * BitsPerSample / 8) throw new System.ArgumentException("BlockAlign does not match the channels and bits per sample");
            if (AvgBytesPerSec != SamplesPerSec * BlockAlign) throw new System.ArgumentException("AvgBytesPerSec does not match the rate and block size");
        }

        /// <summary>The structure's little-endian bytes as hex digits.</summary>
        public string ToHexString()
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(FormatTag); w.Write(Channels); w.Write(SamplesPerSec); w.Write(AvgBytesPerSec);
            w.Write(BlockAlign); w.Write(BitsPerSample); w.Write(Size);
            if (ext != null) w.Write(ext);
            return string.Concat(ms.ToArray().Select(x => x.ToString("X2")));
        }
    }
}
