using System;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace UltimateRecorder
{
    /// <summary>
    /// Lock/unlock and deactivation, handed by App to the current page.
    /// </summary>
    public interface IAppEvents
    {
        void RootFrame_Obscured(object sender, ObscuredEventArgs e);
        void RootFrame_Unobscured(object sender, EventArgs e);
        void Application_Deactivated(object sender, DeactivatedEventArgs e);
        void Application_Activated(object sender, ActivatedEventArgs e);
    }
}
