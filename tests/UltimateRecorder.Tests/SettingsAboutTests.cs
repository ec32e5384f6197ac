/*
 * Drives the app's text-rendered screens through PhoneApp.Start and PhoneApp.Do to check the
 * settings page in trial mode, the about and help pages, the buy prompt, the unhandled-exception
 * prompt and click vibration. Each test starts the app fresh, seeds or reads values through
 * AppSettings, and asserts on the screen text returned by each command. Commands must follow the
 * order the screens expect: a prompt is answered with ok or cancel before the next tap. Launcher
 * requests and vibrations show up as screen lines starting with "* ", which is how the tests tell
 * whether a store or email task was asked for.
 */
using System;
using System.Linq;
using System.Windows;
using SecurityToolkit;
using Xunit;

namespace UltimateRecorder.Tests
{
    /// <summary>Settings, about, help and the trial/store paths (jobs 9-11).</summary>
    public class SettingsAboutTests
    {
        /// <summary>
        /// Returns the first trimmed line of the screen that starts with the prefix. First throws
        /// when no line matches, so a missing control fails the test. For example, "  switch
        /// swtDisableLock ...: On" comes back without its leading spaces, so EndsWith can check the
        /// state.
        /// </summary>
        private static string Line(string screen, string start)
        {
            return screen.Split('\n').Select(l => l.Trim()).First(l => l.StartsWith(start));
        }

        [Fact]
        public void SettingsInTrialShowStoredValuesLockTheControlsAndSaveTheLockSwitch()
        {
            PhoneApp.Start();
            // Values are stored before settings is opened so the page can show them; the stored
            // "1" is what the lock switch shows as On.
            AppSettings.SaveSetting(AppSettings.Settings.MaxFileNum, "60");
            AppSettings.SaveSetting(AppSettings.Settings.UserConfirmedIdleDetectionMode, "1");
            var s = PhoneApp.Do("tap settings");
            Assert.Contains("box txtMaxFileNum: \"60\" (disabled)", s);
            Assert.Contains("switch swtVibeFeedback \"Vibration feedback\": On (disabled)", s);
            Assert.Contains("[delete all recordings] (disabled)", s);
            Assert.Contains("[reset settings] (disabled)", s);
            Assert.DoesNotContain("Silent mode", s);            // the Ultimate Recorder branch
            Assert.DoesNotContain("Alarm duration", s);
            Assert.DoesNotContain("Trial mode test", s);
            // In trial mode the page opens with the buy prompt over it, and answering ok is
            // expected to launch the store detail task.
            Assert.Contains("Buy the Full application ? [ok/cancel]", s);
            Assert.Contains("* MarketplaceDetailTask", PhoneApp.Do("ok"));

            // Flipping the lock switch first shows a warning; cancel must leave both the switch
            // and the stored "1" as they were.
            Assert.Contains("messagebox: Warning: Screen auto-lock", PhoneApp.Do("switch swtDisableLock"));
            Assert.EndsWith(": On", Line(PhoneApp.Do("cancel"), "switch swtDisableLock"));
            Assert.Equal("1", AppSettings.GetSetting(AppSettings.Settings.UserConfirmedIdleDetectionMode));
            // Flipping again and confirming with ok must write "0", which the reopened page then
            // shows as Off.
            PhoneApp.Do("switch swtDisableLock");
            PhoneApp.Do("ok");
            Assert.Equal("0", AppSettings.GetSetting(AppSettings.Settings.UserConfirmedIdleDetectionMode));
            PhoneApp.Do("back");
            s = PhoneApp.Do("tap settings");
            Assert.EndsWith(": Off", Line(s, "switch swtDisableLock"));
            // The second visit shows the buy prompt again, and cancel must not open the store.
            Assert.DoesNotContain("MarketplaceDetailTask", PhoneApp.Do("cancel"));
            PhoneApp.Do("back");
        }

