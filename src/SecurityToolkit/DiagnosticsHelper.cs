/*
 * Shows a message from any thread by calling Utils.ShowMessage directly on the UI dispatcher
 * thread or queuing that call with BeginInvoke otherwise; the one-argument overload passes an
 * empty caption.
 */
using System.Windows;
using System.Windows.Threading;

namespace SecurityToolkit
{
    public class DiagnosticsHelper
    {
        public static MessageBoxResult SafeShow(string messageBoxText, string caption, MessageBoxButton button)
        {
            if (Deployment.Current.Dispatcher.CheckAccess())
            {
                Utils.ShowMessage(messageBoxText, caption, false);
            }
            else
            {
                Deployment.Current.Dispatcher.BeginInvoke(() => { Utils.ShowMessage(messageBoxText, caption, false); });
            }
            // Always OK and the button argument is unused; when queued, this returns before the
            // message appears.
            return MessageBoxResult.OK;
        }

        public static MessageBoxResult SafeShow(string messageBoxText)
        {
            return SafeShow(messageBoxText, string.Empty, MessageBoxButton.OK);
        }
    }
}
