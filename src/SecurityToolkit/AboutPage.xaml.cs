/*
 * Builds the about screen and its outgoing actions. The constructor fills the title, the info text
 * and the button captions by replacing placeholder tokens with the app name and version. The
 * Loaded handler then shows the buy button only in trial mode. The click handlers each open a
 * platform task: a support or feature-request email pre-filled with device and assembly details, a
 * marketplace review, a marketplace search, or the marketplace detail page. The rate button can
 * divert to the support email instead. The IAppEvents handlers are empty.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using System.Reflection;
using UltimateRecorder;

namespace SecurityToolkit
{
    public partial class AboutPage : PhoneApplicationPage, IAppEvents
    {
        #region "events"
        public void RootFrame_Obscured(object sender, ObscuredEventArgs e)
        {

        }

        public void RootFrame_Unobscured(object sender, EventArgs e)
        {

        }

        public void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {

        }

        public void Application_Activated(object sender, ActivatedEventArgs e)
        {

        }
        #endregion

        public AboutPage()
        {
            try
            {
                InitializeComponent();
                
                textBlockApplicationTitle.Text = Utils.AppName; 
                // Three tokens are replaced: "[APPNAME]", "[APPVER]", and the lowercase
                // "[appname]". The lowercase one gets the name with spaces removed and lowercased,
                // so "Motion Cam" becomes "motioncam".
                textBlockInfo.Text = textBlockInfo.Text.Replace("[APPNAME]", Utils.AppName).Replace("[APPVER]", Utils.AppVersion).Replace("[appname]",Utils.AppName.Replace(" ",string.Empty).ToLower());
                buttonRate.Content = buttonRate.Content.ToString().Replace("[APPNAME]", Utils.AppName);
                buttonBuy.Content = buttonBuy.Content.ToString().Replace("[APPNAME]", Utils.AppName);

                // Trial-mode visibility and the version fix-up are deferred to Loaded. Any
                // exception in the steps above is reported through Utils.ShowError instead of
                // failing page construction.
                Loaded += AboutPage_Loaded;
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "AboutPage");
            }
        }

        void AboutPage_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The buy button appears only while the app reports trial mode; otherwise it is
                // collapsed and takes no layout space.
                buttonBuy.Visibility = App.IsInTrialMode == true ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                textBlockInfo.Text = textBlockInfo.Text.Replace("1.0.0.0", Utils.AppVersion);
            }
            catch (Exception ex)
            {
                Utils.ShowError(ex, "AboutPage_Loaded");
            }
        }

        private void buttonSupport_Click(object sender, RoutedEventArgs e)
        {
            // A null event args means buttonRate_Click made the call after already giving click
            // feedback, so feedback is not repeated.
            if (e!=null) Utils.ClickFeedback();

            EmailComposeTask emailComposeTask = new EmailComposeTask();
            // The recipient's local part is the app name with spaces stripped and lowercased, the
            // same form used for the "[appname]" token.
            emailComposeTask.To = Utils.AppName.Replace(" ", "").ToLower().Trim() + "@ralrevia.example";
            emailComposeTask.Subject = Utils.AppName + " - Support Ticket";
            // The body starts with manufacturer, device name and runtime version joined by "/".
            // Sections are separated by "\r\r" and followed by empty headings for the user to fill
            // in.
            string body = "Device: " + Microsoft.Phone.Info.DeviceStatus.DeviceManufacturer + "/" + Microsoft.Phone.Info.DeviceStatus.DeviceName + "/" + System.Environment.Version.ToString();
            body += "\r\rApp: " + Assembly.GetExecutingAssembly().FullName;
            body +="\r\rProblem description:\r\rSteps to reproduce the problem:";
            emailComposeTask.Body = body;
            emailComposeTask.Show();
        }

        private void buttonTicket_Click(object sender, RoutedEventArgs e)
        {
            if (e!=null) Utils.ClickFeedback();

            EmailComposeTask emailComposeTask = new EmailComposeTask();
            // The feature request uses the same recipient and device block as the support email;
            // only the subject and the trailing heading differ.
            emailComposeTask.To = Utils.AppName.Replace(" ", "").ToLower().Trim() + "@ralrevia.example";
            emailComposeTask.Subject = Utils.AppName + " - Feature Request";
            string body = "Device: " + Microsoft.Phone.Info.DeviceStatus.DeviceManufacturer + "/" + Microsoft.Phone.Info.DeviceStatus.DeviceName + "/" + System.Environment.Version.ToString();
            body += "\r\rApp: " + Assembly.GetExecutingAssembly().FullName;
            body += "\r\rFeature description: ";
            emailComposeTask.Body = body;
            emailComposeTask.Show();
        }

        private void buttonRate_Click(object sender, RoutedEventArgs e)
        {
            Utils.ClickFeedback();

            // Cancel diverts the user to the support email, passing null args to suppress a second
            // click feedback, and skips the review task.
            if (MessageBox.Show("If you had any kind of difficulty using this app, or you need a new feature, please send us a support ticket and we will be happy to help you.\r\rClick 'OK' if you are satisfied, 'CANCEL' to send us a direct mail.", "Note", MessageBoxButton.OKCancel) == MessageBoxResult.Cancel)
            {
                buttonSupport_Click(sender, null);
                return;
            }

            MarketplaceReviewTask marketPlaceReviewTask = new MarketplaceReviewTask();
            marketPlaceReviewTask.Show();
        }

        private void buttonMarketplaceRalrevia_Click(object sender, RoutedEventArgs e)
        {
            Utils.ClickFeedback();

            MarketplaceSearchTask mt = new MarketplaceSearchTask();
            // The search uses a fixed term and is limited to applications.
            mt.SearchTerms = "ralrevia";
            mt.ContentType = MarketplaceContentType.Applications;
            mt.Show();
        }

        private void buttonBuy_Click(object sender, RoutedEventArgs e)
        {
            Utils.ClickFeedback();

            MarketplaceDetailTask marketPlaceDetailTask = new MarketplaceDetailTask();
            // With no content identifier set, the detail task shows the current application's own
            // marketplace page.
            marketPlaceDetailTask.Show();
        }
    }
}
