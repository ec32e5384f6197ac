/*
 * Feeds raw video frames and PCM audio, pushed in by a producer, to the Silverlight media pipeline
 * as a live, non-seekable stream. Producers enqueue Sample objects with AddVideoSample and
 * AddAudioSample, while two TimeAverage objects track the arrival rate. The pipeline first calls
 * OpenMediaAsync for the stream descriptions, then GetSampleAsync for each sample it wants. Each
 * request is answered on its own thread under lockerBufferList: a queued buffer is wrapped into a
 * MediaStreamSample, or, when the queue is empty, Buffering is raised and silence, the last frame
 * or a black frame is sent. Video timestamps advance by a rate derived from input rate and
 * backlog, audio by a fixed 500 ms.
 */
using Microsoft.Xna.Framework.Media;
using PeteBrown.SilverlightC64.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Threading;
using Venetasoft.WP7;

namespace SecurityToolkit
{
    public class MyMediaStreamSource : MediaStreamSource, IDisposable
    {
        /// <summary>
        /// Raised by the RaiseDebugInfo overloads to trace pipeline calls and buffer levels.
        /// </summary>
        public event EventHandler<DebugInfoEventArgs> OnDebugInfo;
        public event EventHandler<ErrorEventArgs> OnErrorMessage;
        /// <summary>
        /// Checked at the start of both sample builders and in their trimming loops.
        /// </summary>
        bool _isDisposed = false;

        //video
        const int _frameWidth = 640;
        const int _frameHeight = 480;
        const int _framePixelSize = 4;
        /// <summary>
        /// 640 x 480 x 4 = 1,228,800 bytes, the size of one RGBA frame. It is used for the black
        /// placeholder frame and as the reported length of every video sample, so each queued video
        /// buffer must hold at least this many bytes.
        /// </summary>
        const int _frameStreamSize = _frameWidth * _frameHeight * _framePixelSize;

        //video & audio
        private bool _withvideo = true;
        /// <summary>
        /// Together with _withvideo, this decides which descriptions OpenMediaAsync hands to the
        /// pipeline; both descriptions are built either way.
        /// </summary>
        private bool _withaudio = true;

        //audio & video
        public event EventHandler<ValueEventArgs<MediaStreamType>> Buffering;

        //description
        private MediaStreamDescription _videoDesc;
        private MediaStreamDescription _audioDesc;

        /// <summary>
        /// Only written by SeekAsync.
        /// </summary>
        private long _timeStamp;
        /// <summary>
        /// Presentation times, in 100 ns ticks, for the next audio and video sample; both restart
        /// at 0 in CloseMedia.
        /// </summary>
        private long _currentAudioTimeStamp, _currentVideoTimeStamp;

        /// <summary>
        /// Each counts the samples added through AddVideoSample or AddAudioSample; VideoFps,
        /// AudioSps and the video timing read their averages.
        /// </summary>
        private TimeAverage averVideo = new TimeAverage(20);
        private TimeAverage averAudio = new TimeAverage(20);

        /// <summary>
        /// Stream of the last real video frame sent. It is resent while the video queue is empty,
        /// so the picture freezes rather than going black.
        /// </summary>
        private Stream lastLiveVideoFrame;
        private Queue<Sample> videoBufferList = new Queue<Sample>();
        private Queue<Sample> audioBufferList = new Queue<Sample>();
        /// <summary>
        /// Guards both queues, both averages and lastLiveVideoFrame across producer threads, sample
        /// threads, CloseMedia and Dispose.
        /// </summary>
        private object lockerBufferList = new object();

