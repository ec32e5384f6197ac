/*
 * Checks the app's launch, a real record-and-stop cycle, and the lock, deactivation and closing
 * events by driving the text screen and reading back isolated storage. A generated WAV is given to
 * PhoneApp.Start as input. The saved file is then parsed to check its header and the duration
 * written into its name.
 */
using System.IO.IsolatedStorage;
using System.Linq;
using SecurityToolkit;
using Xunit;

namespace UltimateRecorder.Tests
{
    public class StartTests
    {
        [Fact]
        public void LaunchOpensTheManifestsFirstPage()
        {
            var screen = PhoneApp.Start();
            Assert.StartsWith("== MainPage", screen);
            Assert.Contains("Ultimate Recorder", screen);
            Assert.Contains("[record]", screen);
        }

        [Fact]
        public void RecordingThroughMainPageWritesAWavNamedWithItsSeconds()
        {
            PhoneApp.Start(PhoneApp.MakeWav(10, 8000));
            PhoneApp.Do("tap record");
            // While recording, RecorderLastFileName holds the file in progress. After stop it must
            // be empty, and reading it with the default "x" makes an absent key fail.
            Assert.NotEqual(string.Empty, AppSettings.GetSetting(AppSettings.Settings.RecorderLastFileName));
            PhoneApp.Do("wait 2.5");
            var screen = PhoneApp.Do("tap stop");
            Assert.Contains("Ready", screen);
            Assert.Equal(string.Empty, AppSettings.GetSetting(AppSettings.Settings.RecorderLastFileName, "x"));

            var file = Assert.Single(PhoneApp.SavedFiles());
            // Names end in _<seconds>.wav, so "..._2.wav" gives 2.
            int seconds = int.Parse(file.Substring(file.LastIndexOf('_') + 1).Replace(".wav", ""));
            var wav = PhoneApp.ReadSaved(file);
            Assert.Equal("RIFF", System.Text.Encoding.ASCII.GetString(wav, 0, 4));
            // Bytes 40–43 of the 44-byte header hold the data size, which must equal everything
            // after the header.
            int dataBytes = System.BitConverter.ToInt32(wav, 40);
            Assert.Equal(wav.Length - 44, dataBytes);
            // At 32000 bytes per second, the 2.5 s wait gives about 80000 bytes: a range check of
            // 2 to 5 s, and integer division to 2, which must equal the name's seconds.
            Assert.InRange(dataBytes / 32000.0, 2, 5);
            Assert.Equal(dataBytes / 32000, seconds);

            PhoneApp.Do("tap record");
            // Recording again and opening the list is expected to end that recording, so both
            // files are listed.
            Assert.Contains("Total files: 2", PhoneApp.Do("tap recordings")); // the recording ends and is listed
        }

        [Fact]
        public void LockDeactivationAndClosingReachThePageAndTheApp()
        {
            PhoneApp.Start(PhoneApp.MakeWav(10, 8000));
            Assert.Contains("(locked)", PhoneApp.Do("lock"));
            Assert.DoesNotContain("(locked)", PhoneApp.Do("unlock"));

            PhoneApp.Do("tap record");
            // Deactivation during recording stops and saves it, leaving exactly one file.
            var screen = PhoneApp.Do("deactivate");
            Assert.Contains("Ready", screen);
            Assert.Contains("(deactivated)", screen);
            Assert.Single(PhoneApp.SavedFiles());
            Assert.DoesNotContain("(deactivated)", PhoneApp.Do("activate"));

            PhoneApp.Do("tap record");
            // RaiseClosing runs on the dispatcher as the platform would raise it. The in-progress
            // name must be cleared and every saved file must carry its seconds suffix.
            System.Windows.Deployment.Current.Dispatcher.Invoke(() => Microsoft.Phone.Shell.PhoneApplicationService.Current.RaiseClosing());
            Assert.Equal(string.Empty, AppSettings.GetSetting(AppSettings.Settings.RecorderLastFileName, "x"));
            Assert.All(PhoneApp.SavedFiles(), f => Assert.Matches("_[0-9]+\\.wav$", f)); // the recording ended on Closing
        }
    }
}