        [Fact]
        public void AboutPageFillsItsTextsAndEachButtonAsksItsLauncher()
        {
            PhoneApp.Start();
            PhoneApp.Do("tap help");
            var s = PhoneApp.Do("tap about");
            Assert.StartsWith("== AboutPage", s);
            Assert.Contains("Ultimate Recorder version 1.0.0.0 /  / Thank you for using Ultimate Recorder. Search for 'ultimaterecorder' in", s);
            Assert.Contains("[buy Ultimate Recorder]", s);

            s = PhoneApp.Do("tap request a feature");
            // Feature request opens an email compose task whose body starts with the device
            // details and then asks for a description.
            Assert.Contains("EmailComposeTask: To=ultimaterecorder@ralrevia.example Subject=Ultimate Recorder - Feature Request Body=Device: ", s);
            Assert.Contains("Feature description", s);
            Assert.Contains("Subject=Ultimate Recorder - Support Ticket", PhoneApp.Do("tap send a support ticket"));
            // Rate first shows a note prompt; cancelling it is expected to open the support ticket
            // email instead.
            Assert.Contains("messagebox: Note:", PhoneApp.Do("tap rate Ultimate Recorder"));
            s = PhoneApp.Do("cancel");
            Assert.Contains("Subject=Ultimate Recorder - Support Ticket", s);
            Assert.DoesNotContain("Vibrate", s);                // called from code: no second vibration
            PhoneApp.Do("tap rate Ultimate Recorder");
            // Confirming the rate prompt with ok opens the review task.
            Assert.Contains("* MarketplaceReviewTask", PhoneApp.Do("ok"));
            Assert.Contains("* MarketplaceSearchTask: Applications \"ralrevia\"", PhoneApp.Do("tap more apps"));
            Assert.Contains("* MarketplaceDetailTask", PhoneApp.Do("tap buy Ultimate Recorder"));
        }

        [Fact]
        public void HelpPagesTwoAboutButtonsOpenAboutPage()
        {
            PhoneApp.Start();
            var s = PhoneApp.Do("tap help");
            Assert.StartsWith("== HelpPage", s);
            Assert.Contains("Ultimate Recorder" + Environment.NewLine + "  help", s);
            Assert.StartsWith("== AboutPage", PhoneApp.Do("tap about"));
            PhoneApp.Do("back");
            Assert.StartsWith("== AboutPage", PhoneApp.Do("tap mnuAbout"));
        }

        [Fact]
        public void BuyMessageOpensTheStoreOnOkOrOnCloseWithRedirect()
        {
            PhoneApp.Start();
            // A fresh start reports trial mode, which the buy prompt needs.
            Assert.True(App.IsInTrialMode);
            bool shown = false;
            // ShowBuyMessage runs on the UI dispatcher. With false as its second argument it
            // offers ok and cancel, returns true once shown, and cancel leaves the store closed.
            Deployment.Current.Dispatcher.BeginInvoke(() => shown = App.ShowBuyMessage("No.", false));
            Assert.Contains("Buy the Full application ? [ok/cancel]", PhoneApp.Do("screen"));
            Assert.True(shown);
            Assert.DoesNotContain("MarketplaceDetailTask", PhoneApp.Do("cancel"));

            // With the default second argument the message tells the user they will be redirected
            // and offers only ok, so even cancel opens the store.
            Deployment.Current.Dispatcher.BeginInvoke(() => App.ShowBuyMessage("No."));
            Assert.Contains("redirected to marketplace, click the phone BACK button to return to this page. /  [ok]", PhoneApp.Do("screen"));
            Assert.Contains("* MarketplaceDetailTask", PhoneApp.Do("cancel"));
        }

        [Fact]
        public void AnUnhandledExceptionIsShownAndTheAppGoesOn()
        {
            PhoneApp.Start();
            // The exception is thrown on the UI dispatcher; the app is expected to show it in a
            // prompt naming the page and keep running, which the later help tap proves.
            Deployment.Current.Dispatcher.BeginInvoke(() => { throw new InvalidOperationException("boom"); });
            var s = PhoneApp.Do("screen");
            Assert.Contains("popup MessagePrompt: Info: Application_UnhandledException in UltimateRecorder.MainPage [ok]", s);
            Assert.DoesNotContain("UNHANDLED", s);
            PhoneApp.Do("ok");
            Assert.StartsWith("== HelpPage", PhoneApp.Do("tap help"));
        }

        [Fact]
        public void ClickFeedbackVibratesOnlyWhileTheSettingIsOn()
        {
            PhoneApp.Start();
            // Click feedback is on at start, so a tap vibrates for 30 ms; storing "0" stops the
            // vibration.
            Assert.Contains("* Vibrate: 30 ms", PhoneApp.Do("tap help"));
            PhoneApp.Do("back");
            AppSettings.SaveSetting(AppSettings.Settings.ClickFeedback, "0");
            Assert.DoesNotContain("Vibrate", PhoneApp.Do("tap help"));
        }
    }
}