        /// <summary>
        /// Every Raise method swallows exceptions thrown by a subscriber, so a failing handler
        /// never breaks the caller, which may be a pipeline callback.
        /// </summary>
        public virtual void RaiseDebugInfo(object sender, DebugInfoEventArgs info)
        {
            try
            {
                if (OnDebugInfo != null)
                {
                    OnDebugInfo(sender, info);
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual void RaiseDebugInfo(object sender, StringEventArgs e, DebugInfoType infoType = DebugInfoType.Error, LayerType layer = LayerType.All)
        {
            try
            {
                if (OnDebugInfo != null)
                {
                    OnDebugInfo(sender, new DebugInfoEventArgs(e.Value, infoType, layer));
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual void RaiseDebugInfo(object sender, string message, DebugInfoType infoType = DebugInfoType.Info, LayerType layer = LayerType.All)
        {
            try
            {
                if (OnDebugInfo != null)
                {
                    OnDebugInfo(sender, new DebugInfoEventArgs(message, infoType, layer));
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual void RaiseError(object sender, ErrorEventArgs err)
        {
            try
            {
                if (OnErrorMessage != null)
                {
                    OnErrorMessage(sender, err);
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual void RaiseError(object sender, Exception exception, SeverityType severity = SeverityType.Error, LayerType layer = LayerType.All)
        {
            try
            {
                if (OnErrorMessage != null)
                {
                    // The message is the exception text, a new line, and whatever Base.InnersEx
                    // returns for it; the exception object also travels in the event args.
                    OnErrorMessage(sender, new ErrorEventArgs(exception.Message + Environment.NewLine + Base.InnersEx(exception), severity, layer, exception));
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual void RaiseError(object sender, StringEventArgs e, SeverityType severity = SeverityType.Error, LayerType layer = LayerType.All)
        {
            try
            {
                if (OnErrorMessage != null)
                {
                    OnErrorMessage(sender, new ErrorEventArgs(e.Value, severity, layer));
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual void RaiseError(object sender, string errorMessage, SeverityType severity = SeverityType.Error, LayerType layer = LayerType.All)
        {
            try
            {
                if (OnErrorMessage != null)
                {
                    OnErrorMessage(sender, new ErrorEventArgs(errorMessage, severity, layer));
                }
            }
            catch (Exception)
            {
            }
        }

        public virtual void RaiseError(object sender, string method, string errorMessage, SeverityType severity = SeverityType.Error, LayerType layer = LayerType.All)
        {
            try
            {
                if (OnErrorMessage != null)
                {
                    // Prefixes the sender's ToString and the method name. A null sender throws
                    // here, and the catch drops the event.
                    OnErrorMessage(sender, new ErrorEventArgs("ERROR in : " + sender.ToString() + "::" + method + Environment.NewLine + errorMessage, severity, layer));
                }
            }
            catch (Exception)
            {
            }
        }


        public virtual void RaiseError(object sender, string method, Exception exception, SeverityType severity = SeverityType.Error, LayerType layer = LayerType.All)
        {
            try
            {
                if (OnErrorMessage != null)
                {
                    OnErrorMessage(sender, new ErrorEventArgs("ERROR in : " + sender.ToString() + "::" + method + Environment.NewLine + Base.InnersEx(exception), severity, layer, exception));
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// These dereference the queues and averages, which Dispose sets to null, so they throw
        /// after disposal.
        /// </summary>
        public int VideoBufferListCount { get { return videoBufferList.Count; } }
        public int AudioBufferListCount { get { return audioBufferList.Count; } }
        public double VideoFps { get { return averVideo.GetAverage(0); } }
        public double AudioSps { get { return averAudio.GetAverage(0); } }

        /// <summary>
        /// The queues and their rates are shared under lockerBufferList with the consumers,
        /// which dequeue on threads started by GetSampleAsync.
        /// </summary>
        public void AddVideoSample(Sample s)
        {
            lock (lockerBufferList)
            {
                videoBufferList.Enqueue(s);
                averVideo.AddSample();
            }
        }
        public void AddAudioSample(Sample s)
        {
            lock (lockerBufferList)
            {
                audioBufferList.Enqueue(s);
                averAudio.AddSample();
            }
        }
        /// <summary>
        /// The last video rate, in frames per second, that GetVideoSample used to space timestamps;
        /// it is 5 until the first video sample is sent.
        /// </summary>
        public double Fps { get { return _speed; } }

        /// <summary>
        /// Shared by all samples and never filled, so every sample goes out with no extra
        /// attributes.
        /// </summary>
        Dictionary<MediaSampleAttributeKeys, string> emptyDictionary = new Dictionary<MediaSampleAttributeKeys, string>();

        public double _speed = 5;
        /// <summary>
        /// Leaves both streams enabled and does not set AudioBufferLength. new
        /// MyMediaStreamSource() binds here rather than to the optional-parameter overload.
        /// </summary>
        public MyMediaStreamSource()
        {
        }

        public MyMediaStreamSource(bool video = true, bool audio = true)
        {
            _withvideo = video;
            _withaudio = audio;

            // Value is in milliseconds; OpenMediaAsync overwrites it with 1000 when the media
            // opens.
            this.AudioBufferLength = 15;
        }

        protected override void OpenMediaAsync()
        {
            RaiseDebugInfo(this, "OpenMediaAsync", DebugInfoType.Info);

            this.AudioBufferLength = 1000;
            List<MediaStreamDescription> streamList = new List<MediaStreamDescription>();

            Dictionary<MediaStreamAttributeKeys, string> streamAttributes = new Dictionary<MediaStreamAttributeKeys, string>();

            // video stream
            streamAttributes[MediaStreamAttributeKeys.VideoFourCC] = "RGBA";
            // These dimensions must agree with _frameStreamSize, which sets the byte length of
            // every video sample.
            streamAttributes[MediaStreamAttributeKeys.Height] = _frameHeight.ToString();
            streamAttributes[MediaStreamAttributeKeys.Width] = _frameWidth.ToString();
            _videoDesc = new MediaStreamDescription(MediaStreamType.Video, streamAttributes);

            if (_withvideo)
            {
                streamList.Add(_videoDesc);
            }

            // audio stream
            WaveFormatEx wfx = new WaveFormatEx();
            // 16-bit mono PCM (FormatTag 1) at 16000 samples per second. BlockAlign is 1 channel x
            // 2 bytes = 2, and AvgBytesPerSec is 16000 x 2 = 32000.
            wfx.BitsPerSample = 16;
            wfx.AvgBytesPerSec = 32 * 1000;
            wfx.Channels = 1;
            wfx.BlockAlign = 2;
            wfx.ext = null;
            wfx.FormatTag = 1;
            wfx.SamplesPerSec = 16 * 1000;
            wfx.Size = 0;
            wfx.ValidateWaveFormat();

            Dictionary<MediaStreamAttributeKeys, string> audiostreamAttributes = new Dictionary<MediaStreamAttributeKeys, string>();
            // The pipeline reads the audio format from this hex form of the wave format structure.
            audiostreamAttributes[MediaStreamAttributeKeys.CodecPrivateData] = wfx.ToHexString();
            _audioDesc = new MediaStreamDescription(MediaStreamType.Audio, audiostreamAttributes);

            if (_withaudio)
            {
                streamList.Add(_audioDesc);
            }

            // source attributes
            Dictionary<MediaSourceAttributesKeys, string> sourceAttributes = new Dictionary<MediaSourceAttributesKeys, string>();
            // Zero duration and no seeking describe a live source with no known end.
            sourceAttributes[MediaSourceAttributesKeys.Duration] = TimeSpan.FromSeconds(0).Ticks.ToString();
            sourceAttributes[MediaSourceAttributesKeys.CanSeek] = false.ToString();

            // Report that the stream is initialized
            ReportOpenMediaCompleted(sourceAttributes, streamList);

            RaiseDebugInfo(this, " OpenMediaAsync => ReportOpenMediaCompleted()", DebugInfoType.Info);
        }

        protected override void GetSampleAsync(MediaStreamType mediaStreamType)
        {
            // Queue counts are read here only for the trace message.
            string debugInfo = "GetSampleAsync(" + mediaStreamType.ToString() + ")";

            if (_withvideo)
                debugInfo += " - videoBufferList.Count: " + videoBufferList.Count;
            if (_withaudio)
                debugInfo += ", audioBufferList.Count: " + audioBufferList.Count;

            RaiseDebugInfo(this, debugInfo, DebugInfoType.Info);

            // Each request is served on a new thread so the pipeline's calling thread is not
            // blocked; the thread holds lockerBufferList while it reads the queues.
            if (mediaStreamType == MediaStreamType.Video)
            {
                Thread thr = new Thread(() => { lock (lockerBufferList) GetVideoSample(); });
                thr.Start();
            }
            else if (mediaStreamType == MediaStreamType.Audio)
            {
                Thread thr = new Thread(() => { lock (lockerBufferList) GetAudioSample(); });
                thr.Start();
            }
        }

        /// <summary>
        /// Runs on a thread started by GetSampleAsync that already holds lockerBufferList, so queue
        /// access here is serialized with the producers.
        /// </summary>
        private void GetAudioSample()
        {
            if (_isDisposed)
                return;

            RaiseDebugInfo(this, "GetAudioSample() audioBufferList.Count: " + audioBufferList.Count, DebugInfoType.Info);

            Stream stream = new MemoryStream();

            if (audioBufferList.Count == 0)
            {
                if (Buffering != null)
                {
                    Buffering(this, new ValueEventArgs<MediaStreamType>(MediaStreamType.Audio));
                }

                // 16000 zero bytes are 0.5 s of silence at 32000 bytes per second, matching the
                // fixed 500 ms step added to the audio timestamp below.
                byte[] b = new byte[16000];
                stream.Write(b, 0, 16000);
            }
            else
            {
                // When more than 20 buffers are waiting, the oldest are dropped until 5 remain,
                // then one is sent. With 25 queued, 20 are discarded, the 21st is played and 4 are
                // left.
                if (audioBufferList.Count > 20)
                {
                    RaiseDebugInfo(this, " audioBufferList.Count > 20 => clean...", DebugInfoType.Info);

                    while (!_isDisposed)
                    {
                        if (audioBufferList.Count <= 5)
                            break;

                        audioBufferList.Dequeue();
                    }
                }

                Sample sample = audioBufferList.Dequeue();

                // A null entry is reported through OnErrorMessage, and the method returns without
                // calling ReportGetSampleCompleted for this request.
                if (sample == null)
                {
                    RaiseError(this, "GetAudioSample", new Exception("audio sample is null!"));
                    return;
                }

                stream.Write(sample.sampleBuffer, 0, sample.sampleBuffer.Length);
            }

            // send the audio stream sample...
            MediaStreamSample audioSample = new MediaStreamSample(
                _audioDesc,
                stream,
                0,
                stream.Length,
                _currentAudioTimeStamp,
                emptyDictionary);

            // The step is always 500 ms, whatever the length of the buffer just sent.
            _currentAudioTimeStamp += TimeSpan.FromMilliseconds(500).Ticks;

            ReportGetSampleCompleted(audioSample);

            RaiseDebugInfo(this, " GetAudioSample => ReportGetSampleCompleted() [audioBufferList.Count: " + audioBufferList.Count + ", speed: 500]", DebugInfoType.Info);
        }

        /// <summary>
        /// Uses the same locking as GetAudioSample. When nothing is queued, it repeats the previous
        /// frame, or sends a black frame before any frame has arrived.
        /// </summary>
        private void GetVideoSample()
        {
            if (_isDisposed)
                return;

            RaiseDebugInfo(this, "GetVideoSample() videoBufferList.Count: " + videoBufferList.Count, DebugInfoType.Info);

            Stream stream = new MemoryStream();

            if (videoBufferList.Count == 0)
            {
                if (Buffering != null)
                {
                    Buffering(this, new ValueEventArgs<MediaStreamType>(MediaStreamType.Video));
                }

                if (lastLiveVideoFrame == null)
                {
                    byte[] b = new byte[_frameStreamSize];
                    stream.Write(b, 0, _frameStreamSize);
                }
                else
                {
                    // The previous frame's stream object itself is sent again.
                    stream = lastLiveVideoFrame;
                }
            }
            else
            {
                // A backlog over 50 frames is cut to 10 before dequeuing, so 9 remain after the
                // send.
                if (videoBufferList.Count > 50)
                {
                    RaiseDebugInfo(this, " videoBufferList.Count > 50 => clean...", DebugInfoType.Info);

                    while (!_isDisposed)
                    {
                        if (videoBufferList.Count <= 10)
                            break;

                        videoBufferList.Dequeue();
                    }
                }

                Sample sample = videoBufferList.Dequeue();

                if (sample == null)
                {
                    RaiseError(this, "GetVideoSample", new Exception("null sample!"));
                    return;
                }

                stream.Write(sample.sampleBuffer, 0, sample.sampleBuffer.Length);
                // Remembered so that an empty queue on a later request resends this frame.
                lastLiveVideoFrame = stream;
            }

            // send the video sample...
            MediaStreamSample videoSample = new MediaStreamSample(
                _videoDesc,
                stream,
                0,
                _frameStreamSize,
                _currentVideoTimeStamp,
                emptyDictionary);

            // The base rate is the input rate averaged by averVideo; the remaining backlog then
            // adjusts it below.
            _speed = averVideo.GetAverage(20);

            int videoBufferListCount = videoBufferList.Count;

            // With an empty queue, the count becomes 1 only for the trace message and the measured
            // rate stays. With over 10 frames waiting, the rate is raised to at least 8. Otherwise
            // it is capped at the backlog: a measured 12 with 3 waiting gives 3.
            if (videoBufferListCount == 0)
                videoBufferListCount = 1;
            else if (videoBufferListCount > 10 && _speed < 8)
                _speed = 8;
            else if (_speed > videoBufferListCount)
                _speed = videoBufferListCount;

            // A floor of 1 fps keeps 1 / _speed finite and each frame no longer than one second.
            if (_speed < 1)
            {
                _speed = 1;
            }

            // At 8 fps the step is 125 ms, or 1,250,000 ticks; at 3 fps it is about 3,333,333
            // ticks.
            TimeSpan frameLength = TimeSpan.FromSeconds(1 / _speed);
            _currentVideoTimeStamp += frameLength.Ticks;

            ReportGetSampleCompleted(videoSample);

            RaiseDebugInfo(this, " GetVideoSample => ReportGetSampleCompleted() [videoBufferList.Count: " + videoBufferListCount + ", speed: " + _speed + "]", DebugInfoType.Info);
        }

        protected override void SeekAsync(long seekToTime)
        {
            // Only records the requested time; sample timestamps are not moved.
            _timeStamp = seekToTime;
            this.ReportSeekCompleted(seekToTime);
        }

        protected override void GetDiagnosticAsync(MediaStreamSourceDiagnosticKind diagnosticKind)
        {
        }

        protected override void SwitchMediaStreamAsync(MediaStreamDescription mediaStreamDescription)
        {
        }

        protected override void CloseMedia()
        {
            RaiseDebugInfo(this, "CloseMedia()", DebugInfoType.Info);

            // Monitor locks are re-entrant, so Dispose can call this while already holding
            // lockerBufferList. The null checks cover a call that arrives after Dispose has nulled
            // the queues.
            lock (lockerBufferList)
            {
                if (videoBufferList != null)
                    videoBufferList.Clear();

                if (audioBufferList != null)
                    audioBufferList.Clear();

                lastLiveVideoFrame = null;
                // Timestamps restart at zero so a reopened source begins a fresh timeline.
                _currentVideoTimeStamp = 0;
                _currentAudioTimeStamp = 0;
            }
        }

        /// <summary>
        /// After this the queues are null, so adding samples throws; a GetSample thread waiting
        /// for lockerBufferList returns early through the _isDisposed check.
        /// </summary>
        public void Dispose()
        {
            lock (lockerBufferList)
            {
                _isDisposed = true;
                CloseMedia();
                averVideo.Dispose();
                averVideo = null;
                averAudio.Dispose();
                averAudio = null;
                videoBufferList = null;
                audioBufferList = null;
            }
        }
    }
}
