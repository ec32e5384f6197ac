/*
 * Edits the app's persisted settings. The constructor hides controls that do not apply to the
 * running app, chosen by comparing Utils.AppName. LoadUI runs on Loaded, after a trial toggle and
 * after a reset; it copies each stored value (or its default) into its control, disables most
 * controls in trial mode, and can show a buy message. While the page itself is assigning control
 * values, flagSkip is true, so the change and click events those assignments raise are not written
 * back. Switches save "1" or "0", time pickers save invariant-culture strings, and numeric boxes
 * are parsed on focus loss, raised to a minimum and saved as text.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Globalization;
using Microsoft.Phone.Tasks;
using UltimateRecorder;

namespace SecurityToolkit
{
    public partial class SettingsPage : PhoneApplicationPage, IAppEvents
    {
        #region "events"
        public void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {

        }

        public void RootFrame_Unobscured(object sender, EventArgs e)
        {

        }

        public void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {

        }

        public void Application_Activated(object sender, ActivatedEventArgs e)
        {

        }
        #endregion

        /// <summary>
        /// True while the page sets control values itself; the guarded handlers then return without
        /// saving. It is set before InitializeComponent and cleared only at the end of LoadUI or
        /// after a single guarded write-back.
        /// </summary>
        private bool flagSkip;

        public SettingsPage()
        {
            try
            {
                flagSkip = true;
                InitializeComponent();

                ApplicationTitle.Text = Utils.AppName;
                // Each branch hides the controls one app does not use. An app name matching none
                // of them keeps every control as the markup defines it.
                if (Utils.AppName == "Cam Broadcaster")
                {
                    swtSilent.Visibility = System.Windows.Visibility.Collapsed;
                    canvasFromTime.Visibility = System.Windows.Visibility.Collapsed;
                    canvasToTime.Visibility = System.Windows.Visibility.Collapsed;
                    canvasMinDuration.Visibility = System.Windows.Visibility.Collapsed;
                    canvasMaxDuration.Visibility = System.Windows.Visibility.Collapsed;
                    canvasMaxFileNum.Visibility = System.Windows.Visibility.Collapsed;
                    canvasMaxStorage.Visibility = System.Windows.Visibility.Collapsed;
                    canvasDelayRecs.Visibility = System.Windows.Visibility.Collapsed;
                    canvasAlarmDuration.Visibility = System.Windows.Visibility.Collapsed;
                    buttonDeleteAllTracks.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (Utils.AppName == "Intrusion Alarm")
                {
                    // This is the only branch that makes the save-picture switch visible; the
                    // other apps leave its markup visibility unchanged.
                    swtSaveAlarmPicture.Visibility = System.Windows.Visibility.Visible;
                    swtSilent.Visibility = System.Windows.Visibility.Collapsed;
                    canvasMinDuration.Visibility = System.Windows.Visibility.Collapsed;
                    canvasMaxDuration.Visibility = System.Windows.Visibility.Collapsed;
                    canvasMaxFileNum.Visibility = System.Windows.Visibility.Collapsed;
                    canvasMaxStorage.Visibility = System.Windows.Visibility.Collapsed;
                    canvasDelayRecs.Visibility = System.Windows.Visibility.Collapsed;
                    buttonDeleteAllTracks.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (Utils.AppName == "Motion Cam")
                {
                    canvasAlarmDuration.Visibility = System.Windows.Visibility.Collapsed;
                }
                else if (Utils.AppName == "Ultimate Recorder")
                {
                    canvasAlarmDuration.Visibility = System.Windows.Visibility.Collapsed;
                    swtSilent.Visibility = System.Windows.Visibility.Collapsed;
                    canvasMinDuration.Visibility = System.Windows.Visibility.Collapsed;
                    canvasDelayRecs.Visibility = System.Windows.Visibility.Collapsed;
                    canvasFromTime.Visibility = System.Windows.Visibility.Collapsed;
                    canvasToTime.Visibility = System.Windows.Visibility.Collapsed;
                }

                Loaded += SettingsPage_Loaded;
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "MainPage");
            }
        }

        void SettingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            // LoadUI runs with its default argument, so the trial-mode buy message can appear
            // every time the page loads.
            LoadUI();
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
        }

        private void LoadUI(bool skipTrialModeWarning=false)
        {
            flagSkip = true;

            // The trial test switch is hidden once the clock passes a fixed date, though the
            // stored value is still read into it below.
            if (DateTime.Now > new DateTime(2011, 11, 9))
                swtTrialTest.Visibility = System.Windows.Visibility.Collapsed;

            // Any stored value other than "0" reads as on. ClickFeedback and SaveAlarmPicture
            // default to "1", so they show as on when never saved.
            swtTrialTest.IsChecked = AppSettings.GetSetting(AppSettings.Settings.TrialTest, "0") == "0" ? false : true;
            swtSilent.IsChecked = AppSettings.GetSetting(AppSettings.Settings.SilentMode, "0") == "0" ? false : true;
            swtAutoHide.IsChecked = AppSettings.GetSetting(AppSettings.Settings.AutoHide, "0") == "0" ? false : true;
            swtDisableLock.IsChecked = AppSettings.GetSetting(AppSettings.Settings.UserConfirmedIdleDetectionMode, "0") == "0" ? false : true;
            swtNoWarnings.IsChecked = AppSettings.GetSetting(AppSettings.Settings.NoWarnings,"0") == "0" ? false : true;
            swtVibeFeedback.IsChecked = AppSettings.GetSetting(AppSettings.Settings.ClickFeedback,"1") == "0" ? false : true;
            swtSaveAlarmPicture.IsChecked = AppSettings.GetSetting(AppSettings.Settings.SaveAlarmPicture, "1") == "0" ? false : true;

            // Times are stored as invariant strings. The default "00:00" carries no date, so
            // DateTime.Parse gives midnight of the current day.
            pkrFromTime.Value = DateTime.Parse(AppSettings.GetSetting(AppSettings.Settings.FromTime,"00:00").ToString(), DateTimeFormatInfo.InvariantInfo);
            pkrToTime.Value = DateTime.Parse(AppSettings.GetSetting(AppSettings.Settings.ToTime, "00:00"), DateTimeFormatInfo.InvariantInfo);

            // Numeric settings are shown as stored text without parsing. The defaults here (3, 10,
            // 5, 300, 1000, 100) are already above the minimums the LostFocus handlers enforce.
            txtAlarmDuration.Text = AppSettings.GetSetting(AppSettings.Settings.AlarmDuration_sec,"3");
            txtDelayBWRec.Text = AppSettings.GetSetting(AppSettings.Settings.DelayBetweenRec_sec, "10");
            txtMinRecTime.Text = AppSettings.GetSetting(AppSettings.Settings.MinRecordTime_sec, "5");
            txtMaxRecTime.Text = AppSettings.GetSetting(AppSettings.Settings.MaxRecordTime_sec, "300");
            txtMaxStorageUsage.Text = AppSettings.GetSetting(AppSettings.Settings.MaxStorage_mb, "1000");
            txtMaxFileNum.Text = AppSettings.GetSetting(AppSettings.Settings.MaxFileNum, "100");
            
            // disable settings not editable in trial mode
            swtSaveAlarmPicture.IsEnabled = !App.IsInTrialMode;
            // The disable-lock and trial-test switches are not in this list, so they stay editable
            // in trial mode.
            swtSilent.IsEnabled = !App.IsInTrialMode;
            swtAutoHide.IsEnabled = !App.IsInTrialMode;
            swtNoWarnings.IsEnabled = !App.IsInTrialMode;
            swtVibeFeedback.IsEnabled = !App.IsInTrialMode;
            pkrFromTime.IsEnabled = !App.IsInTrialMode;
            pkrToTime.IsEnabled = !App.IsInTrialMode;
            txtAlarmDuration.IsEnabled = !App.IsInTrialMode;
            txtDelayBWRec.IsEnabled = !App.IsInTrialMode;
            txtMaxFileNum.IsEnabled = !App.IsInTrialMode;
            txtMinRecTime.IsEnabled = !App.IsInTrialMode;
            txtMaxRecTime.IsEnabled = !App.IsInTrialMode;
            txtMaxStorageUsage.IsEnabled = !App.IsInTrialMode;
            buttonDeleteAllTracks.IsEnabled = !App.IsInTrialMode;
            buttonResetSettings.IsEnabled = !App.IsInTrialMode;

            // trial mode warning
            if (skipTrialModeWarning == false && App.IsInTrialMode)
                App.ShowBuyMessage("Some settings are disabled in trial mode.",false);

            // Cleared only after every assignment above, so the events those assignments raised
            // saw flagSkip true and saved nothing.
            flagSkip = false;
        }


        private void swtSaveAlarmPicture_Click(object sender, RoutedEventArgs e)
        {
            // Skips saving when the click came from LoadUI setting IsChecked rather than from the
            // user.
            if (flagSkip) return;

            AppSettings.SaveSetting(AppSettings.Settings.SaveAlarmPicture, swtSaveAlarmPicture.IsChecked == true ? "1":"0");
        }

        private void swtAutoHide_Click(object sender, RoutedEventArgs e)
        {
            if (flagSkip) return;

            AppSettings.SaveSetting(AppSettings.Settings.AutoHide, swtAutoHide.IsChecked == true ? "1" : "0");
        }

        private void swtTrialTest_Click(object sender, RoutedEventArgs e)
        {
            // This handler has no flagSkip guard. It sets the trial flag straight from the switch
            // before the settings are rebuilt.
            App.IsInTrialMode = swtTrialTest.IsChecked.Value;
            // The reset wipes every stored setting, so TrialTest is saved afterwards so that it
            // survives. Doing the two in the other order would lose the switch state.
            AppSettings.Reset();
            AppSettings.SaveSetting(AppSettings.Settings.TrialTest, swtTrialTest.IsChecked == true ? "1" : "0");

            // Reloads every control with the defaults just restored, passing true to suppress the
            // buy message for this reload.
            LoadUI(true);
        }

        private void swtDisableLock_Click(object sender, RoutedEventArgs e)
        {
            if (flagSkip) return;

            // Only turning the switch off asks for confirmation; turning it on saves at once.
            if (swtDisableLock.IsChecked == false)
            {
                if (MessageBox.Show("Screen auto-lock will stop cam and mic sampling !\r\rTIP: click the 'hide' button from the appbar to completely stealth the application and preserve battery life.", "Warning", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                {
                    // On cancel the switch is put back to on with flagSkip raised, so the revert
                    // is not saved, and the method returns before saving.
                    flagSkip = true;
                    swtDisableLock.IsChecked = true;
                    flagSkip = false;
                    return;
                }
            }

            AppSettings.SaveSetting(AppSettings.Settings.UserConfirmedIdleDetectionMode, swtDisableLock.IsChecked == true ? "1" : "0");
        }

        private void swtNoWarnings_Click(object sender, RoutedEventArgs e)
        {
            if (flagSkip) return;

            AppSettings.SaveSetting(AppSettings.Settings.NoWarnings, swtNoWarnings.IsChecked == true ? "1" : "0");
        }

        private void swtSilent_Click(object sender, RoutedEventArgs e)
        {
            if (flagSkip) return;

            AppSettings.SaveSetting(AppSettings.Settings.SilentMode, swtSilent.IsChecked == true ? "1" : "0");
        }

        private void swtVibeFeedback_Click(object sender, RoutedEventArgs e)
        {
            if (flagSkip) return;

            AppSettings.SaveSetting(AppSettings.Settings.ClickFeedback, swtVibeFeedback.IsChecked == true ? "1" : "0");
        }

        private void pkrFromTime_ValueChanged(object sender, Microsoft.Phone.Controls.DateTimeValueChangedEventArgs e)
        {
            if (flagSkip) return;

            // Value.Value unwraps the nullable picker value. The invariant format matches the
            // invariant parse in LoadUI, so the stored string reads back the same way.
            AppSettings.SaveSetting(AppSettings.Settings.FromTime, pkrFromTime.Value.Value.ToString(DateTimeFormatInfo.InvariantInfo));
        }

        private void pkrToTime_ValueChanged(object sender, Microsoft.Phone.Controls.DateTimeValueChangedEventArgs e)
        {
            if (flagSkip) return;

            AppSettings.SaveSetting(AppSettings.Settings.ToTime, pkrToTime.Value.Value.ToString(DateTimeFormatInfo.InvariantInfo));
        }

        private void txtMinRecTime_LostFocus(object sender, RoutedEventArgs e)
        {
            int val = 0;

            // If flagSkip is set or the text is not an integer, LoadUI rewrites every control from
            // storage, discarding the typed text, and nothing is saved.
            if (flagSkip || !int.TryParse(txtMinRecTime.Text, out val))
            {
                LoadUI();
                return;
            }

            // Values below 5 are raised to 5; for example, "2" is shown and saved as "5". There is
            // no upper limit.
            if (val < 5) val = 5;
            // The corrected value is written back with flagSkip raised, so the page treats the
            // assignment as its own and not as user input.
            flagSkip = true;
            txtMinRecTime.Text = val.ToString();
            flagSkip = false;

            // The saved text is the clamped value just written into the box.
            AppSettings.SaveSetting(AppSettings.Settings.MinRecordTime_sec, txtMinRecTime.Text.ToString());
        }

        private void txtMaxRecTime_LostFocus(object sender, RoutedEventArgs e)
        {
            int val = 0;

            if (flagSkip || !int.TryParse(txtMaxRecTime.Text, out val))
            {
                LoadUI();
                return;
            }

            // The minimum here is 10, so "4" becomes "10"; the maximum is never checked against
            // the minimum recording time.
            if (val < 10) val = 10;
            flagSkip = true;
            txtMaxRecTime.Text = val.ToString();
            flagSkip = false;

            AppSettings.SaveSetting(AppSettings.Settings.MaxRecordTime_sec, txtMaxRecTime.Text.ToString());
        }

        private void txtMaxFileNum_LostFocus(object sender, RoutedEventArgs e)
        {
            int val = 0;

            if (flagSkip || !int.TryParse(txtMaxFileNum.Text, out val))
            {
                LoadUI();
                return;
            }

            // Counts below 50 are raised to 50; for example, "20" is saved as "50".
            if (val < 50) val = 50;
            flagSkip = true;
            txtMaxFileNum.Text = val.ToString();
            flagSkip = false;

            AppSettings.SaveSetting(AppSettings.Settings.MaxFileNum, txtMaxFileNum.Text.ToString());
        }

        private void txtMaxStorageUsage_LostFocus(object sender, RoutedEventArgs e)
        {
            int val = 0;

            if (flagSkip || !int.TryParse(txtMaxStorageUsage.Text, out val))
            {
                LoadUI();
                return;
            }

            // Storage below 20 is raised to 20; for example, "0" is saved as "20".
            if (val < 20) val = 20;
            flagSkip = true;
            txtMaxStorageUsage.Text = val.ToString();
            flagSkip = false;

            AppSettings.SaveSetting(AppSettings.Settings.MaxStorage_mb, txtMaxStorageUsage.Text.ToString());
        }

        private void txtDelayBWRec_LostFocus(object sender, RoutedEventArgs e)
        {
            int val = 0;

            if (flagSkip || !int.TryParse(txtDelayBWRec.Text, out val))
            {
                LoadUI();
                return;
            }

            // Delays below 5 are raised to 5, so a negative entry such as "-3" is saved as "5".
            if (val < 5) val = 5;
            flagSkip = true;
            txtDelayBWRec.Text = val.ToString();
            flagSkip = false;

            AppSettings.SaveSetting(AppSettings.Settings.DelayBetweenRec_sec, txtDelayBWRec.Text.ToString());
        }

        private void txtAlarmDuration_LostFocus(object sender, RoutedEventArgs e)
        {
            int val = 0;

            if (flagSkip || !int.TryParse(txtAlarmDuration.Text, out val))
            {
                LoadUI();
                return;
            }

            // Durations below 1 are raised to 1, so "0" is saved as "1".
            if (val < 1) val = 1;
            flagSkip = true;
            txtAlarmDuration.Text = val.ToString();
            flagSkip = false;

            AppSettings.SaveSetting(AppSettings.Settings.AlarmDuration_sec, txtAlarmDuration.Text.ToString());
        }

        private void buttonDeleteAllTracks_Click(object sender, RoutedEventArgs e)
        {
            Utils.ClickFeedback();

            if (MessageBox.Show("Delete all recordings ?", "Delete confirmation", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                return;

            // A SecurityCam instance is created only to clear isolated storage and is disposed
            // straight afterwards.
            var storage = new SecurityCam();
            storage.ClearIsolatedStorage();
            storage.Dispose();
            storage = null;

            // For this app only, the prefix "note_" is also passed to AppSettings.DeleteKeys after
            // the storage clear.
            if (Utils.AppName == "Ultimate Recorder")
                AppSettings.DeleteKeys("note_");
        }

        private void buttonResetSettings_Click(object sender, RoutedEventArgs e)
        {
            Utils.ClickFeedback();

            if (MessageBox.Show("Reset all setting values to defaults ?", "Reset confirmation", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                return;

            // LoadUI runs after the reset so every control shows the restored defaults; with the
            // default argument, the buy message can appear before the info message.
            AppSettings.Reset();
            LoadUI();
            Utils.ShowMessage("Settings reset to default.", "Info", false);
        }


    }
}
