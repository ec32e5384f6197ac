/*
 * Static helpers shared by the pages: the app's title and version, read lazily from the package
 * manifest, message prompts, tap vibration, theme detection, byte-size formatting and GUID checks.
 * It also deletes a saved clip together with its snapshot and offers to stop music another app is
 * playing. The only state kept here is the two cached manifest strings; everything else goes to
 * isolated storage, settings or platform singletons.
 */
using System;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using Coding4Fun.Phone.Controls;
using Microsoft.Devices;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Media;

namespace SecurityToolkit
{
    public static class Utils
    {
        private static string _appName;
        private static string _appVersion;

        /// <summary>
        /// The app's title, read once from its manifest.
        /// </summary>
        public static string AppName
        {
            get
            {
                // ReadManifest fills both fields; if the manifest has no Title, _appName stays
                // null and the manifest is read again on each call.
                if (_appName == null) ReadManifest();
                return _appName;
            }
        }

        public static string AppVersion
        {
            get
            {
                if (_appVersion == null) ReadManifest();
                return _appVersion;
            }
        }

        private static void ReadManifest()
        {
            // Takes the first App element of the manifest; First throws if there is none.
            var app = XDocument.Load(Application.GetResourceStream(new Uri("WMAppManifest.xml", UriKind.Relative)).Stream).Descendants("App").First();
            _appName = (string)app.Attribute("Title");
            _appVersion = (string)app.Attribute("Version");
        }

        public static MessagePrompt ShowMessage(string text, string title, bool showCancel = false)
        {
            var mp = new MessagePrompt();
            mp.Title = title;
            mp.Message = text;
            mp.IsCancelVisible = showCancel;
            mp.Show();
            // The prompt is returned so a caller can follow the user's answer after Show.
            return mp;
        }

        public static void ShowError(Exception ex, string where)
        {
            ShowMessage(where + ": " + ex.Message, "Error", false);
        }

        /// <summary>
        /// A short vibration on each tap while the ClickFeedback setting is on.
        /// </summary>
        public static void ClickFeedback()
        {
            // The setting defaults to "1", so feedback is on until turned off.
            if (AppSettings.GetSetting(AppSettings.Settings.ClickFeedback, "1") == "1")
                VibrateController.Default.Start(TimeSpan.FromMilliseconds(30));
        }

        public static bool LightTheme()
        {
            return (Visibility)Application.Current.Resources["PhoneLightThemeVisibility"] == Visibility.Visible;
        }

        public static string FormatBytes(long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };
            double size = bytes;
            int u = 0;
            // Divides by 1024 until the size is under 1024 or the unit is EB: 1,536 gives "1.5 KB"
            // and 1,000 gives "1000 B", plain bytes showing no decimals.
            while (size >= 1024 && u < units.Length - 1)
            {
                size /= 1024;
                u++;
            }
            return size.ToString(u == 0 ? "0" : "0.##") + " " + units[u];
        }

        public static bool IsGuid(string s)
        {
            Guid g;
            return Guid.TryParse(s, out g);
        }

        /// <summary>
        /// Deletes saved/fileName and, for a clip, its snapshot: the name up to the first "_" or
        /// ".", plus ".jpg", as SecurityCam.ShrinkIsolatedStorage names it.
        /// </summary>
        public static void DeleteMedia(string fileName)
        {
            using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isoStore.FileExists("saved/" + fileName)) isoStore.DeleteFile("saved/" + fileName);
                if (fileName.EndsWith(".mp4"))
                {
                    // For "abc_12.mp4" the part before the first dot is "abc_12" and before its
                    // first underscore "abc", giving abc.jpg.
                    string jpgfilename = fileName.Substring(0, fileName.IndexOf('.')).Split('_')[0] + ".jpg";
                    if (isoStore.FileExists("saved/" + jpgfilename)) isoStore.DeleteFile("saved/" + jpgfilename);
                }
            }
        }

        /// <summary>
        /// Returns true when music of another app plays and the user declines to stop it.
        /// </summary>
        public static bool CheckBackgroudMusic(PhoneApplicationPage page)
        {
            // GameHasControl is true when no other app's music holds the player, so there is
            // nothing to ask.
            if (MediaPlayer.GameHasControl) return false;
            if (MessageBox.Show("Music is playing. Stop it to play the recording?", "Music", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return true;
            MediaPlayer.Stop();
            // FrameworkDispatcher.Update lets the XNA media call take effect outside a game loop.
            FrameworkDispatcher.Update();
            return false;
        }
    }
}
