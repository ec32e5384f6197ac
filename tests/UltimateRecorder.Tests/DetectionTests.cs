/*
 * Runs SecurityCam end to end on camera pictures read from generated PNG folders and microphone
 * audio read from generated WAV files, both handed to PhoneApp.Start, and unit-checks
 * Motiondetector, MyVideoSink, the WriteableBitmapEx conversions and TimeAverage. The camera is
 * made and driven on the UI dispatcher while the test thread polls with WaitFor, and its events
 * are recorded by handlers. Each camera test disposes it on the UI thread before checking saved/.
 * Settings are written after Start, since Start clears them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Shell;
using SecurityToolkit;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace UltimateRecorder.Tests
{
    /// <summary>Jobs 13, 14, 16 and Launching's shrink: SecurityCam on the stand-in camera and microphone.</summary>
    public class DetectionTests
    {
        /// <summary>
        /// 0xFFFF0000 is above int.MaxValue, so unchecked reinterprets it as the negative int that
        /// opaque red has in WriteableBitmap.Pixels.
        /// </summary>
        const int Red = unchecked((int)0xFFFF0000);

        /// <summary>Camera pictures, one a second: a still scene, with a dark 200x200 square at (100,100) where at[i]
        /// is 1, at (380,100) where it is 2.</summary>
        static string Scene(params int[] at)
        {
            // A fresh Guid folder keeps each test's pictures apart; the data folder itself is
            // wiped once when the module initializes.
            var dir = Path.Combine(AppContext.BaseDirectory, "data", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            for (int i = 0; i < at.Length; i++)
                using (var img = new Image<Rgba32>(640, 480))
                {
                    // For at[i] = 1 the square spans x 100..299, and for 2 it spans x 380..579,
                    // always at y 100..299; elsewhere R = x/4, G = 180 and B = y/3, so the pixel
                    // at (500,400) is (125,180,133).
                    for (int y = 0; y < 480; y++)
                        for (int x = 0; x < 640; x++)
                            img[x, y] = at[i] > 0 && x >= at[i] * 280 - 180 && x < at[i] * 280 + 20 && y >= 100 && y < 300 ? new Rgba32(20, 20, 20) : new Rgba32((byte)(x / 4), 180, (byte)(y / 3));
                    // Two-digit names sort in picture order for up to 100 pictures.
                    img.SaveAsPng(Path.Combine(dir, i.ToString("00") + ".png"));
                }
            return dir;
        }

        /// <summary>A SecurityCam made on the UI thread, as pages do, after the settings it reads.</summary>
        static SecurityCam NewCam(string wav, string scene, int delay, int min = 1, int max = 300)
        {
            // Start clears the settings, so the three values must be saved after it.
            PhoneApp.Start(wav, scene);
            AppSettings.SaveSetting(AppSettings.Settings.DelayBetweenRec_sec, delay.ToString());
            AppSettings.SaveSetting(AppSettings.Settings.MinRecordTime_sec, min.ToString());
            AppSettings.SaveSetting(AppSettings.Settings.MaxRecordTime_sec, max.ToString());
            SecurityCam cam = null;
            UI(() => cam = new SecurityCam());
            return cam;
        }

        static void UI(Action a) { Deployment.Current.Dispatcher.Invoke(a); }

        static bool WaitFor(Func<bool> done, int ms)
        {
            // Polls every 50 ms and returns false on timeout rather than throwing, so a caller
            // that ignores the result lets its next assertion report the failure.
            for (var end = DateTime.Now.AddMilliseconds(ms); !done(); Thread.Sleep(50))
                if (DateTime.Now > end) return false;
            return true;
        }

        [Theory]
        [InlineData(SecurityCam.CamDetectType.Video, "True False")]
        [InlineData(SecurityCam.CamDetectType.Audio, "True False")]
        [InlineData(SecurityCam.CamDetectType.AudioVideo, "True False True False")]
        public void ActivityIsRaisedOnAndOffPerTypeAfterTheDelay(SecurityCam.CamDetectType type, string expected)
        {
            // At second 1 the square shows and a tone sounds: within the 2 s delay, so ignored. Then a tone
            // from 2.3 to 2.8 s and the square leaving at 3 s.
            var cam = NewCam(PhoneApp.MakeWav(1, 0, 0.5, 8000, 0.8, 0, 0.5, 8000, 2, 0), Scene(0, 1, 1, 0), 2);
            var edges = new List<bool>();
            var early = false;
            var start = DateTime.Now;
            // Handlers can run off the test thread, so the list and the early flag are touched
            // only under the same lock the checks use; early catches any edge within the 2 s
            // delay.
            cam.ActivityDetected += (s, e) => { lock (edges) { early |= DateTime.Now < start.AddSeconds(2); edges.Add(e.Value); } };
            // An audio record type never records on activity, so the edges are the sinks' own.
            UI(() => { cam.ActivityDetectionType = type; cam.RecordType = SecurityCam.CamDetectType.Audio; cam.AudioThreshold = 1000; cam.StartActivityDetection(true); });
            // Waits for one edge per word in expected, two or four; the result is ignored, so a
            // timeout shows up as a mismatch below.
            WaitFor(() => { lock (edges) return edges.Count >= expected.Split(' ').Length; }, 6000);
            // Leaves time for an extra, unexpected edge to arrive before the comparison.
            Thread.Sleep(300);
            UI(() => cam.Dispose());
            lock (edges) Assert.Equal(expected, string.Join(" ", edges));
            Assert.False(early);
            // With an audio record type, activity saves nothing, so saved/ must stay empty.
            Assert.Empty(PhoneApp.SavedFiles());
        }

        [Fact]
        public void ActivityRecordsAClipWithItsSnapshotThenTheNextOne()
        {
            // The square comes at second 2 (clip 1, ended by MaxRecordTime_sec) and moves at second 7 (clip 2,
            // ended by MinRecordTime_sec plus 5 s of quiet).
            var cam = NewCam(null, Scene(0, 0, 1, 1, 1, 1, 1, 2), 1, 1, 1);
            // The scene brings the square in at picture 2 and moves it at picture 7, with a 1 s
            // delay and both record limits at 1 s; clips counts finished recordings, the false
            // edges of Recording.
            int clips = 0;
            cam.Recording += (s, e) => { if (!e.Value) clips++; };
            UI(() => { cam.ActivityDetectionType = SecurityCam.CamDetectType.Video; cam.RecordType = SecurityCam.CamDetectType.Video; cam.StartActivityDetection(true); });
            // The first clip is cut by the 1 s maximum.
            Assert.True(WaitFor(() => clips == 1, 7000));
            // Raising the maximum after the first clip lets the second clip end by the minimum
            // plus quiet rather than by the cap.
            cam.MaxRecDuration_sec = 300;
            Assert.True(WaitFor(() => clips == 2, 12000));
            UI(() => cam.Dispose());

            var files = PhoneApp.SavedFiles();
            // Two .mp4 clips, each with one .jpg snapshot.
            Assert.Equal(4, files.Length);
            var mp4 = files.Where(f => f.EndsWith(".mp4")).ToArray();
            for (int i = 0; i < 2; i++)
            {
                // A clip is named by a 14-digit timestamp and its length in seconds; its snapshot
                // uses the same timestamp with .jpg.
                var m = Regex.Match(mp4[i], @"^(\d{14})_(\d+)\.mp4$");
                Assert.True(m.Success, mp4[i]);
                // The first clip must be 1 to 3 s long, the second 5 to 7 s.
                Assert.InRange(int.Parse(m.Groups[2].Value), i == 0 ? 1 : 5, i == 0 ? 3 : 7);
                var clip = PhoneApp.ReadSaved(mp4[i]);
                Assert.Equal("FSNK", System.Text.Encoding.ASCII.GetString(clip, 0, 4));
                Assert.Equal(640, BitConverter.ToInt32(clip, 4));
                Assert.True(BitConverter.ToInt32(clip, 16) >= 10);
                // The snapshot is the triggering frame: the square there (dark, or painted red), at 640x480.
                using (var jpg = SixLabors.ImageSharp.Image.Load<Rgba32>(PhoneApp.ReadSaved(m.Groups[1].Value + ".jpg")))
                {
                    Assert.Equal(640, jpg.Width);
                    Assert.Equal(480, jpg.Height);
                    // x is 200 for the first clip, inside the left square, and 480 for the second,
                    // inside the right one; a dark square has G 20 and red has G 0, while the
                    // background at (500,400) has G 180, with margins for JPEG loss.
                    Assert.True(jpg[200 + 280 * i, 200].G < 100);
                    Assert.True(jpg[500, 400].G > 150);
                }
            }
        }

        [Fact]
        public void SoundBeforeAnyMotionRecordsAClipWithItsSnapshot()
        {
            // A still scene; a tone at second 2, after the 1 s delay.
            var cam = NewCam(PhoneApp.MakeWav(2, 0, 0.5, 8000, 3, 0), Scene(0), 1, 1, 1);
            // The WAV is 2 s of silence, a 0.5 s tone of amplitude 8000, above the 1000 threshold,
            // then 3 s of silence; the scene never changes, so only the sound can start the clip.
            int clips = 0;
            cam.Recording += (s, e) => { if (!e.Value) clips++; };
            UI(() => { cam.ActivityDetectionType = SecurityCam.CamDetectType.AudioVideo; cam.RecordType = SecurityCam.CamDetectType.Video; cam.AudioThreshold = 1000; cam.StartActivityDetection(true); });
            Assert.True(WaitFor(() => clips == 1, 8000));
            UI(() => cam.Dispose());
            var mp4 = Assert.Single(PhoneApp.SavedFiles(), f => f.EndsWith(".mp4"));
            // The first 14 characters of the clip name are its timestamp, which also names the
            // snapshot.
            using (var jpg = SixLabors.ImageSharp.Image.Load<Rgba32>(PhoneApp.ReadSaved(mp4.Substring(0, 14) + ".jpg")))
                Assert.Equal(640, jpg.Width);
        }

        [Fact]
        public void ManualClipAndAudioRecordingsAndPause()
        {
            // A steady tone and a scene that changes once; no detection is started here, so only
            // the manual calls record.
            var cam = NewCam(PhoneApp.MakeWav(10, 8000), Scene(0, 1), 10);
            UI(() => Assert.True(cam.StartRecord(null, null, "saved/")));
            Thread.Sleep(1500);
            // Assert.Throws matches the exact type, so pausing a video clip must throw a plain
            // Exception.
            UI(() => Assert.Throws<Exception>(() => cam.PauseRecord()));
            UI(() => cam.StopRecord());
            var clip = Assert.Single(PhoneApp.SavedFiles());
            // The length suffix must be 2 or 3 for this 1.5 s recording.
            Assert.Matches(@"^\d{14}_[23]\.mp4$", clip);
            Assert.InRange(BitConverter.ToInt32(PhoneApp.ReadSaved(clip), 16), 15, 30);

            // Clearing the store leaves only the audio recording for Assert.Single.
            PhoneApp.ClearStore();
            // The base name saved/a comes out as a_N.wav, where N is the length in seconds.
            UI(() => { cam.RecordType = SecurityCam.CamDetectType.Audio; Assert.True(cam.StartRecord(null, null, "saved/a", true, false)); });
            Thread.Sleep(1000);
            UI(() => cam.PauseRecord());
            Assert.True(cam.IsPaused);
            Thread.Sleep(1000);
            UI(() => cam.PauseRecord(false));
            Thread.Sleep(1000);
            UI(() => cam.StopRecord());
            UI(() => cam.Dispose());
            var wav = PhoneApp.ReadSaved(Assert.Single(PhoneApp.SavedFiles(), f => Regex.IsMatch(f, @"^a_[12]\.wav$")));
            // The data size at offset 40 must match everything after the 44-byte header.
            Assert.Equal(wav.Length - 44, BitConverter.ToInt32(wav, 40));
            // At 32000 bytes a second, 1 s recorded, 1 s paused and 1 s recorded again should give
            // about 2 s of data; the range absorbs timing.
            Assert.InRange((wav.Length - 44) / 32000.0, 1.5, 2.8);
        }

        [Fact]
        public void MotionPicturesShowTheMovingPixelsRedAndGoThroughJpeg()
        {
            // There is no delay, and the second picture brings the square, so the first motion
            // edge comes with it.
            var cam = NewCam(null, Scene(0, 1), 0);
            WriteableBitmap captured = null, moving = null;
            // Taken as the edge is raised, before the next frame replaces the moving pixels.
            cam.ActivityDetected += (s, e) => { if (e.Value && captured == null) { captured = cam.GetLastMotionCapturedBmp(); moving = cam.GetLastMotionPixelBmp(); } };
            UI(() => { cam.ActivityDetectionType = SecurityCam.CamDetectType.Video; cam.StartActivityDetection(); });
            Assert.True(WaitFor(() => moving != null, 4000));
            Assert.Equal(640, captured.PixelWidth);
            // In the captured frame the moving pixels are painted red, while still pixels keep the
            // scene's colour.
            Assert.Equal(Red, captured.Pixels[200 * 640 + 200]);
            Assert.Equal(WriteableBitmapEx.ARGB2Color(255, 125, 180, 133), captured.Pixels[400 * 640 + 500]);
            Assert.Equal(Red, moving.Pixels[200 * 640 + 200]);
            // The motion bitmap is 0 outside the motion and red inside it, exactly one 200 x 200
            // square of pixels.
            Assert.Equal(0, moving.Pixels[400 * 640 + 500]);
            Assert.Equal(200 * 200, moving.Pixels.Count(p => p == Red));

            // The name is given without an extension; the file is read back as snap.jpg.
            UI(() => { cam.SaveLastMotionCapturedBmp("saved/snap"); cam.Dispose(); });
            var bmp = new WriteableBitmap(1, 1).FromIsolatedStorage("saved/snap.jpg");
            Assert.Equal(480, bmp.PixelHeight);
            // (p >> 8) & 255 is the green byte of an ARGB int.
            Assert.InRange((bmp.Pixels[200 * 640 + 200] >> 8) & 255, 0, 60); // the square, dark or still red
            var bytes = bmp.To32bppByteArray();
            // Four bytes per pixel.
            Assert.Equal(640 * 480 * 4, bytes.Length);
            Assert.Equal(bmp.Pixels.Select(WriteableBitmapEx.ARGBToGray), WriteableBitmapEx.To8bppByteArray(bytes)); // a byte a pixel, of R, G, B
            // Converting the 32bpp bytes back gives the same pixels.
            Assert.Equal(bmp.Pixels, new WriteableBitmap(640, 480).From32bppByteArray(bytes).Pixels);
            var grey = bmp.ToGrayscale().Pixels[400 * 640 + 500];
            // A grey pixel reduced to one grey byte and expanded again is unchanged.
            Assert.Equal(new WriteableBitmap(1, 1).From8bppByteArray(new[] { WriteableBitmapEx.ARGBToGray(grey) }).Pixels[0], grey);
            // ToIsolatedStorage takes a bare name and writes saved/copy.jpg.
            bmp.ToIsolatedStorage("copy");
            var copy = new WriteableBitmap(1, 1).FromIsolatedStorage("saved/copy.jpg");
            Assert.Equal(480, copy.PixelHeight);
            // The background green of 180 must survive a second JPEG pass.
            Assert.InRange((copy.Pixels[400 * 640 + 500] >> 8) & 255, 160, 200);
        }

        [Fact]
        public void LaunchingShrinksStorageToTheNewestFilesWithAClipsSnapshot()
        {
            PhoneApp.Start();
            // Files are created oldest first: a clip with its snapshot, then, after a pause, two
            // audio files; the empty entry only marks the pause.
            string[] g = Enumerable.Range(0, 3).Select(i => Guid.NewGuid().ToString()).ToArray();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                foreach (var f in new[] { g[0] + "clip.jpg", g[0] + "clip_3.mp4", "", g[1] + "b_1.wav", g[2] + "c_1.wav" })
                    if (f == "") Thread.Sleep(1100); // Track.CreationDate keeps whole seconds
                    else using (var s = store.CreateFile("saved/" + f)) s.WriteByte(1);
            // One file at most and zero megabytes, so the shrink must remove files.
            AppSettings.SaveSetting(AppSettings.Settings.MaxFileNum, "1");
            AppSettings.SaveSetting(AppSettings.Settings.MaxStorage_mb, "0");
            // Raises the app's Launching event on the UI thread, where the shrink runs.
            UI(() => PhoneApplicationService.Current.RaiseLaunching());
            // The newest are kept until the count is passed (so MaxFileNum + 1); the older clip goes with its .jpg.
            Assert.Equal(new[] { g[1] + "b_1.wav", g[2] + "c_1.wav" }.OrderBy(f => f), PhoneApp.SavedFiles());
        }

        [Fact]
        public void RenameMovesWithoutErrorAndClearEmptiesSaved()
        {
            PhoneApp.Start();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                foreach (var f in new[] { "x_1.wav", "y_1.wav" })
                    using (var s = store.CreateFile("saved/" + f)) s.WriteByte(7);
            SecurityCam cam = null;
            UI(() => cam = new SecurityCam());
            var errors = new List<string>();
            cam.OnErrorMessage += (s, e) => errors.Add(e.Message);
            // The source of the second call is already gone; it must neither throw nor report an
            // error.
            cam.RenameFile("saved/x_1.wav", "saved/z_1.wav");
            cam.RenameFile("saved/x_1.wav", "saved/w_1.wav");
            Assert.Empty(errors);
            Assert.Equal(new[] { "y_1.wav", "z_1.wav" }, PhoneApp.SavedFiles());
            // The moved file keeps its content.
            Assert.Equal(new byte[] { 7 }, PhoneApp.ReadSaved("z_1.wav"));
            cam.ClearIsolatedStorage();
            Assert.Empty(PhoneApp.SavedFiles());
            UI(() => cam.Dispose());
        }

        [Fact]
        public void MotiondetectorCountsBytesPastTheThresholdAgainstItsReference()
        {
            var md = new Motiondetector(50);
            var frame = new byte[] { 100, 100, 100, 100, 100 };
            Assert.Equal(0, md.GetMotionPixelCount(frame)); // the first frame becomes the reference
            frame[0] = 200;                                    // the reference was copied, not kept
            Assert.Equal(100, md.MasterBmp[0]);
            // Against the reference of 100s, the differences are 51, 50, 51, 50 and 0; only those
            // above 50 count, at indexes 0 and 2.
            Assert.Equal(2, md.GetMotionPixelCount(new byte[] { 151, 150, 49, 50, 100 }));
            Assert.Equal(new[] { 0, 2 }, md.LastMotionIndexes);
            // A null frame counts 0 and leaves the last indexes as they were.
            Assert.Equal(0, md.GetMotionPixelCount(null));
            Assert.Equal(new[] { 0, 2 }, md.LastMotionIndexes);
            // Setting MasterBmp replaces the reference; a frame equal to it counts 0 and clears
            // the indexes.
            md.MasterBmp = new byte[] { 151, 150, 49, 50, 100 };
            Assert.Equal(0, md.GetMotionPixelCount(new byte[] { 151, 150, 49, 50, 100 }));
            Assert.Empty(md.LastMotionIndexes);
        }

        [Fact]
        public void VideoSinkRaisesMotionOnceOnEachEdgeAndCountsFps()
        {
            var sink = new MyVideoSink { MotionDetectThreshold = 2 };
            var edges = new List<bool>();
            sink.MotionDetected += (s, e) => edges.Add(e.Value);
            // A 4 x 2 frame at 4 bytes a pixel is 32 bytes.
            sink.Started(new VideoFormat(PixelFormatType.Format32bppArgb, 4, 2, 10));
            Func<int, byte[]> frame = moved =>
            {
                var f = Enumerable.Repeat((byte)100, 32).ToArray();
                // Bytes 1 to 3 of each of the first moved pixels rise from 100 to 250.
                for (int p = 0; p < 8; p++) if (p < moved) f[p * 4 + 1] = f[p * 4 + 2] = f[p * 4 + 3] = 250;
                return f;
            };
            foreach (var f in new[] { frame(0), frame(2), frame(3), frame(3), frame(3), frame(0), frame(8), frame(0), frame(0), frame(2) })
            {
                sink.Sample(0, 0, f);
                // The 50 ms sleeps keep the rate at or under about 20 frames a second, inside the
                // FPS range checked below.
                Thread.Sleep(50);
            }
            // 2 moved pixels stay under the threshold; motion goes on frame to frame (0 -> 8 -> 0) with no new edge.
            Assert.Equal(new[] { true, false, true, false }, edges);
            Assert.InRange(sink.FPS, 8, 21);
            Assert.Equal(frame(0), sink.GetLastMotionCapturedBmp(false).To32bppByteArray()); // the frame that began the last motion

            // Motion in grayscale at 8x4, then in 32bpp: an opaque blue square comes on black (bytes B, G, R, A).
            sink.Started(new VideoFormat(PixelFormatType.Format8bppGrayscale, 8, 4, 10));
            sink.Sample(0, 0, new byte[32]);
            sink.Sample(0, 0, Enumerable.Repeat((byte)250, 32).ToArray());
            sink.Started(new VideoFormat(PixelFormatType.Format32bppArgb, 8, 4, 10));
            // 8 x 4 pixels at 4 bytes are 128 bytes; byte 0 of each pixel is blue and byte 3 is
            // alpha 255.
            Func<byte, byte[]> blue = b => Enumerable.Range(0, 128).Select(i => (byte)(i % 4 == 0 ? b : i % 4 == 3 ? 255 : 0)).ToArray();
            sink.Sample(0, 0, blue(0));
            sink.Sample(0, 0, blue(255));
            // The last two edges are both true, one after each restart, with no false between
            // them.
            Assert.Equal(new[] { true, false, true, false, true, true }, edges);
            Assert.Equal(blue(255), sink.GetLastMotionCapturedBmp(false).To32bppByteArray());
        }

        [Fact]
        public void ChangingTheDetectionTypeWhileMonitoringKeepsRecordingOnActivity()
        {
            var cam = NewCam(null, Scene(0), 10);
            UI(() => cam.StartActivityDetection(true));
            // The type is changed while monitoring is already running.
            UI(() => cam.ActivityDetectionType = SecurityCam.CamDetectType.Video);
            Assert.True(cam.RecOnActivity);
            UI(() => cam.Dispose());
        }

        [Fact]
        public void TimeAverageGivesSamplesPerSecondOverTheKeptSpan()
        {
            // Keeps 3 samples; with none the average is 0, and with one it is 1.
            var avg = new TimeAverage(3);
            Assert.Equal(0, avg.GetAverage());
            avg.AddSample();
            Assert.Equal(1, avg.GetAverage());
            for (int i = 0; i < 4; i++) { Thread.Sleep(100); avg.AddSample(); }
            // 3 kept samples: 2 intervals over 0.2 s; the last 2 over the span from the sample before them.
            Assert.InRange(avg.GetAverage(), 6.6, 10);
            Assert.InRange(avg.GetAverage(2), 6.6, 10);
            // A span of a single sample gives 1.
            Assert.Equal(1, avg.GetAverage(1));
        }
    }
}
