/*
 * Wraps a device camera and microphone in one capture source with motion and audio detection
 * sinks, merges their reports into a single activity signal, and records video clips or audio into
 * the isolated storage folder "saved". Init runs from the constructor: it reads limits from
 * AppSettings, builds the source at 640x480 and wires the sinks' events to handlers that forward
 * them as this class's events. Detection changes from either sink go through
 * ProcessDetectionChange. It raises ActivityDetected on rising and falling edges and, when
 * record-on-activity is on, saves a snapshot and starts a clip on the capture source's dispatcher.
 * A one-second DispatcherTimer then decides when the clip ends and restarts detection. Start and
 * stop calls share the capture source state and its start time, and stops wait until the source
 * has run for START_STOP_PAUSE_ms.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Venetasoft.WP7;

namespace SecurityToolkit
{
    /// <summary>
    /// Calls go through one instance: StartCapture or StartActivityDetection start the source,
    /// StartRecord or detected activity with record-on-activity start a recording, and the base
    /// disposal path stops capture and disposes both sinks.
    /// </summary>
    public class SecurityCam : Base
    {
        #region {Events, Properties}

        public event EventHandler<ValueEventArgs<byte[]>> CapturedImage;
        /// <summary>
        /// 640 x 480
        /// </summary>
        private void videoSink_CaptureImageCompleted(object sender, ValueEventArgs<byte[]> e)
        {
            if (CapturedImage != null)
            {
                CapturedImage(this, e);
            }
        }

        public event EventHandler<ValueEventArgs<bool>> MotionDetected;
        public event EventHandler<ValueEventArgs<IList<int>>> MotionPixelChange;
        private void videoSink_MotionDetected(object sender, ValueEventArgs<bool> e)
        {
            RaiseDebugInfo(this, "videoSink_MotionDetected: " + e.Value.ToString());
            // The activity state is updated before MotionDetected is forwarded, so
            // ActivityDetected handlers run ahead of MotionDetected handlers for the same change.
            ProcessDetectionChange(e);
            if (MotionDetected != null)
            {
                MotionDetected(this, e);
            }
        }
        private void videoSink_MotionPixelChange(object sender, ValueEventArgs<IList<int>> e)
        {
            if (MotionPixelChange != null)
            {
                MotionPixelChange(this, e);
            }
        }

        public event EventHandler<ValueEventArgs<bool>> AudioDetected;
        private void audioSink_AudioDetected(object sender, ValueEventArgs<bool> e)
        {
            RaiseDebugInfo(this, "audioSink_AudioDetected: " + e.Value.ToString());
            // As with motion, the combined activity state is updated before AudioDetected is
            // forwarded.
            ProcessDetectionChange(e);
            if (AudioDetected != null)
            {
                AudioDetected(this, e);
            }
        }

        public event EventHandler<ValueEventArgs<int>> AudioVolumeChange;
        private void _audioSink_AudioVolumeChange(object sender, ValueEventArgs<int> e)
        {
            if (AudioVolumeChange != null)
            {
                AudioVolumeChange(this, e);
            }
        }

        public event EventHandler<ValueEventArgs<byte[]>> CapturedAudio;
        private void _audioSink_CapturedAudio(object sender, ValueEventArgs<byte[]> e)
        {
            if (CapturedAudio != null)
            {
                CapturedAudio(this, e);
            }
        }

        public event EventHandler<ValueEventArgs<bool>> ActivityDetected;
        public event EventHandler<ValueEventArgs<bool>> Recording;

        public CaptureSource CaptureSource { get { return _captureSource; } }
        /// <summary>
        /// IsRecording is checked first, so this is true during a recording even when the source is
        /// not in the Started state.
        /// </summary>
        public bool IsCapturing { get { return IsRecording || (_captureSource != null && _captureSource.State == CaptureState.Started); } }
        /// <summary>
        /// Needs the flag, a started source, both sinks present and at least one sink connected; a
        /// Video-only or Audio-only detection type leaves one sink disconnected, and that still
        /// counts.
        /// </summary>
        public bool IsMonitoringActivity { get { return _isMonitoringActivity && _captureSource != null && _captureSource.State == CaptureState.Started && _videoSink != null && _audioSink != null && (_videoSink.CaptureSource != null || _audioSink.CaptureSource != null); } }
        /// <summary>
        /// Video recordings are tracked by the file sink reference, which StopRecord clears; audio
        /// recordings are tracked by the audio sink's own flag.
        /// </summary>
        public bool IsRecording { get { return _fileSinc != null || (_audioSink != null && _audioSink.isRecording); } }
        /// <summary>
        /// Reports the combined edge state kept by ProcessDetectionChange, not the sinks' live
        /// flags.
        /// </summary>
        public bool IsDetectingMotionOrAudio { get { return _raisedActivityDetected; } }
        public enum CamDetectType { AudioVideo, Video, Audio }
        public CamDetectType ActivityDetectionType
        {
            get { return _activityDetectionType; }
            set
            {
                // Changing the detection type while capturing restarts capture so the sinks are
                // reconnected for the new type; monitoring is resumed when it was on, keeping
                // record-on-activity, otherwise plain capture restarts.
                if (_activityDetectionType != value)
                {
                    // Both values are copied first because StopCapture goes through
                    // StopActivityDetection, which clears the monitoring flag.
                    bool recOnActivity = _recOnActivity;
                    bool act = _isMonitoringActivity;

                    _activityDetectionType = value;
                    if (IsCapturing)
                    {
                        StopCapture(false);
                        if (act) StartActivityDetection(recOnActivity);
                        else StartCapture(null, null, true);
                    }
                }
            }
        }
        public CamDetectType RecordType { get { return _recordType; } set { _recordType = value; } }

        public bool RecOnActivity
        {
            get { return _recOnActivity; }
            set
            {
                if (value != _recOnActivity)
                {
                    // Turning recording on while activity is already raised sends a closing false
                    // event, and ResetFlags clears the raised state, so the next detection is a
                    // fresh rising edge that can start a clip.
                    if (value && _raisedActivityDetected && ActivityDetected != null) ActivityDetected(this, new ValueEventArgs<bool>(false));

                    _recOnActivity = value;

                    ResetFlags();
                }
            }
        }

        /// <summary>
        /// Seconds after a capture start during which detections are ignored unless a recording is
        /// running; see ProcessDetectionChange.
        /// </summary>
        public int DelayBetweenRec_sec { get; private set; }
        /// <summary>
        /// Upper bound in seconds for a video clip, checked by recTimer_Tick; for audio recordings
        /// it is handed to the audio sink as its length limit.
        /// </summary>
        public int MaxRecDuration_sec { get; set; }
        public int MinRecDuration_sec { get; set; }
        /// <summary>
        /// Zero disables this limit and MaxRecFilesNum's in ShrinkIsolatedStorage.
        /// </summary>
        public int MaxStorageMB { get; set; }
        public int MaxRecFilesNum { get; set; }
        /// <summary>
        /// Seconds of continuous inactivity after which recTimer_Tick ends a clip, once
        /// MinRecDuration_sec has also passed.
        /// </summary>
        public int MinInactivity2StopRec_sec { get; private set; }
        private DateTime _curRecStartdate = DateTime.MinValue;
        public DateTime RecStartdate
        {
            get
            {
                // Audio recordings keep their own start time in the audio sink; video uses the
                // time stamped by StartRecord, which StopRecord resets to DateTime.MinValue.
                if (RecordType == CamDetectType.Audio)
                {
                    return _audioSink.StartRecordDate;
                }
                return _curRecStartdate;
            }
        }

        /// <summary>
        /// Stamped only when the capture source actually starts on the dispatcher; used both for
        /// the detection start-up delay and for the minimum run time before a stop.
        /// </summary>
        private DateTime _curStartCapturedate = DateTime.MinValue;

        /// <summary>
        /// These pass-throughs read zero and ignore writes when the sink is absent, as after
        /// disposal.
        /// </summary>
        public int AudioThreshold { get { return (_audioSink == null) ? 0 : _audioSink.volumeThreshold; } set { if (_audioSink != null) _audioSink.volumeThreshold = value; } }
        public int MotionDetectThreshold { get { return (_videoSink == null) ? 0 : _videoSink.MotionDetectThreshold; } set { if (_videoSink != null) _videoSink.MotionDetectThreshold = value; } }
        public byte MotionSensitivity { get { return (_videoSink == null) ? (byte)0 : _videoSink.MotionSensitivity; } set { if (_videoSink != null) _videoSink.MotionSensitivity = value; } }
        public int LastMotionPixelCount { get { return (_videoSink == null) ? 0 : _videoSink.LastMotionPixelCount; } }
        public int LastAudioVolume { get { return (_audioSink == null) ? 0 : _audioSink.Volume; } }

        public bool SkipSilenceInAudiorec { get { return _audioSink.SkipSilence; } set { _audioSink.SkipSilence = value; } }

        public int RecDuration_sec
        {
            get
            {
                if (IsRecording == false) return 0;
                if (_recordType == CamDetectType.Audio)
                {
                    return _audioSink.RecDuration_sec;
                }
                else
                {
                    // For video the length is wall-clock seconds since RecStartdate, truncated; a
                    // start 42.7 s ago gives 42.
                    return (int)DateTime.Now.Subtract(RecStartdate).TotalSeconds;
                }
            }
        }

        #endregion

        #region {Fields}

        /// <summary>
        /// Minimum run time of the capture source before it is stopped; a stop 1000 ms after the
        /// start sleeps 1500 ms first, blocking the calling thread.
        /// </summary>
        private const int START_STOP_PAUSE_ms = 2500;

        private CaptureSource _captureSource;
        private MyVideoSink _videoSink;
        private MyAudioSink _audioSink;
        /// <summary>
        /// Set by StartRecord for video and cleared at the end of StopRecord; IsRecording depends
        /// on it.
        /// </summary>
        private FileSink _fileSinc;
        private CamDetectType _activityDetectionType;
        private CamDetectType _recordType;
        private bool _recOnActivity;
        /// <summary>
        /// One-second timer that ends an activity-triggered clip; it is created per clip and
        /// dropped when it stops.
        /// </summary>
        private DispatcherTimer _recTimer;
        /// <summary>
        /// Times of the last rising and falling activity edges; the falling time drives the
        /// inactivity count in recTimer_Tick.
        /// </summary>
        private DateTime _lastActivityDetected_True;
        private DateTime _lastActivityDetected_False;
        /// <summary>
        /// Serializes edge handling in ProcessDetectionChange, which both the motion and the audio
        /// handlers call.
        /// </summary>
        private object lockerProcessDetectionChange = new object();

        #endregion

        public SecurityCam()
        {
            Init();
        }

        private bool Init()
        {
            try
            {
                // Returns early once a capture source exists, so repeated calls keep the existing
                // sinks and settings.
                if (_captureSource != null) return true;

                //Read settings
                MaxRecDuration_sec = int.Parse(AppSettings.GetSetting(AppSettings.Settings.MaxRecordTime_sec, "300"));
                // Each setting falls back to the given default text; a value that int.Parse
                // rejects throws into the catch, and the rest of Init is skipped.
                MinRecDuration_sec = int.Parse(AppSettings.GetSetting(AppSettings.Settings.MinRecordTime_sec, "5"));
                DelayBetweenRec_sec = int.Parse(AppSettings.GetSetting(AppSettings.Settings.DelayBetweenRec_sec, "10"));
                if (System.Diagnostics.Debugger.IsAttached) DelayBetweenRec_sec = 5; //For debug
                MaxStorageMB = int.Parse(AppSettings.GetSetting(AppSettings.Settings.MaxStorage_mb, "1000"));
                MaxRecFilesNum = int.Parse(AppSettings.GetSetting(AppSettings.Settings.MaxFileNum, "200"));

                //Hard coded value
                MinInactivity2StopRec_sec = 5;

                //Init instance and sinks
                _captureSource = new CaptureSource();
                _captureSource.VideoCaptureDevice = CaptureDeviceConfiguration.GetDefaultVideoCaptureDevice();
                // Requests 32-bit ARGB frames at 640x480 and 10 frames per second, kept unless
                // StartCapture is given another format.
                _captureSource.VideoCaptureDevice.DesiredFormat = new VideoFormat(PixelFormatType.Format32bppArgb, 640, 480, 10);
                _captureSource.AudioCaptureDevice = CaptureDeviceConfiguration.GetDefaultAudioCaptureDevice();

                _videoSink = new MyVideoSink();
                _videoSink.CaptureImageCompleted += new EventHandler<ValueEventArgs<byte[]>>(videoSink_CaptureImageCompleted);
                _videoSink.MotionDetected += new EventHandler<ValueEventArgs<bool>>(videoSink_MotionDetected);
                _videoSink.MotionPixelsChange += new EventHandler<ValueEventArgs<IList<int>>>(videoSink_MotionPixelChange);

                _audioSink = new MyAudioSink();
                _audioSink.AudioDetected += new EventHandler<ValueEventArgs<bool>>(audioSink_AudioDetected);
                _audioSink.AudioVolumeChange += new EventHandler<ValueEventArgs<int>>(_audioSink_AudioVolumeChange);
                _audioSink.CapturedAudio += new EventHandler<ValueEventArgs<byte[]>>(_audioSink_CapturedAudio);

                //Default settings
                MotionSensitivity = 255;
                // 255 and int.MaxValue act as the off values for detection; StartActivityDetection
                // replaces them with working defaults.
                AudioThreshold = int.MaxValue;
                // The fields already hold these values, so the ActivityDetectionType and
                // RecOnActivity setters do nothing here and no capture restart is triggered.
                ActivityDetectionType = CamDetectType.AudioVideo;
                RecordType = CamDetectType.AudioVideo;
                RecOnActivity = false;

                //Done
                return true;
            }
            catch (Exception ex)
            {
                // A failure is reported through the base error path and Init returns false; the
                // constructor ignores that result.
                RaiseError(this, "Init", ex);
                return false;
            }
        }

        #region {Detection related}

        /// <summary>
        /// Set by StartActivityDetection and cleared by StopActivityDetection; StartRecord restores
        /// it after stopping capture.
        /// </summary>
        private bool _isMonitoringActivity;
        /// <summary>
        /// Edge flag, so ActivityDetected fires once per change rather than for every sink report.
        /// </summary>
        private bool _raisedActivityDetected;
        private void ProcessDetectionChange(ValueEventArgs<bool> e)
        {
            // Detections are ignored when not monitoring, or shortly after capture started unless recording
            if (_isMonitoringActivity == false || (IsRecording == false && DateTime.Now.Subtract(_curStartCapturedate).TotalSeconds < DelayBetweenRec_sec))
            {
                // Clearing the sink flags means the edge checks below start from a clean state
                // when the window ends; with DelayBetweenRec_sec at 10, a motion report 4 s after
                // the capture start is dropped here.
                if (_videoSink != null)
                {
                    _videoSink.MotionDetecting = false;
                }

                if (_audioSink != null)
                {
                    _audioSink.AudioDetecting = false;
                }
                return;
            }

            lock (lockerProcessDetectionChange)
            {
                // Rising edge: either sink is detecting while no activity is raised. The recording
                // work is posted to the capture source's dispatcher, so it runs after this lock is
                // released.
                if (_raisedActivityDetected == false && (_videoSink.MotionDetecting == true || _audioSink.AudioDetecting == true))
                {
                    _raisedActivityDetected = true;
                    _lastActivityDetected_True = DateTime.Now;
                    if (ActivityDetected != null) ActivityDetected(this, new ValueEventArgs<bool>(true));
                    _captureSource.Dispatcher.BeginInvoke(() =>
                    {
                        // An Audio record type or a recording already in progress is left alone.
                        // The snapshot goes to saved/stamp.jpg and StartRecord adds .mp4 to the
                        // same stem, which lets ShrinkIsolatedStorage find the picture from the
                        // clip name.
                        if (RecordType != CamDetectType.Audio && _recOnActivity && !IsRecording)
                        {
                            //Start recording
                            string finalPath = "saved/" + _lastActivityDetected_True.ToString("yyyyMMddHHmmss");

                            // 1- Save the triggering captured bmp with the media
                            SaveLastMotionCapturedBmp(finalPath);

                            // 2- Start Recording
                            StartRecord(null, null, finalPath, false, true);

                            // 3- A timer handles the end of the recording
                            _recTimer = new DispatcherTimer();
                            // Each tick, recTimer_Tick compares the clip length with the duration
                            // and inactivity limits.
                            _recTimer.Interval = new TimeSpan(0, 0, 1);
                            _recTimer.Tick += new EventHandler(recTimer_Tick);
                            _recTimer.Start();
                        }
                    });

                }
                else if (_raisedActivityDetected && (_videoSink.MotionDetecting == false && _audioSink.AudioDetecting == false))
                {
                    //Raise activity detected event
                    _raisedActivityDetected = false;
                    // Falling edge: both sinks are idle. This time starts the inactivity count
                    // used by recTimer_Tick.
                    _lastActivityDetected_False = DateTime.Now;
                    if (ActivityDetected != null) ActivityDetected(this, new ValueEventArgs<bool>(false));
                }
            }
        }

        private void recTimer_Tick(object sender, EventArgs e)
        {
            // StopRecord or StopCapture may already have ended the recording; in that case the
            // timer only shuts itself down.
            if (IsRecording == false)
            {
                if (_recTimer == null) return;
                _recTimer.Stop();
                _recTimer = null;
                return;
            }

            int dur = RecDuration_sec;
            int inactivation = 0;
            // Inactivity stays zero while activity is raised, so during ongoing activity only
            // MaxRecDuration_sec can end a clip.
            if (_raisedActivityDetected == false)
            {
                inactivation = (int)DateTime.Now.Subtract(_lastActivityDetected_False).TotalSeconds;
            }

            // With the defaults 300, 5 and 5: a clip at 8 s whose activity ended 6 s ago stops, a
            // clip at 3 s keeps going, and any clip reaching 300 s stops.
            if ((dur >= MaxRecDuration_sec)
                || (dur >= MinRecDuration_sec && inactivation >= MinInactivity2StopRec_sec))
            {
                _recTimer.Stop();
                _recTimer = null;
                StopRecord(false);
                // Detection restarts after the clip, still recording on activity, so a new
                // activity can trigger the next recording once DelayBetweenRec_sec has passed.
                StartActivityDetection(true);
            }

        }
        #endregion

        /// <summary>
        /// Returns true once the start is queued, before the source has actually started; returns
        /// false when device access is refused or an error is reported.
        /// </summary>
        public bool StartCapture(VideoFormat vidFormat = null, AudioFormat auFormat = null, bool connectSincs = true)
        {
            try
            {
                // If the source is already started, formats and sink wiring are left as they are,
                // even when new values are passed.
                if (_captureSource.State == CaptureState.Started) return true;
                // RequestDeviceAccess is only called when access is not already allowed.
                if (CaptureDeviceConfiguration.AllowedDeviceAccess || CaptureDeviceConfiguration.RequestDeviceAccess())
                {
                    // The source is stopped before formats and sink connections change, so the new
                    // settings take effect at the next Start.
                    _captureSource.Stop();

                    #region Configure detection parameters
                    if (vidFormat != null) _captureSource.VideoCaptureDevice.DesiredFormat = vidFormat;
                    if (auFormat != null) _captureSource.AudioCaptureDevice.DesiredFormat = auFormat;

                    // With connectSincs false, the sinks keep whatever source they had.
                    if (connectSincs)
                    {
                        //Configure detection mode
                        switch (ActivityDetectionType)
                        {
                            // Each case connects the sinks the detection type needs and
                            // disconnects the other one, comparing first so an unchanged
                            // assignment is not repeated.
                            case CamDetectType.AudioVideo:
                                if (_videoSink.CaptureSource != _captureSource) _videoSink.CaptureSource = _captureSource;
                                if (_audioSink.CaptureSource != _captureSource) _audioSink.CaptureSource = _captureSource;
                                break;
                            case CamDetectType.Video:
                                if (_audioSink.CaptureSource != null) _audioSink.CaptureSource = null;
                                if (_videoSink.CaptureSource != _captureSource) _videoSink.CaptureSource = _captureSource;
                                break;
                            case CamDetectType.Audio:
                                if (_videoSink.CaptureSource != null) _videoSink.CaptureSource = null;
                                if (_audioSink.CaptureSource != _captureSource) _audioSink.CaptureSource = _captureSource;
                                break;
                        }
                    }
                    #endregion


                    // Start runs later on the application dispatcher. The null check covers
                    // disposal before it runs, and the capture start time is stamped only when the
                    // source really starts.
                    System.Windows.Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (_captureSource == null) return;
                        _captureSource.Start();
                        _curStartCapturedate = DateTime.Now;
                    }));


                    return true;
                }
                return false;
            }
            catch (Exception e)
            {
                RaiseError(this, "StartCapture", e);
                return false;
            }

        }
        public void StopCapture(bool skipWait = false)
        {
            try
            {
                // Sinks are detached first, so no detection arrives while the source is stopping.
                StopActivityDetection(true); //Disable all sinks.

                // A running recording is ended through StopRecord, which also stops the source,
                // and nothing else is done here.
                if (IsRecording)
                {
                    StopRecord(false);
                    return;
                }

                if (_captureSource.State != CaptureState.Started) return;

                int dur_ms = (int)DateTime.Now.Subtract(_curStartCapturedate).TotalMilliseconds;
                // The same minimum-run wait as in StopRecord; a zero or negative span skips it.
                if (dur_ms > 0 && dur_ms < START_STOP_PAUSE_ms) Thread.Sleep(START_STOP_PAUSE_ms - dur_ms);
                _captureSource.Stop();
            }
            catch (Exception e)
            {
                Utils.ShowError(e, "StopCapture");
            }
        }

        /// <summary>
        /// recOnActivity also becomes the RecOnActivity state; recTimer_Tick passes true so
        /// recording on activity continues between clips.
        /// </summary>
        public void StartActivityDetection(bool recOnActivity = false)
        {
            try
            {
                // Does nothing while already monitoring, so the flag passed in is not applied in
                // that case.
                if (IsMonitoringActivity) return;

                // Replaces only the off values with working defaults, keeping any other value the
                // caller set.
                if (MotionSensitivity == 255) MotionSensitivity = 50; //Set default
                if (AudioThreshold == int.MaxValue) AudioThreshold = 100; //Set default

                ResetFlags();
                // The monitoring flag is set whatever StartCapture returns; IsMonitoringActivity
                // still reports false until the queued start has run.
                StartCapture(null, null);

                _raisedActivityDetected = false;
                _recOnActivity = recOnActivity;
                _isMonitoringActivity = true;
            }
            catch (Exception e)
            {
                Utils.ShowError(e, "StartActivityDetection");
            }
        }

        public void StopActivityDetection(bool disconnectSincs = true)
        {
            try
            {
                if (_captureSource == null) return;

                // A hard stop detaches and resets both sinks and ends any audio recording; a soft
                // stop keeps them connected and only sets the off values.
                if (disconnectSincs) //used in Start/Stop
                {
                    #region hard Stop sinks
                    //Stop and dereference all sinks
                    _videoSink.CaptureSource = null;
                    _videoSink.Reset();
                    if (_audioSink.isRecording) _audioSink.StopRecord();
                    _audioSink.CaptureSource = null;
                    _audioSink.Reset();
                    #endregion
                }
                else
                {
                    #region Soft Stop sinks
                    MotionSensitivity = 255; //Turn off detections from sinks
                    AudioThreshold = int.MaxValue;
                    #endregion
                }

                // A raised activity gets its closing false event here, so listeners see the
                // activity end.
                if (_raisedActivityDetected && ActivityDetected != null)
                {
                    _lastActivityDetected_False = DateTime.Now;
                    ActivityDetected(this, new ValueEventArgs<bool>(false));
                }

                _isMonitoringActivity = false;
                _raisedActivityDetected = false;
            }
            catch (Exception e)
            {
                Utils.ShowError(e, "StopActivityDetection");
            }
        }

        public bool IsPaused { get; set; }
        /// <summary>
        /// Only audio recordings can pause, through the audio sink; a video recording throws
        /// instead.
        /// </summary>
        public void PauseRecord(bool pause = true)
        {
            if (IsRecording == false) return;


            if (RecordType == CamDetectType.Audio)
            {
                _audioSink.PauseRecord(pause);
                this.IsPaused = pause;
            }
            else
            {
                throw new Exception("Securitycam.PauseRecord() error: cannot pause an mp4 recording...");
            }
        }



        /// <summary>
        /// Starts a recording into isolated storage
        /// </summary>
        public bool StartRecord(VideoFormat vidFormat = null, AudioFormat auFormat = null, string filePath = "", bool stopActivityDetect = true, bool skipSilence = true, bool skipAudioFirst200ms = false)
        {
            try
            {
                // A recording already running is not restarted, and false is returned.
                if (IsRecording) return false;

                if (LowSpaceDisc())
                {
                    RaiseError(this, "Low disc space");
                    return false;
                }

                using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Makes sure the saved folder exists before any path under it is used.
                    if (isoStore.DirectoryExists("saved") == false) isoStore.CreateDirectory("saved");
                }

                // The monitoring flag is kept because StopCapture below clears it; it is restored
                // after the sinks are rewired.
                bool backupOldMonitorActivities = this._isMonitoringActivity;
                _curRecStartdate = DateTime.Now;
                this.IsPaused = false;

                // Audio recording goes through the audio sink on the running source, starting
                // capture if needed; MaxRecDuration_sec becomes its length limit in seconds.
                if (RecordType == CamDetectType.Audio)
                {
                    if (IsCapturing == false) StartCapture(null, null, true);

                    _audioSink.maxWavSize_sec = MaxRecDuration_sec;

                    _audioSink.CaptureSource = _captureSource;
                    _audioSink.StartRecord(filePath, skipSilence, skipAudioFirst200ms);

                }
                else
                {
                    if (IsCapturing) //The capture source must be stopped before the file sink is attached
                    {
                        StopCapture(false);
                    }

                    // A new file sink is made for each recording, and StopRecord drops it.
                    _fileSinc = new FileSink();

                    //filename
                    if (filePath == "" || filePath.EndsWith("/")) filePath += _curRecStartdate.ToString("yyyyMMddHHmmss") + ".mp4";
                    // An empty path or a folder path gets a time-stamp name, and a path without
                    // .mp4 gets the extension, so saved/ becomes saved/stamp.mp4.
                    if (!filePath.ToLower().Trim().EndsWith(".mp4")) filePath += ".mp4";
                    int i = 0;
                    using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // Loops until the name is free in the store, inserting the counter before
                        // the extension each time.
                        while (isoStore.FileExists(filePath))
                        {
                            i++;
                            filePath = filePath.Replace(".mp4", i + ".mp4");
                        }

                    }
                    _fileSinc.IsolatedStorageFileName = filePath;
                    _fileSinc.CaptureSource = _captureSource;


                }

                _isMonitoringActivity = backupOldMonitorActivities;
                ResetFlags();
                // Restarting capture attaches the file sink and reconnects the detection sinks, so
                // video recording and detection share one source.
                StartCapture(vidFormat, auFormat, true);
                // Recording(true) is raised once the start is queued, not when the source has
                // started.
                if (Recording != null) Recording(this, new ValueEventArgs<bool>(true));

                return true;
            }
            catch (Exception e)
            {
                RaiseError(this, "StartRecord", e);
                return false;
            }
        }
        /// <summary>
        /// With startCapture true, plain capture with the detection sinks is restarted after the
        /// recording ends.
        /// </summary>
        public void StopRecord(bool startCapture = false)
        {
            try
            {
                this.IsPaused = false;

                if (RecordType == CamDetectType.Audio)
                {
                    _audioSink.StopRecord();

                    // The same minimum-run wait as in StopCapture, before the source is stopped.
                    int dur_ms = (int)DateTime.Now.Subtract(_curStartCapturedate).TotalMilliseconds;
                    if (dur_ms > 0 && dur_ms < START_STOP_PAUSE_ms) Thread.Sleep(START_STOP_PAUSE_ms - dur_ms);
                    _captureSource.Stop();
                }
                else
                {

                    // The clip timer is stopped here, so a manual stop does not leave it ticking.
                    if (_recTimer != null)
                    {
                        _recTimer.Stop();
                        _recTimer = null;
                    }


                    //Samples wont be encoded before _captureSource.Stop() is called...
                    int dur_ms = (int)DateTime.Now.Subtract(_curStartCapturedate).TotalMilliseconds;
                    if (dur_ms > 0 && dur_ms < START_STOP_PAUSE_ms) Thread.Sleep(START_STOP_PAUSE_ms - dur_ms);
                    _captureSource.Stop();

                    if (_fileSinc != null)
                    {

                        //rename file with its duration
                        _fileSinc.CaptureSource = null;
                        string oldFileName = _fileSinc.IsolatedStorageFileName;
                        // Adds the length in whole seconds to the name, so saved/stamp.mp4 held
                        // for 42 s becomes saved/stamp_42.mp4; every .mp4 in the name is removed
                        // before the suffix is added.
                        string newFileName = oldFileName.Replace(".mp4", string.Empty) + "_" + ((int)DateTime.Now.Subtract(_curRecStartdate).TotalSeconds + ".mp4");
                        RenameFile(oldFileName, newFileName);
                    }

                }
                _curRecStartdate = DateTime.MinValue;

                if (startCapture && !this.IsCapturing) this.StartCapture(null, null, true);

                if (Recording != null) Recording(this, new ValueEventArgs<bool>(false));

                //Reset MediaStreamSink By Dereferencing!
                _fileSinc = null;
            }
            catch (Exception e)
            {
                RaiseError(this, "StopRecord", e);
            }
        }

        /// <summary>
        /// Both bitmaps come from the video sink and are null when it is gone; the motion overlay
        /// is on by default.
        /// </summary>
        public WriteableBitmap GetLastMotionCapturedBmp(bool overlayMotionPixels = true) { return _videoSink == null ? null : _videoSink.GetLastMotionCapturedBmp(overlayMotionPixels);}
        public WriteableBitmap GetLastMotionPixelBmp() { return _videoSink == null ? null : _videoSink.GetLastMotionPixelBmp(); }
        public int LastGetMotionPixelsCountDuration_ms { get { return (_videoSink == null) ? 0 : _videoSink.lastGetMotionPixelsCountDuration_ms; } }
        public int MotionDetectionFPS { get { return (_videoSink == null) ? 0 : _videoSink.FPS; } }

        /// <summary>
        /// Clears the edge state and both sinks' detecting flags, and sets the falling-edge time to
        /// now, so inactivity counts from this call.
        /// </summary>
        public void ResetFlags()
        {
            _raisedActivityDetected = false;
            _lastActivityDetected_False = DateTime.Now;
            if (_videoSink != null) _videoSink.MotionDetecting = false;
            if (_audioSink != null) _audioSink.AudioDetecting = false;
        }

        /// <summary>
        /// Writes the last motion frame as a JPEG at quality 80 in its own size, replacing any file
        /// of the same name; nothing is written when there is no frame. Without a path, the file
        /// lands at the store root under a time stamp.
        /// </summary>
        public void SaveLastMotionCapturedBmp(string filePath = "")
        {
            WriteableBitmap bmp;
            if ((bmp = GetLastMotionCapturedBmp()) == null) return;
            if (filePath == "") filePath = DateTime.Now.ToString("yyyyMMddHHmmss");
            if (!filePath.ToLower().Trim().EndsWith(".jpg")) filePath += ".jpg";
            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isoStore.FileExists(filePath)) isoStore.DeleteFile(filePath);
                using (var isoFileStream = new IsolatedStorageFileStream(filePath, FileMode.Create, FileAccess.Write, isoStore))
                {
                    bmp.SaveJpeg(isoFileStream, bmp.PixelWidth, bmp.PixelHeight, 0, 80);
                }
            }
        }

        private bool LowSpaceDisc()
        {
            long fs = 0;
            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                fs = isoStore.AvailableFreeSpace;
            }
            return (fs < 1 * 1024 * 1024 && false);
        }


        /// <summary>
        /// Keeps the newest files in saved within MaxRecFilesNum and MaxStorageMB and deletes the
        /// rest; zero turns a limit off, and when both are zero nothing is done.
        /// </summary>
        public void ShrinkIsolatedStorage()
        {
            try
            {
                if (MaxRecFilesNum == 0 && MaxStorageMB == 0) return;

                long totalsize = 0;
                int fileCount = 0;
                List<Track> tracklist = new List<Track>();
                using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (isoStore.DirectoryExists("saved") == false)
                    {
                        // A missing folder is created and the method returns, since there is
                        // nothing to trim.
                        isoStore.CreateDirectory("saved");
                        return;
                    }


                    string[] files = isoStore.GetFileNames("saved/*.*");
                    foreach (string file in files)
                    {
                        // Files are ordered by their creation time in the store; the other Track
                        // values are zero here.
                        tracklist.Add(new Track(file, isoStore.GetCreationTime("saved/" + file), 0, 0));
                    }


                    // Files are walked newest first; they are counted and kept until a limit is
                    // passed, then every older file is deleted.
                    foreach (Track file in from t in tracklist orderby t._date descending select t)
                    {
                        // The limits are checked before the current file is counted, so the totals
                        // cover only kept files, and once a limit is passed every older file fails
                        // it too. Size is compared in whole megabytes after integer division.
                        if ((MaxRecFilesNum > 0 && fileCount > MaxRecFilesNum) || (MaxStorageMB > 0 && totalsize / 1024 / 1024 > MaxStorageMB))
                        {
                            isoStore.DeleteFile("saved/" + file.FileName);
                            #region delete the associated .jpg
                            if (file.FileName.EndsWith(".mp4"))
                            {
                                // The picture name is the clip name up to its first dot and first
                                // underscore, so stamp_42.mp4 removes stamp.jpg.
                                string[] parts = file.FileName.Substring(0, file.FileName.IndexOf('.')).Split('_');
                                string jpgfilename = parts[0] + ".jpg";
                                if (isoStore.FileExists("saved/" + jpgfilename)) isoStore.DeleteFile("saved/" + jpgfilename);
                            }
                            #endregion
                        }
                        else
                        {
                            using (var isoFileStream = new IsolatedStorageFileStream("saved/" + file.FileName, System.IO.FileMode.Open, System.IO.FileAccess.Read, isoStore))
                            {
                                fileCount++;
                                totalsize += isoFileStream.Length;
                            }
                        }
                    }
                }

            }
            catch (Exception e)
            {
                // Errors are reported and then rethrown, unlike the other storage helpers, which
                // only report them.
                RaiseError(this, "CleanIsolatedStorage", e);
                throw;
            }
        }
        /// <summary>
        /// Deletes every file directly in saved and leaves the folder itself.
        /// </summary>
        public void ClearIsolatedStorage()
        {
            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isoStore.DirectoryExists("saved") == false) return;

                string[] files = isoStore.GetFileNames("saved/*.*");
                foreach (string file in files)
                {
                    isoStore.DeleteFile("saved/" + file);
                }
            }
        }
        /// <summary>
        /// A missing source file is ignored; after the move, any file still at the old name is
        /// deleted.
        /// </summary>
        public void RenameFile(string oldName, string newName)
        {
            try
            {
                using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (isoStore.FileExists(oldName) == false) return;
                    isoStore.MoveFile(oldName, newName);
                    if (isoStore.FileExists(oldName)) isoStore.DeleteFile(oldName);
                }
            }
            catch (Exception e)
            {
                RaiseError(this, "RenameFile", e);
            }
        }
        /// <summary>
        /// Removes a file if present; failures are reported rather than thrown.
        /// </summary>
        private void DeleteFile(string filePath)
        {
            try
            {
                using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (isoStore.FileExists(filePath) == false) return;
                    isoStore.DeleteFile(filePath);
                }
            }
            catch (Exception e)
            {
                RaiseError(this, "DeleteFile", e);
            }
        }

        /// <summary>
        /// Stops capture, disposes both sinks and detaches the devices from the source before the
        /// base cleanup runs.
        /// </summary>
        protected override void DisposeBaseManagedResource()
        {
            try
            {
                if (_captureSource != null)
                {
                    StopCapture(true);
                    // If StopCapture left the source started, it is stopped here directly.
                    if (_captureSource.State == CaptureState.Started) _captureSource.Stop();
                    _videoSink.Dispose();
                    _videoSink = null;
                    _audioSink.Dispose();
                    _audioSink = null;
                    _captureSource.VideoCaptureDevice = null;
                    _captureSource.AudioCaptureDevice = null;
                    _captureSource = null;
                }
                lockerProcessDetectionChange = null;
                base.DisposeBaseManagedResource();
            }
            catch (Exception exc)
            {
                RaiseError(this, "DisposeBaseManagedResource", exc);
            }
            finally
            {
                base.DisposeBaseManagedResource();
            }
        }
    }
}
