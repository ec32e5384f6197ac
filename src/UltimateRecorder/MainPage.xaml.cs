/*
 * Drives an audio-only SecurityCam from three buttons: record, pause or resume, and stop. Each
 * action calls the cam and then UpdateUI, and a one-second timer also calls UpdateUI, so buttons
 * and the status line follow cam.IsRecording and cam.IsPaused. The note field carries the lock,
 * obscured or deactivated state into the status line. Stop, leaving for the recordings list,
 * deactivation and closing all end the recording through StopRecording, which also clears the
 * saved RecorderLastFileName.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using SecurityToolkit;

namespace UltimateRecorder
{
    public partial class MainPage : PhoneApplicationPage, IAppEvents
    {
        private SecurityCam cam;
        private DispatcherTimer tmrStatus;
        private string note = string.Empty;

        // Constructor
        public MainPage()
        {
            try
            {
                InitializeComponent();
                ApplicationTitle.Text = Utils.AppName;

                cam = new SecurityCam();
                cam.RecordType = SecurityCam.CamDetectType.Audio;
                cam.ActivityDetectionType = SecurityCam.CamDetectType.Audio;
                // The prompt goes through the dispatcher, so an error raised off the UI thread
                // still reaches the UI.
                cam.OnErrorMessage += (s, e) => Dispatcher.BeginInvoke(() => Utils.ShowMessage(e.Message, "Error"));
                // Closing the app ends the recording, so its file is complete.
                PhoneApplicationService.Current.Closing += (s, e) => StopRecording();

                // The status line shows the recorded seconds and the volume once a second.
                tmrStatus = new DispatcherTimer();
                tmrStatus.Interval = new TimeSpan(0, 0, 1);
                tmrStatus.Tick += (s, e) => UpdateUI();
                tmrStatus.Start();
                // One call now, so the buttons are right before the first tick.
                UpdateUI();
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "MainPage");
            }
        }

        private void UpdateUI()
        {
            // Gives e.g. "Recording: 12 sec, volume 340 (locked)".
            string state = !cam.IsRecording ? "Ready" : cam.IsPaused ? "Paused" : "Recording";
            textBlockStatus.Text = state + ": " + cam.RecDuration_sec + " sec, volume " + cam.LastAudioVolume + note;
            // Record is enabled only while idle, pause and stop only while recording.
            buttonRecord.IsEnabled = !cam.IsRecording;
            buttonPause.IsEnabled = cam.IsRecording;
            buttonPause.Content = cam.IsPaused ? "resume" : "pause";
            buttonStop.IsEnabled = cam.IsRecording;
        }

        private void buttonRecord_Click(object sender, RoutedEventArgs e)
        {
            Utils.ClickFeedback();
            // The Guid first: Track.FileNameShort cuts it off, AudioViewerPage keys notes by it.
            string fileName = "saved/" + Guid.NewGuid().ToString() + DateTime.Now.ToString("yyyyMMddHHmmss");
            // Skip silence stays off unless the setting is exactly "1".
            bool skipSilence = AppSettings.GetSetting(AppSettings.Settings.SkipSilence, "0") == "1";
            // The file name is saved only when StartRecord reports success; a failed start leaves
            // the setting unchanged.
            if (cam.StartRecord(null, null, fileName, true, skipSilence))
                AppSettings.SaveSetting(AppSettings.Settings.RecorderLastFileName, fileName);
            UpdateUI();
        }

        private void buttonPause_Click(object sender, RoutedEventArgs e)
        {
            Utils.ClickFeedback();
            // Toggles: it pauses a running recording and resumes a paused one.
            cam.PauseRecord(!cam.IsPaused);
            UpdateUI();
        }

        private void buttonStop_Click(object sender, RoutedEventArgs e)
        {
            Utils.ClickFeedback();
            StopRecording();
        }

        private void StopRecording()
        {
            // Does nothing when idle, so each of its callers may call it freely.
            if (!cam.IsRecording) return;
            cam.StopRecord();
            // RecorderLastFileName holds only the file of a recording in progress, so it is
            // emptied once that recording ends.
            AppSettings.SaveSetting(AppSettings.Settings.RecorderLastFileName, string.Empty);
            UpdateUI();
        }

        private void mnuRecordings_Click(object sender, EventArgs e)
        {
            Utils.ClickFeedback();
            // The list reads each file, so the recording ends first.
            StopRecording();
            NavigationService.Navigate(new Uri("/pages/RecordingsPage.xaml?audio", UriKind.Relative));
        }

        private void mnuSettings_Click(object sender, EventArgs e)
        {
            Utils.ClickFeedback();
            NavigationService.Navigate(new Uri("/pages/SettingsPage.xaml", UriKind.Relative));
        }

        private void mnuHelp_Click(object sender, EventArgs e)
        {
            Utils.ClickFeedback();
            NavigationService.Navigate(new Uri("/Pages/HelpPage.xaml", UriKind.Relative));
        }

        #region "events"
        public void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
            // IsLocked tells a locked screen from another overlay.
            note = e.IsLocked ? " (locked)" : " (obscured)";
            UpdateUI();
        }

        public void RootFrame_Unobscured(object sender, EventArgs e)
        {
            note = string.Empty;
            UpdateUI();
        }

        // The phone suspends a deactivated app, so the recording ends here.
        public void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            StopRecording();
            note = " (deactivated)";
            UpdateUI();
        }

        public void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // Recording is not resumed on activation; a new one must be started.
            note = string.Empty;
            UpdateUI();
        }
        #endregion
    }
}
