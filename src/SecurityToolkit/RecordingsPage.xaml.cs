/*
 * Lists the recordings and snapshots kept in the isolated-storage "saved" folder, newest first,
 * and lets the user open, delete or rename them. OnNavigatedTo calls LoadRecordings, which scans
 * the folder into the files list and binds a date-sorted view of it to the list box. Delete and
 * rename change storage and then rebind or reload that view. The back-key, Unloaded, Loaded and
 * navigation handlers share the isUnloaded flag, so a scan that is under way stops and leaves the
 * list empty once the page is gone. The chosen item reaches other pages through App.curTrack,
 * which selection and thumbnail taps set before navigating.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using Coding4Fun.Phone.Controls;
using Microsoft.Phone.Controls;
using SecurityToolkit;
using UltimateRecorder;
using Venetasoft.WP7;
using System.Windows.Threading;

namespace SecurityToolkit
{
    public partial class RecordingsPage : PhoneApplicationPage, IAppEvents
    {
        /// <summary>
        /// Track items from the last scan, in folder order. The list box is bound to a sorted view
        /// of this list rather than to the list itself, so any change needs ItemsSource to be
        /// assigned again.
        /// </summary>
        private IList<Track> files = new List<Track>();
        private Microsoft.Phone.Shell.ApplicationBarIconButton m_appbarMenuHelp;
        private Microsoft.Phone.Shell.ApplicationBarIconButton m_appbarMenuSync;
        /// <summary>
        /// Set when the page is left and cleared in Loaded and OnNavigatedTo. LoadRecordings checks
        /// it before, during and after its scan.
        /// </summary>
        private bool isUnloaded = false;

        // Constructor
        public RecordingsPage()
        {
            try
            {
                InitializeComponent();
                this.ApplicationTitle.Text = Utils.AppName;

                // The first appbar button from the XAML is taken as the help button;
                // LoadRecordings enables it after a successful scan.
                m_appbarMenuHelp = this.ApplicationBar.Buttons[0] as Microsoft.Phone.Shell.ApplicationBarIconButton;

                // Only these two app names get a sync button. It is added in code after the XAML
                // buttons and leads to the file-share page.
                if (Utils.AppName == "Motion Cam" || Utils.AppName == "Ultimate Recorder")
                {
                    m_appbarMenuSync = new Microsoft.Phone.Shell.ApplicationBarIconButton();
                    m_appbarMenuSync.Text = "sync";
                    m_appbarMenuSync.IconUri = new Uri("/resx/ico/appbar.sync.rest.png", UriKind.Relative);
                    m_appbarMenuSync.Click += new EventHandler(mnuSync_Click);
                    this.ApplicationBar.Buttons.Add(m_appbarMenuSync);
                }

                this.Loaded += new RoutedEventHandler(RecordingsPage_Loaded);
                this.Unloaded += new RoutedEventHandler(RecordingsPage_Unloaded);
                this.BackKeyPress +=new EventHandler<System.ComponentModel.CancelEventArgs>(RecordingsPage_BackKeyPress);
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "RecordingsPage");
            }
        }

        /// <summary>
        /// Going back drops the binding at once and flags the page, so a running LoadRecordings
        /// stops filling the list.
        /// </summary>
        void RecordingsPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            isUnloaded = true;
            listBoxRecordings.ItemsSource = null;
        }

        void RecordingsPage_Unloaded(object sender, RoutedEventArgs e)
        {
            isUnloaded = true;
            listBoxRecordings.ItemsSource = null;
        }

        void RecordingsPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                isUnloaded = false;
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "RecordingsPage_Loaded");
                add2debug("RecordingsPage_Loaded error: " + ex.Message);
            }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // The flag is cleared before loading, because after an Unloaded event LoadRecordings
            // would otherwise clear the list and return.
            isUnloaded = false;
            base.OnNavigatedTo(e);
            LoadRecordings();
        }

        private void listBoxRecordings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only records the choice; listBoxRecordings_Tap and the viewer page read
            // App.curTrack. A null selection, as when ItemsSource is reset, is ignored.
            Track data = (sender as ListBox).SelectedItem as Track;
            if (data == null) return;
            App.curTrack = data;
        }

        private void imgEdit_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            try
            {
                // Marks the tap as handled so it does not also bubble up to parent handlers such
                // as the list's Tap.
                e.Handled = true;

                ((Image)sender).Opacity = 1.0;
                Utils.ClickFeedback();
                Track d = (sender as Image).DataContext as Track;
                // The tapped image's Name picks the action. A name containing "delete" removes the
                // file, one containing "edit" renames it, and any other name only flashes the
                // image.
                string n = ((Image)sender).Name.ToLower();
                if (n.Contains("delete"))
                {
                    // Cancelling returns early, but the finally block still restores the image's
                    // opacity.
                    if (MessageBox.Show("Delete file?", "Delete", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel) return;
                    Utils.DeleteMedia(d.FileName);
                    // The item is removed from the in-memory list and the sorted view is rebound,
                    // without rescanning storage.
                    files.Remove(d);
                    listBoxRecordings.ItemsSource = files.OrderByDescending(x => x._date);
                }
                else if (n.Contains("edit"))
                {
                    // The prompt does not block this method. The rename happens in
                    // input_Completed, which acts on App.curTrack rather than on d.
                    InputPrompt input = new InputPrompt();
                    input.Completed += new EventHandler<PopUpEventArgs<string, PopUpResult>>(input_Completed);
                    input.InputScope = new InputScope { Names = { new InputScopeName { NameValue = InputScopeNameValue.FileName } } };
                    input.Title = "Rename";
                    input.Message = "Enter new file name:";
                    input.Value = d.FileNameShort;
                    input.IsCancelVisible = true;
                    input.Show();
                }
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "Image_MouseLeftButtonUp");
            }
            finally
            {
                // A one-shot 250 ms timer puts the image back to 0.75 opacity after the 1.0 set
                // above. Because it runs in finally, the short highlight ends on every path,
                // including errors and cancelled deletes.
                DispatcherTimer tmr = new DispatcherTimer();
                tmr.Interval = new TimeSpan(0, 0, 0, 0, 250);
                tmr.Tick += (a, en) =>
                {
                    tmr.Stop();
                    if (sender == null) return;
                    ((Image)sender).Opacity = 0.75;
                };
                tmr.Start();
            }
        }

        void input_Completed(object sender, PopUpEventArgs<string, PopUpResult> e)
        {
            // In trial mode the method stops here whenever App.ShowBuyMessage returns true, before
            // the entered name is looked at.
            if (App.ShowBuyMessage("The 'edit file name' function is not available in trial mode.", true)) return;

            // Nothing is renamed when the prompt is dismissed, the name is unchanged or the new
            // name is empty.
            if (e.PopUpResult != PopUpResult.Ok ||
                App.curTrack.FileNameShort == e.Result ||
                string.IsNullOrEmpty(e.Result)) return;

            using (SecurityCam sc = new SecurityCam())
            {
                // Videos also have a snapshot file, "saved/" plus the short name and ".jpg", renamed first.
                if (App.curTrack.FileName.EndsWith(".mp4"))
                {
                    sc.RenameFile(App.curTrack.SnapshotFilePath, "saved/" + e.Result + ".jpg");
                }
                // Only the short name is replaced: it ends where the duration's "_" (else the extension's ".") begins.
                int end = App.curTrack.FilePath.LastIndexOf(App.curTrack.FileName.Contains("_") ? "_" : ".");
                // For example, with FilePath "saved/door_12.mp4" and FileNameShort "door", end is
                // 10 and the kept prefix is the first 6 characters, "saved/". Entering "gate" then
                // gives "saved/gate_12.mp4", which keeps the duration suffix that LoadRecordings
                // parses.
                sc.RenameFile(App.curTrack.FilePath, App.curTrack.FilePath.Substring(0, end - App.curTrack.FileNameShort.Length) + e.Result + App.curTrack.FilePath.Substring(end));
            }

            // Rescans storage so the list shows the new names.
            LoadRecordings();
        }

        private void listBoxRecordings_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Needs a selection or a thumbnail tap to have set App.curTrack first.
            if (App.curTrack == null) return;
            if (App.curTrack.FileName.EndsWith(".mp4") || App.curTrack.FileName.EndsWith(".wav"))
            {
                // For audio and video files, navigation is skipped when Utils.CheckBackgroudMusic
                // returns true.
                if (Utils.CheckBackgroudMusic(this)) return;
            }
            if (Utils.AppName == "Ultimate Recorder")
            {
                NavigationService.Navigate(new Uri("/pages/AudioViewerPage.xaml", UriKind.Relative));
            }
            else
            {
                NavigationService.Navigate(new Uri("/pages/AudioViewerPage.xaml", UriKind.Relative));
            }
        }

        private void ImageMotion_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            e.Handled = true;
            Utils.ClickFeedback();
            Track data = (sender as Image).DataContext as Track;
            App.curTrack = data;
            // Sets App.curTrack itself rather than relying on the list selection, and passes a
            // "snapshot" query key to the viewer page.
            NavigationService.Navigate(new Uri("/pages/AudioViewerPage.xaml?snapshot", UriKind.Relative));
        }

        private void mnuSettings_Click(object sender, EventArgs e)
        {
            Utils.ClickFeedback();
            NavigationService.Navigate(new Uri("/pages/SettingsPage.xaml", UriKind.Relative));
        }

        private void mnuHelp_Click(object sender, EventArgs e)
        {
            Utils.ClickFeedback();

            // The help text depends on the app name. The two names that get a sync button also
            // describe syncing.
            if (Utils.AppName == "Ultimate Recorder")
            {
                Utils.ShowMessage("Tap the file name to open the audio track and relative annotations." +
                                  "\r\r" + "Click the sync appbar icon to sync your recordings with a pc over local Wi-Fi." +
                                  "\r", "README:");
                return;
            }

            if (Utils.AppName == "Motion Cam")
            {
                Utils.ShowMessage("Tap the thumbnail picture to view the motion detection snapshot that triggered the recording." +
                                  "\r\r" + "Tap the file name to open the media." +
                                  "\r\r" + "Click the sync appbar icon to sync your recordings with a pc over local Wi-Fi." +
                                  "\r","README:");
                return;
            }

            Utils.ShowMessage("Tap the thumbnail picture to view the motion detection snapshot that triggered the recording." +
                              "\r\r" + "Tap the file name to open the media." +
                                  "\r", "README:");
        }

        private void mnuSync_Click(object sender, EventArgs e)
        {
            Utils.ClickFeedback();
            NavigationService.Navigate(new Uri("/pages/FileSharePage.xaml", UriKind.Relative));
        }

        private void add2debug (string msg)
        {
        }

        private void LoadRecordings()
        {
            try
            {
                // If the page has already gone, the items are cleared and no scan is done.
                if (isUnloaded)
                {
                    listBoxRecordings.Items.Clear();
                    return;
                }
                files.Clear();
                DateTimeOffset date;
                int duration_sec;
                Track track;
                bool vid = false;
                bool aud = false;
                // The query key "video" hides .wav files, and "audio" hides .mp4 and .bmp files.
                // With neither key, all three kinds are listed. If both keys are present, "video"
                // is checked first and wins.
                if (NavigationContext.QueryString.Count > 0)
                    if (NavigationContext.QueryString.Keys.Contains("video")) vid = true;
                    else if (NavigationContext.QueryString.Keys.Contains("audio")) aud = true;
                using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // The folder is created on first use so GetFileNames has a directory to
                    // search.
                    if (!isolatedStorage.DirectoryExists("saved"))
                    {
                        isolatedStorage.CreateDirectory("saved");
                    }
                    foreach (string fileName in isolatedStorage.GetFileNames(@"saved/*.*"))
                    {
                        // Leaving the page mid-scan stops the loop; the check after the using
                        // block then detaches the list.
                        if (isUnloaded) break;
                        // Files ending in ".mp4.jpg" are deleted during every scan instead of
                        // being listed.
                        if (fileName.EndsWith(".mp4.jpg"))
                        {
                            isolatedStorage.DeleteFile("saved/" + fileName);
                        }
                        else
                        if ((fileName.EndsWith(".mp4") && !aud) || (fileName.EndsWith(".wav") && !vid))
                        {
                            date = isolatedStorage.GetCreationTime("saved/" + fileName);
                            duration_sec = 0;
                            if (fileName.Contains("_"))
                            {
                                // The number after the last underscore, before the first dot, is
                                // the duration in seconds; e.g. rec_12.mp4 gives 12, and an
                                // unparsable part leaves 0.
                                var parts = fileName.Substring(0, fileName.IndexOf('.')).Split('_');
                                if (parts.Length > 1) int.TryParse(parts[parts.Length - 1], out duration_sec);
                            }
                            // The file is opened read-only just to read its length for the Track's
                            // size.
                            using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream("saved/" + fileName, FileMode.Open, FileAccess.Read, isolatedStorage))
                            {
                                track = new Track(fileName, date, stream.Length, duration_sec);
                                files.Add(track);
                            }
                        }
                        else
                        if (fileName.EndsWith(".bmp") && !aud)
                        {
                            // Bitmaps are listed without a duration, and only when the audio
                            // filter is off.
                            using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream("saved/" + fileName, FileMode.Open, FileAccess.Read, isolatedStorage))
                            {
                                date = isolatedStorage.GetCreationTime("saved/" + fileName);
                                track = new Track(fileName, date, stream.Length);
                                files.Add(track);
                            }
                        }
                    }

                    // The summary shows the count and total size of the listed files, plus the
                    // free space left in isolated storage.
                    textBlockInfo.Text = "Total files: " + files.Count + " (" + Utils.FormatBytes(files.Sum(x => x.FileSize)) + "), FreeSpace: " + Utils.FormatBytes(isolatedStorage.AvailableFreeSpace);
                }
                if (isUnloaded)
                {
                    listBoxRecordings.ItemsSource = null;
                    return;
                }
                m_appbarMenuHelp.IsEnabled = true;
                // The list box shows a newest-first view ordered by each Track's _date, while
                // files itself stays in folder order.
                listBoxRecordings.ItemsSource = files.OrderByDescending(x => x._date);
            }
            catch (Exception ex)
            {
                // Errors that occur after the page has been left are dropped instead of shown.
                if (isUnloaded) return;
                Utils.ShowError(ex, "LoadRecordings");
            }
        }

        /// <summary>
        /// This callback and the three app-wide event callbacks below it do nothing on this page.
        /// </summary>
        public void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
        }

        public void RootFrame_Unobscured(object sender, EventArgs e)
        {
        }

        public void Application_Deactivated(object sender, Microsoft.Phone.Shell.DeactivatedEventArgs e)
        {
        }

        public void Application_Activated(object sender, Microsoft.Phone.Shell.ActivatedEventArgs e)
        {
        }
    }
}
