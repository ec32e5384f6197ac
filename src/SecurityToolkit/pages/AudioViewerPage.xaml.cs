/*
 * Plays a recorded audio or video file from isolated storage, or shows a still snapshot image, and
 * keeps timestamped text annotations for it. On load, App.curTrack picks the file. PlayMedia
 * builds the application bar buttons and opens the media paused, and LoadNotes restores the notes
 * stored under the first 36 characters of the track's file name. A one-second timer, the seek
 * slider and the player's state events all write to the slider and the info text. The skipChange
 * flag marks the slider writes made by code, so the slider's change handler does not seek the
 * player in reply. Annotations live in curNotes, are highlighted through SetCurNote and are saved
 * again after every add, edit or delete, while StopMediaElement runs on back, unload and delete to
 * stop the timer and detach the player.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.IO.IsolatedStorage;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Venetasoft.WP7;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System.Xml.Linq;
using Coding4Fun.Phone.Controls;
using System.Collections.ObjectModel;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Input;
using UltimateRecorder;

namespace SecurityToolkit.pages
{
    public partial class AudioViewerPage : PhoneApplicationPage, IAppEvents
    {
        // ctor
        public AudioViewerPage()
        {
            InitializeComponent();
            Loaded += new RoutedEventHandler(AudioViewer_Loaded);
            BackKeyPress += new EventHandler<System.ComponentModel.CancelEventArgs>(AudioViewer_BackKeyPress);
            Unloaded += new RoutedEventHandler(AudioViewer_Unloaded);
            // The two player handlers attached here are detached again in AudioViewer_Unloaded;
            // the page handlers stay attached for the life of the instance.
            mediaPlayer.CurrentStateChanged += new RoutedEventHandler(mediaPlayer_CurrentStateChanged);
            mediaPlayer.MediaFailed += new EventHandler<ExceptionRoutedEventArgs>(mediaPlayer_MediaFailed);
        }
        
        // BackKeyPress event handler
        private void AudioViewer_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Stopping here, before the back navigation completes, halts the progress timer and
            // detaches the player from its media.
            StopMediaElement();
        }
        // Unloaded event handler
        private void AudioViewer_Unloaded(object sender, RoutedEventArgs e)
        {
            // Removing a newly created delegate works because delegate removal matches on target
            // and method, not on the delegate instance.
            mediaPlayer.CurrentStateChanged -= new RoutedEventHandler(mediaPlayer_CurrentStateChanged);
            mediaPlayer.MediaFailed -= new EventHandler<ExceptionRoutedEventArgs>(mediaPlayer_MediaFailed);
            StopMediaElement();
        }
        private ObservableCollection<Note> curNotes = new ObservableCollection<Note>();
        /// <summary>
        /// When set, LoadNotes empties the list box instead of reading stored notes.
        /// </summary>
        private bool isUnloaded;
        private void AudioViewer_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a current track there is nothing to show, so neither media nor notes are
            // loaded.
            if (App.curTrack == null) return;
            // A query string on the navigation together with an .mp4 track plays the snapshot path
            // instead of the main file path.
            if (NavigationContext.QueryString.Count > 0 && App.curTrack.FileName.EndsWith(".mp4")) //from thumbnails play
                PlayMedia(App.curTrack.SnapshotFilePath);
            else
                PlayMedia(App.curTrack.FilePath);
            // Notes are keyed by the track's file name, so they load the same whichever of the two
            // paths was played.
            LoadNotes();
        }

        /// <summary>
        /// Starts true so that an Application_Activated call with no prior deactivation returns at
        /// once.
        /// </summary>
        private bool IsApplicationActivated = true;
        private bool _wasLocked;

        /// <summary>
        /// Obscuring the frame is treated like deactivation; whether the screen was locked is kept
        /// in _wasLocked.
        /// </summary>
        public void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {
            try
            {
                _wasLocked = e.IsLocked;
                Application_Deactivated(sender, null);
            }
            catch (Exception exx)
            {
                Utils.ShowError(exx, "RootFrame_Obscured");
            }
        }

        public void RootFrame_Unobscured(object sender, EventArgs e)
        {
            try
            {
                // Passing null event args works because Application_Activated reads only its own
                // flag and the player state.
                Application_Activated(sender, null);
            }
            catch (Exception exx)
            {
                Utils.ShowError(exx, "RootFrame_Unobscured");
            }
        }

        public void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            IsApplicationActivated = false;
        }

        public void Application_Activated(object sender, ActivatedEventArgs e)
        {
            // Only the first call after a deactivation goes on to reset the button; repeated
            // activations return here.
            if (IsApplicationActivated) return;
            IsApplicationActivated = true;
            try
            {
                // If the player closed while the app was away, the button is put back to Play, so
                // the next tap goes through the Closed branch of buttonPlay_Click and reopens the
                // file.
                if (_buttonPlay != null && mediaPlayer.CurrentState == MediaElementState.Closed)
                {
                    _buttonPlay.IconUri = new Uri("/resx/ico/btn_play.png", UriKind.Relative);
                    _buttonPlay.Text = "Play";
                }
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "Application_Activated");
            }
        }

        private Note _curNote;
        /// <summary>
        /// Keeps a single note red: the previous current note returns to the theme's text colour
        /// (Black on a light theme, White otherwise) before the new one is marked. Passing the note
        /// that is already current does nothing.
        /// </summary>
        private void SetCurNote(Note note)
        {
            if (_curNote == note) return;
            if (_curNote != null) _curNote.ForeColor = Utils.LightTheme() ? "Black" : "White";
            _curNote = note;
            _curNote.ForeColor = "Red";
        }

        private void listBoxNotes_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            try
            {
                // A cleared selection yields null and is ignored.
                Note note = (sender as ListBox).SelectedItem as Note;
                if (note == null) return;
                SetCurNote(note);
                // skipChange is false here, so sliderSeek_ValueChanged moves the player to the
                // note's position.
                sliderSeek.Value = note.Position;
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "listBoxNotes_SelectionChanged");
            }
        }

        private void imgEdit_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            try
            {
                // Marking the gesture handled stops the Tap event from routing further up the
                // visual tree.
                e.Handled = true;
                (sender as Image).Opacity = 1;
                Utils.ClickFeedback();
                // The icon's DataContext is the Note bound to its list row.
                Note note = ((Image)sender).DataContext as Note;
                SetCurNote(note);
                // The image's name selects the action: a name containing 'delete' deletes,
                // otherwise one containing 'edit' edits, and any other name only highlights the
                // note.
                string name = ((Image)sender).Name.ToLower();
                if (name.Contains("delete"))
                {
                    if (MessageBox.Show("Delete annotation '" + note.Value + "' ?", "Delete", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
                        return;
                    // The list is rebound because ItemsSource holds a sorted LINQ projection, not
                    // the observable collection, so it would not see the removal.
                    curNotes.Remove(note);
                    listBoxNotes.ItemsSource = curNotes.OrderBy(x => x.Position);
                    // Notes are persisted under the first 36 characters of the track's file name;
                    // a shorter name makes Substring throw, which the catch reports.
                    App.SerializeNotes(App.curTrack.FileName.Substring(0, 36), curNotes.ToList());
                }else
                    if (name.Contains("edit"))
                    {
                       // The prompt does not block. The edited text is applied later in
                       // inputEditNote_Completed, which writes to _curNote, the note set just
                       // above.
                       InputPrompt input = new InputPrompt();
                        input.InputScope = new InputScope() { Names = { new InputScopeName { NameValue = InputScopeNameValue.Text } } };
                       input.Completed += new EventHandler<PopUpEventArgs<string, PopUpResult>>(inputEditNote_Completed);
                        input.Title = "Edit";
                        input.Message = "Edit annotation:";
                        input.Value = note.Value;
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
                // The finally block runs on every path, including a cancelled delete, so the icon
                // fades back to 75% opacity 250 ms after the tap; the timer stops itself on its
                // first tick.
                DispatcherTimer tmr = new DispatcherTimer(); tmr.Interval = new TimeSpan(0, 0, 0, 0, 250);
                tmr.Tick += new EventHandler((a, en) => {
                    tmr.Stop();
                    if (sender == null) return;
                    (sender as Image).Opacity = .75;
               
                });
                tmr.Start();
            }
        }

        private void inputEditNote_Completed(object sender, Coding4Fun.Phone.Controls.PopUpEventArgs<string, PopUpResult> e)
        {
            try
            {
                // Nothing is saved when the prompt is cancelled, the text is empty, no note is
                // current, or the text equals the track's short file name.
                if (e.PopUpResult != PopUpResult.Ok || App.curTrack.FileNameShort == e.Result ||
                    String.IsNullOrEmpty(e.Result) || _curNote == null) return;
                // Only the note's text changes; its position, and so its place in the sorted list,
                // stays the same, and the whole list is saved again.
                _curNote.Value = e.Result;
                App.SerializeNotes(App.curTrack.FileName.Substring(0, 36), curNotes.ToList());
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "inputEditNote_Completed");
            }
        }

        private void LoadNotes()
        {
            try
            {
                // isUnloaded short-circuits loading and leaves the list empty.
                if (isUnloaded)
                {
                    listBoxNotes.Items.Clear(); return;
                }
                // The old collection is cleared and then replaced by the deserialized one, so the
                // field no longer points to the cleared instance.
                curNotes.Clear();
                var noteStr = AppSettings.GetSetting("note_" + App.curTrack.FileName.Substring(0, 36), "");
                curNotes = App.DeserializeNotes(noteStr);
                // The list shows notes by ascending position: notes at 40, 10 and 70 s appear as
                // 10, 40, 70.
                listBoxNotes.ItemsSource = curNotes.OrderBy(x => x.Position);
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "LoadNotes");
            }
        }

        // Load the Video
        private void LoadMedia(string path)
        {
            try
            {
                using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // A missing path returns silently, leaving the player without a source; errors
                    // while opening are only reported through Utils.ShowError.
                    if (!isf.FileExists(path)) return;
                    // The player reads the stream after SetSource returns and releases it when closed.
                    IsolatedStorageFileStream mediaStream = isf.OpenFile(path, FileMode.Open);
                    mediaPlayer.SetSource(mediaStream);
                }
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "LoadMedia");
            }
        }

        void mediaPlayer_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // A playback failure is shown only in the timeline text; the buttons and the timer are
            // left as they are.
            textBlockTimeline.Text = "FAILED!!";
        }
        /// <summary>
        /// Set around slider writes made by code, so sliderSeek_ValueChanged returns early instead
        /// of seeking the player back to the value it just reported.
        /// </summary>
        bool skipChange;
        private void mediaPlayer_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            switch (mediaPlayer.CurrentState)
            {
                // skipChange is not set here, so this reset also seeks the player to zero through
                // sliderSeek_ValueChanged.
                case MediaElementState.Closed: sliderSeek.Value = 0;
                    break;
                case MediaElementState.Opening:
                case MediaElementState.Paused:
                    _buttonPlay.IconUri = new Uri("/resx/ico/btn_play.png", UriKind.Relative);
                    _buttonPlay.Text = "Play";
                    // The slider is reset to 0 without seeking when the player is at or past the
                    // end, or exactly at the start; a pause mid-track leaves the slider where it
                    // is.
                    if (mediaPlayer.Position >= mediaPlayer.NaturalDuration || mediaPlayer.Position.TotalMilliseconds == 0)
                    {
                        skipChange = true;
                        sliderSeek.Value = 0;
                        skipChange = false;
                    }
                    break;
                case MediaElementState.Playing: //Play
                    _buttonPlay.IconUri = new Uri("/resx/ico/btn_pause.png", UriKind.Relative);
                    _buttonPlay.Text = "Pause";
                    // Once playing, the player's real duration replaces the Duration_sec value set
                    // in PlayMedia as the slider's upper bound.
                    sliderSeek.Maximum = mediaPlayer.NaturalDuration.TimeSpan.TotalSeconds;
                    break;
                default: break;
            }
        }
        #region "Media manipulation"

        private ApplicationBarIconButton _buttonPlay;
        private ApplicationBarIconButton _buttonDelete;
        private void PlayMedia(string path)
        {
            try
            {
                // The Delete button is added for every media kind, before the extension is
                // checked, so images and unknown files can also be deleted.
                _buttonDelete = new ApplicationBarIconButton();
                _buttonDelete.IconUri = new Uri("/resx/ico/btn_delete.png", UriKind.Relative);
                _buttonDelete.Text = "Delete";
                ApplicationBar.Buttons.Add(_buttonDelete);
                _buttonDelete.Click += new EventHandler(buttonDelete_Click);
                // The extension decides the mode: .mp4 and .wav use the player and slider, .jpg
                // and .bmp show a still image, and anything else is reported. EndsWith is
                // case-sensitive here, so '.MP4' falls to the unknown branch.
                if (path.EndsWith(".mp4") || path.EndsWith(".wav"))
                {
                    sliderSeek.Maximum = App.curTrack.Duration_sec;
                    sliderSeek.Visibility = System.Windows.Visibility.Visible;

                    _buttonPlay = new ApplicationBarIconButton();
                    _buttonPlay.IconUri = new Uri("/resx/ico/btn_play.png", UriKind.Relative);
                    _buttonPlay.Text = "Pause";
                    ApplicationBar.Buttons.Add(_buttonPlay);
                    _buttonPlay.Click += new EventHandler(buttonPlay_Click);

                    // With AutoPlay off, the file opens without starting and playback waits for
                    // the play button.
                    mediaPlayer.AutoPlay = false;

                    LoadMedia(path);

                    textBlockFileInfo.Text = App.curTrack.FileNameShort + "   " + App.curTrack.CreationDate + "    -" + App.curTrack.Duration_sec.ToString() + " sec";
                    // The timer ticks every second until StopMediaElement stops and discards it.
                    tmrMovieProgress = new DispatcherTimer();
                    tmrMovieProgress.Interval = new TimeSpan(0, 0, 1);
                    tmrMovieProgress.Tick += new EventHandler(tmrMovieProgress_Tick);
                    tmrMovieProgress.Start();
                }
                else if (path.EndsWith(".jpg") || path.EndsWith(".bmp"))
                {
                    sliderSeek.Visibility = System.Windows.Visibility.Collapsed;
                    mediaPlayer.Visibility = System.Windows.Visibility.Collapsed;
                    // The 640x480 bitmap is passed to the loader, and the bitmap the loader
                    // returns becomes the image source.
                    WriteableBitmap wb = new WriteableBitmap(640, 480);
                    wb = WriteableBitmapEx.FromIsolatedStorage(wb, path);
                    imageSnapshot.Source = wb;
                    textBlockTimeline.Text = "Motion capture: " + App.curTrack.CreationDate;
                }
                else
                {
                    // Unsupported extensions end with a message; the Delete button added above
                    // stays on the bar.
                    Utils.ShowMessage("Unknown media extension: " + path, "PlayMedia", false); return;
                }
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "PlayMedia");
            }
        }

        private void buttonDelete_Click(object sender, EventArgs e)
        {
            try
            {
                Utils.ClickFeedback();
                if (MessageBox.Show("Delete file ?", "Delete", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel) return;

                StopMediaElement(); //close video to release the file handle
                // The file removed is curTrack.FilePath even when the snapshot path was shown.
                // GoBack still runs when DeleteMedia finds no file, but not when it throws.
                DeleteMedia(App.curTrack.FilePath); NavigationService.GoBack();
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "buttonDelete_Click");
            }
        }
       
        #region Movie Play/Pause/Stop

        private void buttonPlay_Click(object sender, EventArgs e)
        {
            try
            {
                // The action depends on the player's state; any state not matched below, such as
                // Buffering, ignores the tap apart from the click feedback.
                Utils.ClickFeedback();
                // In the Opening state the media has loaded but not started. If the slider was
                // moved before the first play (position still 0), the player is sent to the
                // slider's whole seconds after Play; a slider value of 12.7 seeks to 12 s.
                if (mediaPlayer.CurrentState == MediaElementState.Opening)
                {
                    int MS = (int)(mediaPlayer.Position.TotalMilliseconds);
                    mediaPlayer.Play();
                    if (MS == 0 && sliderSeek.Value > 0)
                        mediaPlayer.Position = new TimeSpan(0, 0, (int)sliderSeek.Value);
                }
                else
                    if (mediaPlayer.CurrentState == MediaElementState.Closed)
                    {
                        // A closed player is reopened from curTrack.FilePath, and the button
                        // switches to Pause at once rather than waiting for the Playing state
                        // event.
                        LoadMedia(App.curTrack.FilePath);
                        FrameworkDispatcher.Update(); mediaPlayer.Play();
                        _buttonPlay.IconUri = new Uri("/resx/ico/btn_pause.png", UriKind.Relative);
                        _buttonPlay.Text = "Pause";
                    }
                    else
                        if (mediaPlayer.CurrentState == MediaElementState.Playing)
                        {
                            // FrameworkDispatcher.Update is called before each player call, as
                            // StopMediaElement also does.
                            FrameworkDispatcher.Update();
                            mediaPlayer.Pause();
                            _buttonPlay.IconUri = new Uri("/resx/ico/btn_play.png", UriKind.Relative);
                            _buttonPlay.Text = "Play";
                        }
                        else
                            if (mediaPlayer.CurrentState == MediaElementState.Paused || mediaPlayer.CurrentState == MediaElementState.Stopped)
                            {
                                FrameworkDispatcher.Update();
                                mediaPlayer.Play();
                                _buttonPlay.IconUri = new Uri("/resx/ico/btn_pause.png", UriKind.Relative);
                                _buttonPlay.Text = "Pause";
                            }
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "buttonPlay_Click");
            }
        }

        DispatcherTimer tmrMovieProgress;
        private void tmrMovieProgress_Tick(object sender, EventArgs e)
        {
            try
            {
                // Ticks while paused or stopped do nothing, so the slider and texts stay as they
                // are until playback resumes.
                if (mediaPlayer.CurrentState == MediaElementState.Playing)
                {
                    // skipChange keeps this write from seeking the player to the position it just
                    // reported.
                    skipChange = true;
                    sliderSeek.Value = mediaPlayer.Position.TotalSeconds;
                    skipChange = false;
                    // The time shown is the recording's start date plus the playhead. A fixed
                    // number of trailing characters is cut from the culture-formatted string, so
                    // the result depends on the date format in use.
                    var time = App.curTrack._date.AddSeconds(mediaPlayer.Position.TotalSeconds).ToString();
                   
                    var text = time.Substring(0, time.Length - 7);
                    // Remaining time is truncated to whole seconds: a 95.4 s track at 30.2 s shows
                    // -65 sec.
                    textBlockFileInfo.Text = App.curTrack.FileNameShort + "   " + text + "    -" + ((int)(mediaPlayer.NaturalDuration.TimeSpan.TotalSeconds - mediaPlayer.Position.TotalSeconds)).ToString() + " sec";
                    // Whole seconds under one day format as hh:mm:ss, exactly 8 characters; 65 s
                    // gives 00:01:05.
                    textBlockTimeline.Text = new TimeSpan(0, 0, (int)(mediaPlayer.Position.TotalSeconds)).ToString().Substring(0, 8);

                    // highlight the annotation
                    foreach (var note in curNotes.OrderByDescending(x => x.Position))
                    {
                        // Walking from the latest note to the earliest, the first one at or before
                        // the slider is the note being played. With notes at 10, 40 and 70 s and
                        // the slider at 45, the 40 s note turns red; if no note is that early, the
                        // highlight is unchanged.
                        if (note.Position <= sliderSeek.Value)
                        {
                            if (_curNote == note) break;
                            SetCurNote(note);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
               // The timer is stopped on error so a failing tick does not report the same error
               // every second.
               if(tmrMovieProgress != null) tmrMovieProgress.Stop();
                Utils.ShowError(ex, "tmrMovieProgress_Tick");
            }
        }

        // Stop playing media :)
        private void StopMediaElement()
        {
            try
            {
                // The timer is nulled as well as stopped, so the null checks here and in the
                // tick's error path hold after a stop.
                if (tmrMovieProgress != null)
                {
                    tmrMovieProgress.Stop();
                    tmrMovieProgress = null;
                }
                if (mediaPlayer != null)
                {
                    FrameworkDispatcher.Update(); // to avoid control freezing
                    mediaPlayer.Stop();
                    // The source is cleared after Stop, detaching the player from its media.
                    mediaPlayer.ClearValue(MediaElement.SourceProperty);
                    mediaPlayer.Source = null;
                  
                }
                textBlockTimeline.Text = string.Empty;
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "StopMediaElement");
            }
        }

        private void mediaElement1_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
        }

        #endregion

        #region TimeSeeker

       

        private void sliderSeek_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            try
            {
                // Writes made by the timer and by the state handler stop here; only user moves and
                // note selection reach the seek.
                if (skipChange) return;
                // The seek drops the fraction: a slider value of 12.7 moves the player to 12 s.
                mediaPlayer.Position = new TimeSpan(0, 0, (int)sliderSeek.Value);
                var time = App.curTrack._date.AddSeconds((int)sliderSeek.Value).ToString();
              
                var text = time.Substring(0, time.Length - 10);//remove seconds
                // Unlike the timer tick, the remaining time here comes from the slider value
                // rather than the player position.
                textBlockFileInfo.Text = App.curTrack.FileNameShort + "   " + text + "    -" + ((int)(mediaPlayer.NaturalDuration.TimeSpan.TotalSeconds - sliderSeek.Value)).ToString() + " sec";
                textBlockTimeline.Text = new TimeSpan(0, 0, (int)(mediaPlayer.Position.TotalSeconds)).ToString().Substring(0, 8);
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "sliderSeek_SizeChanged");
            }
        }

        private void sliderSeek_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
        }

        private void sliderSeek_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }
        private void sliderSeek_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }

        private void sliderSeek_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
        }
        #endregion

        // Deleting File from Folder

        private void DeleteMedia(string filePath)
        {
            using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // A missing file is reported and nothing is deleted, including the companion
                // image.
                if (!isf.FileExists(filePath))
                {
                    Utils.ShowMessage("File " + filePath + " not found", "Info", false); return;
                }
                isf.DeleteFile(filePath);
                if (filePath.EndsWith(".mp4"))
                {
                    // For a video, the companion .jpg is found by cutting the path at its first
                    // '.' and keeping the part before the first '_'. For example, 'clip_01.mp4'
                    // gives 'clip.jpg'. It is deleted only if it exists.
                    var filename = filePath.Substring(0, filePath.IndexOf('.')).Split('_')[0] + ".jpg";
                    if (isf.FileExists(filename)) isf.DeleteFile(filename);
                }
            }
        }

        #endregion
      
        #region Annotations

        private Note tmpNote;
        private void buttonAddAnnotation_Click(object sender, RoutedEventArgs e)
        {
           Utils.ClickFeedback();
            
            try
            {
                
                // The note takes the slider position in whole seconds when the button is pressed,
                // not when the prompt closes.
                tmpNote = new Note((int)sliderSeek.Value, String.Empty);

                InputPrompt input = new InputPrompt();
                // This prompt uses the file-name input scope, unlike the plain-text scope of the
                // edit prompt.
                input.InputScope = new InputScope() { Names = { new InputScopeName { NameValue = InputScopeNameValue.FileName } } };
                input.Completed += new EventHandler<PopUpEventArgs<string, PopUpResult>>(inputAnnotation_Completed);
                input.Title = "Annotation";
                input.Message = "Add annotation:";
                input.IsCancelVisible = true;
                input.Show();
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex,"buttonAddAnnotation_Click");
            }
        }

        private void inputAnnotation_Completed(object sender, Coding4Fun.Phone.Controls.PopUpEventArgs<string, PopUpResult> e)
        {
            try
            {
                // The trial check runs before the OK and empty checks, so it also runs for a
                // cancelled prompt. When ShowBuyMessage returns true the note is dropped;
                // otherwise the fourth and later notes are kept.
                if (curNotes.Count >= 3)
                {
                    if (App.ShowBuyMessage("Trial mode is limited to three annotations.", true)) return;
                }
                if (e.PopUpResult != PopUpResult.Ok || String.IsNullOrEmpty(e.Result)) return;
                tmpNote.Value = e.Result;
                // tmpNote is the object created when the button was pressed; it is added and
                // saved, and the list is rebound to a fresh sorted view.
                curNotes.Add(tmpNote);
                App.SerializeNotes(App.curTrack.FileName.Substring(0, 36), curNotes.ToList());
                listBoxNotes.ItemsSource = curNotes.OrderBy(x => x.Position);
            }
            catch(Exception ex)
            {
                Utils.ShowError(ex, "inputAnnotation_Completed");
            }
        }
       
        #endregion

        private void mnuHelp_Click(object sender, EventArgs e)
        {
           
            try
            {
                Utils.ClickFeedback();
                Utils.ShowMessage("Move the slider to jump to a precise audio file position.\r\r" +
                    "Click on a annotation to jump to the corresponding audio file position.\r\r" +
                    "Click edit/delete button to edit/delete an annotation.\r\r" +
                    "Click the button to add new annotation at current audio file position.", "Info", false);
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "mnuHelp_Click");
            }
        }

            }
}
