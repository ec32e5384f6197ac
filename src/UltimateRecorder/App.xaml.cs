/*
 * The application object of the recorder: it sets up the phone frame, forwards activation,
 * deactivation and obscuring to the current page through IAppEvents, and watches memory use on a
 * 5-second timer. Trial status is worked out on first read and cached in a static, and
 * ShowBuyMessage relies on it to decide whether to prompt. Notes for a recording are flattened by
 * SerializeNotes into one settings string and rebuilt by DeserializeNotes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Resources;
using System.Xml.Linq;
using Coding4Fun.Phone.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Marketplace;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using SecurityToolkit;
using Venetasoft.WP7;

namespace UltimateRecorder
{
    public partial class App : Application
    {
        #region Variables

        private Microphone mic;
        public static Track curTrack = null;

        private System.Threading.Timer tmrMemoryChecker;

        /// <summary>
        /// 0 means not yet decided, 1 trial, 2 full version; once it is nonzero the checks in
        /// IsInTrialMode are not run again.
        /// </summary>
        private static int _isTrial = 0;
        private static string _deviceId = string.Empty;

        #endregion Variables

        /// <summary>
        /// Yields null when the frame content is not a PhoneApplicationPage.
        /// </summary>
        public static PhoneApplicationPage CurrentPage { get { return ((Application.Current as App).RootFrame).Content as PhoneApplicationPage; } }

        public static bool IsInTrialMode
        {
            get
            {
                // The checks run in order: settings override, IsHacked, then the store license;
                // the first that holds caches 1, and if none holds 2 is cached.
                if (_isTrial == 0)
                {
                    // Any stored value other than "0" forces trial mode.
                    string active = AppSettings.GetSetting(AppSettings.Settings.TrialTest, "0");
                    if (active != "0")
                    {  
                        _isTrial = 1; 
                        return true;
                    }
                
                    if (IsHacked())
                    {
                        _isTrial = 1; 
                        return true;
                    }

                    var license = new LicenseInformation();
                    if (license.IsTrial())
                    {
                        _isTrial = 1;
                        return true;
                    }

                    _isTrial = 2;
                }

                if (_isTrial == 1)
                    return true;

                return false;
            }

            set
            {
                // Setting overrides the cache, so later reads skip all the checks.
                if( value == true )
                    _isTrial = 1;
                else
                    _isTrial = 2;
            }
        }
        /// <summary>
        /// Returns false under a debugger or before a fixed cutoff date; otherwise it loads an XML
        /// file named by the literal with every 'x' removed plus ".xml", and any exception while
        /// loading counts as true.
        /// </summary>
        public static bool IsHacked()
        {
            try
            {
                if (Debugger.IsAttached) return false;
                if (DateTime.Now < new DateTime(2011, 12, 1)) return false;
                var file = "xxxWxxxxMxxxxAxxxxpxxxpxxxPxRxxxxxHxxxxxxxexxxxxxaxxxxdxxxxxxxxerxxxxx".Replace("x", string.Empty) + ".xml";
                var doc = XDocument.Load(file);
                return false;
            }
            catch (Exception)
            {
                return true;
            }
        }
        public PhoneApplicationFrame RootFrame { get; private set; }

        public App()
        {
            // Global handler for uncaught exceptions.
            UnhandledException += Application_UnhandledException;

            // Standard Silverlight initialization
            InitializeComponent();

            // Phone-specific initialization
            InitializePhoneApplication();

            // Checks the memory use every 5 seconds.
            tmrMemoryChecker = new System.Threading.Timer(tmrCheckMemoryPeakCallBack, null, 5000, 5000);
        }

        #region Phone application initialization

        /// <summary>
        /// The limit is in bytes: 94371840 = 90 × 1024 × 1024.
        /// </summary>
        private int MemoryUsageLimit = 94371840;

        // Avoid double-initialization
        private bool phoneApplicationInitialized = false;

        // Do not add any additional code to this method
        private void InitializePhoneApplication()
        {
            if (phoneApplicationInitialized)
                return;

            // Create the frame but don't set it as RootVisual yet; this allows the splash
            // screen to remain active until the application is ready to render.
            RootFrame = new TransitionFrame();
            // The first completed navigation sets RootVisual and then removes this handler.
            RootFrame.Navigated += CompleteInitializePhoneApplication;

            // Handle navigation failures
            RootFrame.NavigationFailed += RootFrame_NavigationFailed;
            RootFrame.Obscured += RootFrame_Obscured;
            RootFrame.Unobscured += RootFrame_Unobscured;

            phoneApplicationInitialized = true;
        }

        // Do not add any additional code to this method
        private void CompleteInitializePhoneApplication(object sender, NavigationEventArgs e)
        {
            // Set the root visual to allow the application to render
            if (RootVisual != RootFrame)
                RootVisual = RootFrame;

            // Remove this handler since it is no longer needed
            RootFrame.Navigated -= CompleteInitializePhoneApplication;
        }

        #endregion Phone application initialization

        #region App events

        private void Application_Launching(object sender, LaunchingEventArgs e)
        {
            try
            {
                // ShrinkIsolatedStorage runs on a SecurityCam created just for this call; a
                // failure is shown as a message instead of stopping the launch.
                var cs = new SecurityCam();
                cs.ShrinkIsolatedStorage();
                cs.Dispose();
                cs = null;
            }
            catch (Exception ex)
            {
                Utils.ShowMessage(ex.Message, "Info", false);
            }
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            // Clears the stored last file name on every close.
            AppSettings.SaveSetting(AppSettings.Settings.RecorderLastFileName, string.Empty);
            if (tmrMemoryChecker != null)
            {
                // Disposing the timer stops the memory callbacks.
                tmrMemoryChecker.Dispose();
                tmrMemoryChecker = null;
            }
        }
        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the app running; the message names the current
            // page, or ends blank when there is none.
            e.Handled = true;
            Utils.ShowMessage("Application_UnhandledException in " + CurrentPage, "Info", false);
        }
        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            // A page that does not implement IAppEvents makes the cast null and the call throw,
            // which the empty catch swallows, so only pages implementing the interface receive
            // these events.
            try
            {
                (CurrentPage as IAppEvents).Application_Deactivated(sender, e);
            }
            catch (Exception)
            {
            }
        }

        private void Application_Activated(object sender, ActivatedEventArgs e)
        {
            try
            {
                (CurrentPage as IAppEvents).Application_Activated(sender, e);
            }
            catch (Exception)
            {
            }
        }
        private void RootFrame_NavigationFailed(object sender, NavigationFailedEventArgs e)
        {
            // The failure is marked handled; the debugger breaks only when one is attached.
            e.Handled = true;

            if (Debugger.IsAttached)
            {
                Debugger.Break();
            }
        }
        private void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
            try
            {
                (CurrentPage as IAppEvents).RootFrame_Obscured(sender, e);
            }
            catch (Exception)
            {
            }
        }
        private void RootFrame_Unobscured(object sender, EventArgs e)
        {
            try
            {
                (CurrentPage as IAppEvents).RootFrame_Unobscured(sender, e);
            }
            catch (Exception)
            {
            }
        }

        #endregion App events

        #region Check memory

        private void tmrCheckMemoryPeakCallBack(object state)
        {
            // Runs on a timer thread every 5 seconds; each tick over the limit shows another
            // message, and any exception is swallowed.
            try
            {
                long peak = DeviceStatus.ApplicationPeakMemoryUsage;
                long usage = DeviceStatus.ApplicationCurrentMemoryUsage;

                if (usage > MemoryUsageLimit)
                    Utils.ShowMessage("Memory overrun: " + usage, "Info", false);
            }
            catch (Exception)
            {
            }
        }

        #endregion Check memory

        public static bool ShowBuyMessage(string message, bool gotoMarketplace = true)
        {
            // In the full version nothing is shown and false is returned.
            if (!IsInTrialMode)
                return false;

            string s = message + "\rPlease upgrade to the Full Version to unlock all application features.";
            if (gotoMarketplace)
                s += "\r\rNote: you will be now redirected to marketplace, click the phone BACK button to return to this page.\r";
            else
                s += "\r\rBuy the Full application ?";

            // The call returns true at once, before the user answers the message.
            var mp = Utils.ShowMessage(s, "Info", !gotoMarketplace);
            // Without marketplace redirection the store opens only when the user answers Ok; with
            // it, the store opens as soon as the message is unloaded.
            if (!gotoMarketplace)
                mp.Completed += delegate(object sender, PopUpEventArgs<string, PopUpResult> e)
                {
                    if (e.PopUpResult == PopUpResult.Ok)
                    {
                        MarketplaceDetailTask marketPlaceDetailTask = new MarketplaceDetailTask();
                        marketPlaceDetailTask.Show();
                    }
                };
            else
                mp.Unloaded += delegate
                {
                    if (gotoMarketplace)
                    {
                        MarketplaceDetailTask marketPlaceDetailTask = new MarketplaceDetailTask();
                        marketPlaceDetailTask.Show();
                    }
                };

            mp = null;
            return true;
        }

        #region Notes

        /// <summary>
        /// Each note is stored as "position#value" followed by '\r'. Notes at 5 "intro" and 72
        /// "end" give "5#intro\r72#end\r". A '\r' inside a value is stored as '\n', so it cannot end
        /// the note. The result is kept under the key "note_" plus the file guid.
        /// </summary>
        public static void SerializeNotes(string fileGuid, List<Note> notes)
        {
            // On any exception nothing is saved and the error is shown.
            try
            {
                var sNotes = string.Empty;
                // Notes are written in list order; the replacement runs over the whole
                // "position#value" text, so a '\r' in a value comes back as '\n' after loading.
                foreach (var n in notes)
                    sNotes += n.ToString().Replace('\r', '\n') + "\r";

                AppSettings.SaveSetting("note_" + fileGuid, sNotes);
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "SerializeNotes");
            }
        }

        public static ObservableCollection<Note> DeserializeNotes(string serialized)
        {
            try
            {
                var oNotes = new ObservableCollection<Note>();
                // The trailing '\r' leaves an empty last piece, which has no '#' and is skipped;
                // "5#intro\r72#end\r" gives "5#intro", "72#end" and "", so two notes.
                var vNotes = serialized.Split(new char[] { '\r' });
                foreach (var n in vNotes)
                {
                    // Splitting into at most 2 parts keeps any further '#' inside the value.
                    var notePart = n.Split(new char[] { '#' }, 2);
                    if( notePart.Length > 1 )
                        oNotes.Add(new Note(int.Parse(notePart[0]), notePart[1]));
                }

                return oNotes;
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "DeserializeNotes");
                return new ObservableCollection<Note>();
            }
        }

        #endregion Notes
    }
}
