// Stand-ins for the phone's launchers, store licence, device status and vibrator (Microsoft.Phone.Tasks,
// Microsoft.Phone.Marketplace, Microsoft.Phone.Info, Microsoft.Devices) and the XNA pieces the app calls
// (FrameworkDispatcher, Microphone, MediaPlayer). Launchers and the vibrator report what they were asked to the host.
using System;
using System.Diagnostics;

namespace Microsoft.Phone.Tasks
{
    public class EmailComposeTask
    {
        public string To { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public void Show() { global::Phone.PhoneHost.Report("EmailComposeTask: To=" + To + " Subject=" + Subject + " Body=" + Body); }
    }

    public class MarketplaceDetailTask
    {
        public void Show() { global::Phone.PhoneHost.Report("MarketplaceDetailTask: this app"); }
    }

    public class MarketplaceReviewTask
    {
        public void Show() { global::Phone.PhoneHost.Report("MarketplaceReviewTask: this app"); }
    }

    public enum MarketplaceContentType { Applications, Music }

    public class MarketplaceSearchTask
    {
        public string SearchTerms { get; set; }
        public MarketplaceContentType ContentType { get; set; }
        public void Show() { global::Phone.PhoneHost.Report("MarketplaceSearchTask: " + ContentType + " \"" + SearchTerms + "\""); }
    }
}

namespace Microsoft.Phone.Marketplace
{
    /// <summary>The store's licence: unpaid here. Only a test's own call may change it.</summary>
    public class LicenseInformation
    {
        internal static bool Trial = true;
        public bool IsTrial() { return Trial; }
    }
}

namespace Microsoft.Phone.Info
{
    /// <summary>Figures of this process: its live managed memory and its peak working set.</summary>
    public static class DeviceStatus
    {
        public static long ApplicationCurrentMemoryUsage { get { return GC.GetTotalMemory(true); } }
        public static long ApplicationPeakMemoryUsage { get { return Process.GetCurrentProcess().PeakWorkingSet64; } }
        public static string DeviceManufacturer { get { return "Stand-in"; } }
        public static string DeviceName { get { return Environment.MachineName; } }
    }
}

namespace Microsoft.Devices
{
    public class VibrateController
    {
        private static readonly VibrateController _default = new VibrateController();
        public static VibrateController Default { get { return _default; } }
        public void Start(TimeSpan duration) { global::Phone.PhoneHost.Report("Vibrate: " + (int)duration.TotalMilliseconds + " ms"); }
    }
}

namespace Microsoft.Xna.Framework
{
    public static class FrameworkDispatcher
    {
        public static void Update() { }
    }
}

namespace Microsoft.Xna.Framework.Audio
{
    public sealed class Microphone { }
}

namespace Microsoft.Xna.Framework.Media
{
    /// <summary>The phone's music player: no other app plays music here.</summary>
    public static class MediaPlayer
    {
        public static bool GameHasControl { get { return true; } }
        public static void Stop() { }
    }
}
