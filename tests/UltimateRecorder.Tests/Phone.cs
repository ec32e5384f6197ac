/*
 * Shared harness for every test class: it points the isolated store at the build folder, launches
 * the app once, and before each test brings it back to MainPage with empty settings and an empty
 * saved/. It also reads saved/ and writes 16 kHz WAV files for the microphone. Test
 * parallelization is off for the assembly because every test shares this one app, store and static
 * capture configuration.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using Phone;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UltimateRecorder.Tests
{
    /// <summary>The app, launched once per test run by the host stand-in, driven as a user drives it.</summary>
    public static class PhoneApp
    {
        /// <summary>
        /// Guards _launched so only the first Start launches the app.
        /// </summary>
        private static readonly object _lock = new object();
        private static bool _launched;

        private static readonly string _dataFolder = Path.Combine(AppContext.BaseDirectory, "data");

        /// <summary>The tests' isolated store and data lie beside their build, apart from the app's own store and other checkouts.</summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void UseOwnStore()
        {
            // Runs as a module initializer, before any test touches the store; the data folder of
            // generated WAVs and pictures is wiped once per run.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(AppContext.BaseDirectory, "store"));
            if (Directory.Exists(_dataFolder)) Directory.Delete(_dataFolder, true);
            Directory.CreateDirectory(_dataFolder);
        }

        /// <summary>Empties saved/ and the settings, then launches the app (once) and returns to its first page.</summary>
        public static string Start(string micWav = null, string cameraFolder = null)
        {
            // Set on every call, so a test without a microphone WAV or camera folder clears the
            // previous test's.
            System.Windows.Media.CaptureDeviceConfiguration.MicrophoneWav = micWav;
            System.Windows.Media.CaptureDeviceConfiguration.CameraFolder = cameraFolder;
            lock (_lock)
            {
                if (!_launched)
                {
                    // Cleared before launching, so the app starts with no settings or saved files.
                    ClearStore();
                    _launched = true;
                    // The first call returns what Launch returns and skips the navigation below.
                    return PhoneHost.Launch(() => new App());
                }
            }
            string screen = PhoneHost.Do("screen");
            // At most ten steps, cancelling popups and message boxes and otherwise going back; if
            // MainPage is not reached, the last screen is returned anyway.
            for (int i = 0; i < 10 && !screen.StartsWith("== MainPage"); i++)
                screen = PhoneHost.Do(screen.Contains("popup") || screen.Contains("messagebox") ? "cancel" : "back");
            // Clearing after the navigation also removes whatever the pages wrote while being
            // left.
            ClearStore();
            return screen;
        }

        public static string Do(string action) { return PhoneHost.Do(action); }

        /// <summary>Launchers, vibrations and errors reported since the last screen.</summary>
        public static string[] Reports() { return PhoneHost.TakeReports(); }

        public static void ClearStore()
        {
            var settings = IsolatedStorageSettings.ApplicationSettings;
            settings.Clear();
            // Saving makes the cleared settings persist.
            settings.Save();
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Without saved/ there is nothing to delete; the folder itself is kept whenever it
                // exists.
                if (!store.DirectoryExists("saved")) return;
                foreach (var f in store.GetFileNames("saved/*")) store.DeleteFile("saved/" + f);
            }
        }

        public static string[] SavedFiles()
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
                return store.DirectoryExists("saved") ? store.GetFileNames("saved/*").OrderBy(f => f).ToArray() : new string[0];
        }

        public static byte[] ReadSaved(string name)
        {
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            using (var s = store.OpenFile("saved/" + name, FileMode.Open, FileAccess.Read))
            {
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>A 16 kHz mono 16-bit WAV: a tone of the given amplitude for each (seconds, amplitude) part.</summary>
        public static string MakeWav(params double[] secondsAndAmplitude)
        {
            var path = Path.Combine(_dataFolder, Guid.NewGuid().ToString("N") + ".wav");
            var pcm = new MemoryStream();
            var w = new BinaryWriter(pcm);
            // Reads (seconds, amplitude) pairs and ignores a trailing odd value; each part is a
            // 440 Hz sine of seconds x 16000 samples, e.g. (0.5, 8000) gives 8000 samples peaking
            // near 8000, which is 16000 bytes.
            for (int p = 0; p + 1 < secondsAndAmplitude.Length; p += 2)
                for (int i = 0; i < (int)(secondsAndAmplitude[p] * 16000); i++)
                    w.Write((short)(secondsAndAmplitude[p + 1] * Math.Sin(i * 2 * Math.PI * 440 / 16000)));
            using (var f = new BinaryWriter(File.Create(path)))
            {
                // Standard 44-byte PCM header: RIFF size 36 plus data, a 16-byte fmt chunk of
                // format 1, one channel, 16000 Hz, 32000 bytes a second, block align 2 and 16
                // bits, then the data size; BinaryWriter writes the ASCII tags one byte per char.
                f.Write("RIFF".ToCharArray()); f.Write((int)(36 + pcm.Length)); f.Write("WAVEfmt ".ToCharArray());
                f.Write(16); f.Write((short)1); f.Write((short)1); f.Write(16000); f.Write(32000); f.Write((short)2); f.Write((short)16);
                f.Write("data".ToCharArray()); f.Write((int)pcm.Length); f.Write(pcm.ToArray());
            }
            return path;
        }
    }
}
