/*
 * Describes one saved recording (a photo, an audio clip or a video) kept under "saved/" in the
 * application's isolated storage, and turns its name, date, size and length into strings and
 * images for the UI. The constructor derives the storage path and, for .mp4 files, the path of a
 * .jpg snapshot. The display properties choose their behaviour from the file extension, and Bmp
 * and Rotation look in isolated storage each time they are read.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Windows.Media.Imaging;

namespace SecurityToolkit
{
    public class Track
    {
        /// <summary>
        /// Shown to the UI only through CreationDate.
        /// </summary>
        public DateTimeOffset _date;
        private long _size;
        private string _filePath;
        private string _fileName;

        #region Properties

        public string CreationDate
        {
            // Puts the day before the month and uses a 24-hour clock; in a custom format "/" and
            // ":" are replaced by the current culture's separators.
            get { return _date.ToString("dd/MM/yyyy HH:mm:ss"); }
        }

        public string FilePath
        {
            get { return _filePath; }
        }

        public string FileName
        {
            get { return _fileName; }
        }

        public long FileSize
        {
            get { return _size; }
            set { _size = value; }
        }

        public int Duration_sec{ get; set; }

        public string SnapshotFilePath { get; set; }

       
        #region UI

        public string Duration
        {
            get
            {
                string duration;
                // Photos have no length, so .jpg yields an empty string.
                if (_fileName.EndsWith(".jpg"))
                {
                    duration = string.Empty;
                }
                else
                {
                    duration = new TimeSpan(0, 0, Duration_sec).ToString();
                }
                // Drops a zero hour: 75 seconds gives "00:01:15", which becomes "01:15", while
                // 3725 seconds stays "01:02:05".
                if (duration.StartsWith("00:"))
                {
                    duration = duration.Substring(3);
                }
                return duration;
            }
        }

        public string FormattedFileSize
        {
            get
            {
                return Utils.FormatBytes(_size);
            }
        }

        public string FileNameWDuration
        {
            get
            {
                string filename = string.Empty;
                // A name with no underscore only loses its extension, so "note.wav" gives "note".
                // Otherwise everything from the last underscore on is replaced by the duration, so
                // "talk_1.wav" with 75 seconds gives "talk (01:15)".
                if (!_fileName.Contains("_"))
                {
                    filename = _fileName.Substring(0, _fileName.LastIndexOf("."));
                }
                else
                {
                    filename = _fileName.Substring(0, _fileName.LastIndexOf("_")) + " (" + Duration + ")";
                }

                // If Utils.IsGuid accepts the first 36 characters as a GUID prefix, they are
                // removed from the displayed name.
                if (filename.Length >= 36 && Utils.IsGuid(filename.Substring(0, 36)))
                {
                    filename = filename.Substring(36);
                }
                return filename;
            }
        }

        public string FileNameWDurationAndExtension
        {
            get
            {
                // Joins the short name to the stored extension, so "talk_1.mp4" gives "talk.mp4";
                // the GUID test below then runs again on the joined name.
                var fname = FileNameShort + Path.GetExtension(FilePath);
                if (fname.Length >= 36 && Utils.IsGuid(fname.Substring(0, 36)))
                {
                    fname = fname.Substring(36);
                }
                return fname;
            }
        }

        public BitmapImage Bmp
        {
            get
            {
                string localPath = String.Empty;
                var b = new BitmapImage();
                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    // Photos are read from isolated storage, and a missing file throws instead of
                    // returning a blank image.
                    if (_fileName.EndsWith(".jpg") || _fileName.EndsWith(".bmp"))
                    {
                        if (!isoStore.FileExists(_filePath))
                        {
                            throw new Exception("File not found: " + _filePath);
                        }

                        // The stream is closed once SetSource returns, so the image must be fully
                        // read during that call.
                        using (var iso = new IsolatedStorageFileStream(_filePath, FileMode.Open, FileAccess.Read, isoStore))
                        {
                            b.SetSource(iso);
                        }
                    }
                    else if (_fileName.EndsWith(".wav") || _fileName.EndsWith(".pcm"))
                    {
                        // When Utils.LightTheme() is true, the "_black" icon variant is used, and
                        // the same rule applies to every icon in this class.
                        localPath = "mic" + (!Utils.LightTheme()?"":"_black")+ ".png";
                        b.UriSource = new Uri("/resx/ico/" + localPath, UriKind.RelativeOrAbsolute);
                    }
                    else if (_fileName.EndsWith(".mp4"))
                    {
                        // A video shows its snapshot when one exists and the camera icon when it
                        // does not. Any other extension gets an empty BitmapImage.
                        if (!isoStore.FileExists(SnapshotFilePath))
                        {
                            localPath = "cam" + (!Utils.LightTheme() ? "" : "_black") + ".png"; 
                            b.UriSource = new Uri("/resx/ico/" + localPath, UriKind.RelativeOrAbsolute);
                        }
                        else
                        {
                            using (var iso = new IsolatedStorageFileStream(SnapshotFilePath, FileMode.Open, FileAccess.Read, isoStore))
                            {
                                b.SetSource(iso);
                            }
                        }
                    }
                }
                return b;

            }
        }

        public BitmapImage EditBmpIco
        {
            get
            {
                return new BitmapImage(new Uri("/resx/ico/btn_edit" + (!Utils.LightTheme() ? "" : "_black") + ".png", UriKind.RelativeOrAbsolute));
            }
        }

        public BitmapImage DeleteBmpIco
        {
            get
            {
                return new BitmapImage(new Uri("/resx/ico/btn_delete" + (!Utils.LightTheme() ? "" : "_black") + ".png", UriKind.RelativeOrAbsolute));
            }
        }


        public BitmapImage SendBmpIco
        {
            get
            {
                return new BitmapImage(new Uri("/resx/ico/btn_sync" + (!Utils.LightTheme() ? "" : "_black") + ".png", UriKind.RelativeOrAbsolute));
            }
        }

        /// <summary>
        /// Audio icons and the camera icon of a video without snapshot stay upright; photos and
        /// video snapshots are turned 180 degrees.
        /// </summary>
        public int Rotation
        {
            get
            {
                //Images are saved bottom-up
                if (_fileName.EndsWith(".wav") || _fileName.EndsWith(".pcm"))
                {
                    return 0;
                }
                if (_fileName.EndsWith(".mp4"))
                {
                    using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // Rotation checks the same snapshot file that Bmp loads, so the two stay
                        // in step for videos.
                        if (!isoStore.FileExists(SnapshotFilePath)) return 0;
                    }
                }
                return 180;
               
            }
        }

        #endregion

        #endregion
        
        /// <summary>
        /// The name is taken as given; the extension checks elsewhere are case-sensitive, so ".MP4"
        /// gets no snapshot path.
        /// </summary>
        public Track(string filename, DateTimeOffset date, long size, int duration_sec = 0)
        {
            _fileName = filename;
            _date = date;
            _size = size;
            _filePath = "saved/" + filename;
            Duration_sec = duration_sec;

            if (_fileName.EndsWith(".mp4"))
            {
                // The snapshot path is built from FileNameShort, so "talk_1.mp4" expects
                // "saved/talk.jpg".
                SnapshotFilePath = "saved/" + FileNameShort + ".jpg";
            }
        }

        public string FileNameShort
        {
            get
            {
                string fname;
                // Cuts at the last underscore first and only falls back to the last dot, so
                // "a_b_c.wav" gives "a_b".
                if (_fileName.Contains("_"))
                {
                    fname = _fileName.Substring(0, _fileName.LastIndexOf("_"));                    
                }
                else if(_fileName.Contains("."))
                {
                    fname = _fileName.Substring(0, _fileName.LastIndexOf("."));
                }
                else
                {
                    fname = _fileName;
                }

                if (Utils.AppName == "Ultimate Recorder")
                {
                    // For this app name the first 36 characters are always cut, without checking
                    // that they are a GUID.
                    fname = fname.Substring(36); //cut off Guid
                }

                return fname;
            }
        }

    }

    
}
