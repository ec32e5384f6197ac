/*
 * Drives RecordingsPage and AudioViewerPage through PhoneApp.Do commands and checks the text of
 * the screens they return, the files left in saved/ and the notes kept in settings. It also
 * unit-checks note serialization, a Note change raised after its handler is gone, and Track's
 * name, duration and date formatting. Files are written straight into saved/, most with a Guid
 * before the name. Each UI test first calls PhoneApp.Start, so the store is empty and MainPage is
 * showing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using SecurityToolkit;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace UltimateRecorder.Tests
{
    /// <summary>RecordingsPage and AudioViewerPage (jobs 3-8), driven through the host as a user does.</summary>
    public class RecordingsTests
    {
        /// <summary>Writes saved/name, a little later than the file written before it.</summary>
        private static void Save(string name, byte[] bytes)
        {
            // The pause separates creation times, so newest-first order is certain.
            System.Threading.Thread.Sleep(30);
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var s = store.CreateFile("saved/" + name)) s.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// A 16 kHz tone of amplitude 8000 for the given seconds.
        /// </summary>
        private static byte[] Wav(double seconds) { return File.ReadAllBytes(PhoneApp.MakeWav(seconds, 8000)); }

        /// <summary>A Guid-named WAV as MainPage names it; returns the file name.</summary>
        private static string SaveWav(string time, int seconds)
        {
            // Guid, 14-digit time, underscore, length and .wav: the form from which Track cuts the
            // Guid and the length in the displayed name.
            string name = Guid.NewGuid() + time + "_" + seconds + ".wav";
            Save(name, Wav(seconds));
            return name;
        }

        private static string Go(string uri)
        {
            // Navigates the root frame directly, for addresses no button leads to, then returns
            // the screen text.
            PhoneApplicationFrame.Root.Navigate(new Uri(uri, UriKind.Relative));
            return PhoneApp.Do("screen");
        }

        /// <summary>
        /// Looks up mediaPlayer on whatever page the frame shows.
        /// </summary>
        private static MediaElement Player() { return (MediaElement)((FrameworkElement)PhoneApplicationFrame.Root.Content).FindName("mediaPlayer"); }

        [Fact]
        public void ListShowsNewestFirstWithFiltersTotalsHelpAndNavigates()
        {
            // The microphone plays a 10 s tone, so the recording made below has sound.
            PhoneApp.Start(PhoneApp.MakeWav(10, 8000));
            SaveWav("20200101000000", 2);
            Save(Guid.NewGuid() + "20200102000000_3.mp4", new byte[20]);
            Save(Guid.NewGuid() + "pic.bmp", new byte[10]);
            // A snapshot named after a clip that is not in saved/; opening the list must remove
            // it.
            Save("20200103000000.mp4.jpg", new byte[5]);
            PhoneApp.Do("tap record");
            PhoneApp.Do("wait 2");
            PhoneApp.Do("tap stop");
            // The recorded file is the only .wav without the older timestamp.
            string recorded = PhoneApp.SavedFiles().Single(f => f.EndsWith(".wav") && !f.Contains("20200101"));

            var screen = PhoneApp.Do("tap recordings");
            Assert.StartsWith("== RecordingsPage", screen);
            // The fresh recording is the newest, so it is item 0; the audio list shows only the
            // two .wav files.
            Assert.Contains("[0] " + new Track(recorded, DateTimeOffset.Now, 0).FileNameShort, screen);
            Assert.Contains("[1] 20200101000000", screen);
            Assert.DoesNotContain("[2]", screen);
            Assert.Matches(@"Total files: 2 \(\d+(\.\d+)? KB\), FreeSpace: \d", screen);
            Assert.DoesNotContain("20200103000000.mp4.jpg", PhoneApp.SavedFiles());

            Assert.Contains("README:: Tap the file name to open the audio track", PhoneApp.Do("tap help"));
            PhoneApp.Do("ok");

            screen = Go("/pages/RecordingsPage.xaml?video");
            // The video filter lists the 20-byte clip and the 10-byte bitmap, 30 B in all, with
            // the bitmap first as the newer file.
            Assert.Contains("Total files: 2 (30 B)", screen);
            Assert.Contains("[0] pic", screen);
            Assert.Contains("[1] 20200102000000", screen);
            // Without a filter, all four files count.
            Assert.Contains("Total files: 4", Go("/pages/RecordingsPage.xaml"));

            Assert.StartsWith("== SettingsPage", PhoneApp.Do("tap settings"));
            PhoneApp.Do("cancel");
            PhoneApp.Do("back");
            screen = PhoneApp.Do("tap sync");
            // Passes if FileSharePage shows, or if the screen text names its address.
            Assert.Contains("/pages/FileSharePage.xaml", screen.StartsWith("== FileSharePage") ? "/pages/FileSharePage.xaml" : screen);
        }

        [Fact]
        public void DeleteAsksThenRemovesTheFileCancelKeepsItAndTheViewerDeletesToo()
        {
            PhoneApp.Start();
            string older = SaveWav("20200101000000", 1), newer = SaveWav("20200102000000", 1);
            PhoneApp.Do("tap recordings");

            // Item 0 is the newer file.
            Assert.Contains("messagebox: Delete: Delete file? [ok/cancel]", PhoneApp.Do("tap item 0 imgDelete"));
            PhoneApp.Do("cancel");
            Assert.Equal(2, PhoneApp.SavedFiles().Length);

            PhoneApp.Do("tap item 0 imgDelete");
            var screen = PhoneApp.Do("ok");
            Assert.Equal(new[] { older }, PhoneApp.SavedFiles());
            Assert.DoesNotContain("20200102000000", screen);
            Assert.Contains("[0] 20200101000000", screen);

            PhoneApp.Do("tap item 0");
            // The viewer's message has a space before the question mark, unlike the list's.
            Assert.Contains("messagebox: Delete: Delete file ? [ok/cancel]", PhoneApp.Do("tap Delete"));
            PhoneApp.Do("cancel");
            Assert.Single(PhoneApp.SavedFiles());
            PhoneApp.Do("tap Delete");
            // After deleting, the viewer returns to the list, which is now empty.
            screen = PhoneApp.Do("ok");
            Assert.Empty(PhoneApp.SavedFiles());
            Assert.StartsWith("== RecordingsPage", screen);
            Assert.Contains("Total files: 0", screen);
        }

        [Fact]
        public void RenameInTrialShowsTheBuyMessageAndRenamesNothing()
        {
            PhoneApp.Start();
            string name = SaveWav("20200101000000", 1);
            PhoneApp.Do("tap recordings");
            // The prompt is filled with the short name, without the Guid or the length.
            Assert.Contains("popup InputPrompt: Rename: Enter new file name: \"20200101000000\"", PhoneApp.Do("tap item 0 imgEdit"));
            var screen = PhoneApp.Do("answer newname");
            Assert.Contains("The 'edit file name' function is not available in trial mode.", screen);
            Assert.Equal(new[] { name }, PhoneApp.SavedFiles());
            // Confirming the trial message opens MarketplaceDetailTask, reported as a launcher.
            Assert.Contains("MarketplaceDetailTask", PhoneApp.Do("ok"));
            Assert.True(App.IsInTrialMode);
            Assert.Equal(new[] { name }, PhoneApp.SavedFiles());
        }

        [Fact]
        public void ViewerPlaysPausesSeeksShowsTimeAndStopsOnBack()
        {
            PhoneApp.Start();
            SaveWav("20200101000000", 4);
            PhoneApp.Do("tap recordings");
            var screen = PhoneApp.Do("tap item 0");
            Assert.StartsWith("== AudioViewerPage", screen);
            // The title shows the short name, and the remaining time starts at 4 s.
            Assert.Contains("20200101000000   ", screen);
            Assert.Contains("-4 sec", screen);
            Assert.Contains("media mediaPlayer: Stopped 0s of 4s", screen);

            Assert.Contains("[Pause]", PhoneApp.Do("tap Play"));
            // After 2.1 s the player is at 2 s; the clock and remaining time allow a second either
            // way for timing.
            screen = PhoneApp.Do("wait 2.1");
            Assert.Matches(@"media mediaPlayer: Playing 2s", screen);
            Assert.Matches(@"  00:00:0[12]\n", screen);
            Assert.Matches(@"-[12] sec", screen);

            screen = PhoneApp.Do("tap Pause");
            Assert.Contains("media mediaPlayer: Paused 2s", screen);
            Assert.Contains("[Play]", screen);
            // Seeking while paused moves the position to 3 s, leaving 1 s.
            screen = PhoneApp.Do("slide sliderSeek 3");
            Assert.Contains("media mediaPlayer: Paused 3s", screen);
            Assert.Contains("00:00:03", screen);
            Assert.Contains("-1 sec", screen);
            Assert.Contains("media mediaPlayer: Playing 3s", PhoneApp.Do("tap Play"));

            var player = Player();
            // Going back must close the player, not only pause it.
            Assert.StartsWith("== RecordingsPage", PhoneApp.Do("back"));
            Assert.Equal(System.Windows.Media.MediaElementState.Closed, player.CurrentState);
        }

        [Fact]
        public void AnnotationsAreAddedEditedDeletedStoredSortedReloadedAndLimitedInTrial()
        {
            PhoneApp.Start();
            // A Guid string is 36 characters, so the key is note_ plus the Guid alone.
            string name = SaveWav("20200101000000", 6), key = "note_" + name.Substring(0, 36);
            Func<string> stored = () => string.Join("|", App.DeserializeNotes(AppSettings.GetSetting(key, "")));
            PhoneApp.Do("tap recordings");
            PhoneApp.Do("tap item 0");
            // The first character is the seek position in seconds and the rest after the space is
            // the text, e.g. "4 c #4" adds "c #4" at 4 s.
            foreach (var n in new[] { "4 c #4", "1 a", "2 b" })
            {
                PhoneApp.Do("slide sliderSeek " + n[0]);
                Assert.Contains("popup InputPrompt: Annotation: Add annotation:", PhoneApp.Do("tap +"));
                PhoneApp.Do("answer " + n.Substring(2));
            }
            Assert.Equal("4#c #4|1#a|2#b", stored());
            // Notes are stored in the order added, each as position#value ended by a carriage
            // return, while the screen lists them sorted by position.
            Assert.Equal("4#c #4\r1#a\r2#b\r", AppSettings.GetSetting(key, ""));
            Assert.Matches(@"\[0\] 1 \| a .*\n.*\[1\] 2 \| b .*\n.*\[2\] 4 \| c #4", PhoneApp.Do("screen"));

            PhoneApp.Do("tap +");
            // A fourth annotation is refused in trial mode, and nothing new is stored.
            Assert.Contains("Trial mode is limited to three annotations.", PhoneApp.Do("answer d"));
            PhoneApp.Do("ok");
            Assert.Equal("4#c #4|1#a|2#b", stored());

            // In the sorted list, item 1 is "b" at 2 s.
            Assert.Contains("Edit annotation: \"b\"", PhoneApp.Do("tap item 1 imgEdit"));
            PhoneApp.Do("answer B");
            Assert.Contains("Delete annotation 'a' ?", PhoneApp.Do("tap item 0 imgDelete"));
            PhoneApp.Do("cancel");
            Assert.Equal("4#c #4|1#a|2#B", stored());
            PhoneApp.Do("tap item 0 imgDelete");
            PhoneApp.Do("ok");
            // Only the annotation at 1 s goes.
            Assert.Equal("4#c #4|2#B", stored());

            PhoneApp.Do("back");
            // Reopening the viewer reloads the notes from settings.
            var screen = PhoneApp.Do("tap item 0");
            Assert.Matches(@"\[0\] 2 \| B .*\n.*\[1\] 4 \| c #4", screen);
            Assert.DoesNotContain("(red)", screen);
            PhoneApp.Do("slide sliderSeek 2");
            PhoneApp.Do("tap Play");
            screen = PhoneApp.Do("wait 1.1");
            // Playing from 2 s for 1.1 s marks the note at 2 red; the one at 4 is not reached.
            Assert.Contains("[0] 2 (red) | B (red)", screen);
            Assert.DoesNotContain("4 (red)", screen);
        }

        [Fact]
        public void ThumbnailTapShowsTheClipsSnapshotAndTheNameOpensTheClip()
        {
            PhoneApp.Start();
            var clip = new MemoryStream();
            var w = new BinaryWriter(clip);
            // A clip header of the FSNK tag and four ints; its snapshot is found through the
            // timestamp in its name.
            w.Write("FSNK".ToCharArray()); w.Write(640); w.Write(480); w.Write(1000); w.Write(3);
            string name = Guid.NewGuid() + "20200101000000_3.mp4";
            Save(name, clip.ToArray());
            var jpg = new MemoryStream();
            using (var img = new Image<Rgba32>(320, 240)) img.SaveAsJpeg(jpg);
            Save("20200101000000.jpg", jpg.ToArray());

            Go("/pages/RecordingsPage.xaml?video");
            var screen = PhoneApp.Do("tap item 0 imgMotion");
            Assert.StartsWith("== AudioViewerPage", screen);
            Assert.Contains("image imageSnapshot: 320x240", screen);
            Assert.Contains("Motion capture: ", screen);
            // The snapshot view shows no seek slider.
            Assert.DoesNotContain("slider", screen);
            PhoneApp.Do("back");

            screen = PhoneApp.Do("tap item 0");
            // Tapping the name instead opens the clip in the player, with no snapshot.
            Assert.Contains("media mediaPlayer: Stopped 0s of 3s", screen);
            Assert.DoesNotContain("image imageSnapshot", screen);
        }

        [Fact]
        public void NotesSerializeAsPositionHashValueAndReadBack()
        {
            App.SerializeNotes("g", new List<Note> { new Note(5, "intro"), new Note(72, "take #2: end") });
            string s = AppSettings.GetSetting("note_g", "");
            // A value may itself hold '#' and is still read back whole.
            Assert.Equal("5#intro\r72#take #2: end\r", s);
            var back = App.DeserializeNotes(s);
            Assert.Equal(new[] { 5, 72 }, back.Select(n => n.Position));
            Assert.Equal(new[] { "intro", "take #2: end" }, back.Select(n => n.Value));
            Assert.Empty(App.DeserializeNotes(""));
            // A last entry without the closing carriage return still reads, and ToString gives
            // position#value.
            Assert.Equal("9#x", Assert.Single(App.DeserializeNotes("9#x")).ToString());
            App.SerializeNotes("g", new List<Note> { new Note(3, "two\rlines") });
            // A carriage return inside a value comes back as a line feed, so it cannot end the
            // entry early.
            Assert.Equal("two\nlines", Assert.Single(App.DeserializeNotes(AppSettings.GetSetting("note_g", ""))).Value);
            // This test does not call PhoneApp.Start, so it removes its own key.
            AppSettings.DeleteKeys("note_g");
        }

        [Fact]
        public void NoteChangeIsDroppedWhenItsLastHandlerLeavesBeforeItIsRaised()
        {
            PhoneApp.Start();
            var note = new Note(1, "a");
            System.ComponentModel.PropertyChangedEventHandler handler = (s, e) => { };
            // Adding, changing and removing in one dispatcher call means the handler is gone
            // before the change is raised; the screen must then report no unhandled exception.
            Deployment.Current.Dispatcher.Invoke(() => { note.PropertyChanged += handler; note.Value = "b"; note.PropertyChanged -= handler; });
            Assert.DoesNotContain("Application_UnhandledException", PhoneApp.Do("screen"));
        }

        /// <summary>
        /// 3725 s is 1 h 2 min 5 s, shown as 01:02:05; under an hour the form is mm:ss, so 5 s
        /// shows as 00:05, and a name with no length part keeps its whole base and shows no
        /// duration.
        /// </summary>
        [Theory]
        [InlineData("20261214015808_5.wav", 5, "20261214015808", "20261214015808 (00:05)", "00:05")]
        [InlineData("my_rec_3725.wav", 3725, "my_rec", "my_rec (01:02:05)", "01:02:05")]
        [InlineData("pic.bmp", 0, "pic", "pic", "00:00")]
        public void TrackNamesCutTheGuidAndShowTheDurationAndDate(string name, int seconds, string shortName, string withDuration, string duration)
        {
            PhoneApp.Start(); // the app's manifest names the app whose names are cut
            // The last argument is the length in seconds.
            var t = new Track(Guid.NewGuid() + name, new DateTimeOffset(2026, 12, 14, 14, 30, 5, TimeSpan.Zero), 0, seconds);
            Assert.Equal(shortName, t.FileNameShort);
            Assert.Equal(withDuration, t.FileNameWDuration);
            Assert.Equal(duration, t.Duration);
            Assert.Equal("saved/" + t.FileName, t.FilePath);
            // The date shows day/month/year and a 24-hour time.
            Assert.Equal("14/12/2026 14:30:05", t.CreationDate);
        }
    }
}
