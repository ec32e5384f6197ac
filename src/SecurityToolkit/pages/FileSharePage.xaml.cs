/*
 * Shares every file in saved/ over the local network while the page is shown. StartSharing builds
 * the track list and starts a UDPFileBroadcaster, and StopSharing disposes it when the page is
 * left or the app is deactivated. The broadcaster's events report its start, each peer, each
 * transfer and its progress, and errors, and each handler passes its update to the UI thread. The
 * broadcaster field is set before Start and cleared only by StopSharing, so a second StartSharing
 * does nothing until then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using SecurityToolkit.UDP;
using UltimateRecorder;
using Venetasoft.WP7;

namespace SecurityToolkit.pages
{
    public partial class FileSharePage : PhoneApplicationPage, IAppEvents
    {
        private UDPFileBroadcaster broadcaster;
        /// <summary>
        /// Name and last percentage of the file being sent; they are read and written only inside
        /// Show callbacks, so only on the UI thread.
        /// </summary>
        private string curFileName = string.Empty;
        private int lastProgress;

        // ctor
        public FileSharePage()
        {
            InitializeComponent();
            this.ApplicationTitle.Text = Utils.AppName;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            StartSharing();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Stopping before base.OnNavigatedFrom releases the broadcaster as the page is left.
            StopSharing();
            base.OnNavigatedFrom(e);
        }

        // Serves saved/ to the PCs of the group under the broadcaster's default name and group.
        private void StartSharing()
        {
            if (broadcaster != null) return;
            try
            {
                List<Track> tracks = LoadTracks();
                // Sum over an empty list is 0, so an empty folder shows "Sharing 0 files (0 B)".
                textBlockInfo.Text = "Sharing " + tracks.Count + " files (" + Utils.FormatBytes(tracks.Sum(x => x.FileSize)) + ")";
                textBlockStatus.Text = "Starting...";
                textBlockPeers.Text = string.Empty;
                // Handlers are attached before Start, so an event raised during Start is not
                // missed.
                broadcaster = new UDPFileBroadcaster();
                broadcaster.Started += new EventHandler<ValueEventArgs<bool>>(broadcaster_Started);
                broadcaster.NewPeer += new EventHandler<ValueEventArgs<UDPeer>>(broadcaster_NewPeer);
                broadcaster.DownloadStart += new EventHandler<ValueEventArgs<Track>>(broadcaster_DownloadStart);
                broadcaster.Progress += new EventHandler<ValueEventArgs<int>>(broadcaster_Progress);
                broadcaster.OnErrorMessage += new EventHandler<ErrorEventArgs>(broadcaster_OnErrorMessage);
                broadcaster.Start(tracks);
            }
            catch (Exception ex)
            {
                // The error goes to a prompt; the status line keeps "Starting...".
                Utils.ShowError(ex, "StartSharing");
            }
        }

        private void StopSharing()
        {
            if (broadcaster == null) return;
            broadcaster.Dispose();
            // Clearing the field lets a later StartSharing build a fresh broadcaster.
            broadcaster = null;
        }

        // Every file in saved/, its seconds taken from the name as RecordingsPage does ("<name>_<seconds>.wav").
        private List<Track> LoadTracks()
        {
            List<Track> tracks = new List<Track>();
            using (IsolatedStorageFile isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // A missing saved folder gives an empty list, not an error.
                if (!isolatedStorage.DirectoryExists("saved")) return tracks;
                foreach (string fileName in isolatedStorage.GetFileNames(@"saved/*.*"))
                {
                    int seconds = 0;
                    // abc_12.wav splits to abc_12 and then 12 seconds; a name without an
                    // underscore, or with a non-numeric last part, keeps 0.
                    var parts = fileName.Split('.')[0].Split('_');
                    if (parts.Length > 1) int.TryParse(parts[parts.Length - 1], out seconds);
                    // The file is opened only to read its length.
                    using (IsolatedStorageFileStream stream = new IsolatedStorageFileStream("saved/" + fileName, FileMode.Open, FileAccess.Read, isolatedStorage))
                    {
                        tracks.Add(new Track(fileName, isolatedStorage.GetCreationTime("saved/" + fileName), stream.Length, seconds));
                    }
                }
            }
            return tracks;
        }

        #region broadcaster events
        // The broadcaster raises them on the network's threads: the page is updated on the UI thread.
        private void Show(Action update)
        {
            // BeginInvoke queues the update and returns at once to the broadcaster's thread.
            Dispatcher.BeginInvoke(update);
        }

        private void broadcaster_Started(object sender, ValueEventArgs<bool> e)
        {
            Show(() => textBlockStatus.Text = e.Value ? "Waiting for a PC on Wi-Fi..." : "Stopped");
        }

        private void broadcaster_NewPeer(object sender, ValueEventArgs<UDPeer> e)
        {
            // The first peer gets the "Peers: " prefix, later ones a comma; a peer reported again
            // is listed again.
            Show(() => textBlockPeers.Text += (string.IsNullOrEmpty(textBlockPeers.Text) ? "Peers: " : ", ") + e.Value.MachineName);
        }

        private void broadcaster_DownloadStart(object sender, ValueEventArgs<Track> e)
        {
            Show(() =>
            {
                // Progress callbacks use these to name the file and to tell a finished transfer
                // from a broken one.
                curFileName = e.Value.FileNameWDuration;
                lastProgress = 0;
                textBlockStatus.Text = "Sending " + curFileName;
            });
        }

        private void broadcaster_Progress(object sender, ValueEventArgs<int> e)
        {
            Show(() =>
            {
                // 0 comes when the file is closed: after 100 it was sent whole, else the transfer was reset.
                if (e.Value > 0) textBlockStatus.Text = "Sending " + curFileName + ": " + e.Value + "%";
                else textBlockStatus.Text = (lastProgress == 100 ? "Sent " : "Stopped ") + curFileName;
                // Stored after the check, so the 0 that closes a file is compared with the
                // percentage before it.
                lastProgress = e.Value;
            });
        }

        private void broadcaster_OnErrorMessage(object sender, ErrorEventArgs e)
        {
            // Only the latest error is shown.
            Show(() => textBlockError.Text = e.Message);
        }
        #endregion

        #region "events"
        /// <summary>
        /// Locking the screen does not stop sharing; only deactivation and leaving the page do.
        /// </summary>
        public void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
        }

        public void RootFrame_Unobscured(object sender, EventArgs e)
        {
        }

        // The phone suspends a deactivated app and its sockets: sharing stops and starts again on return.
        public void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            StopSharing();
        }

        public void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // The null check in StartSharing keeps this from opening a second broadcaster if
            // sharing is still running.
            StartSharing();
        }
        #endregion
    }
}
