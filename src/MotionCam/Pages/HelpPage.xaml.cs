/*
 * Help page whose title shows Utils.AppName; its menu item and its button handler both call
 * Utils.ClickFeedback and then navigate to the About page by relative URI.
 */
using System;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using SecurityToolkit;

namespace MotionCam.Pages
{
    public partial class HelpPage : PhoneApplicationPage
    {
        private ApplicationBarIconButton m_appbarBtnAbout;

        public HelpPage()
        {
            InitializeComponent();

            ApplicationTitle.Text = Utils.AppName;

            // The as cast stores null instead of throwing if the first application bar button is
            // not an ApplicationBarIconButton.
            m_appbarBtnAbout = base.ApplicationBar.Buttons[0] as ApplicationBarIconButton;
        }

        private void mnuAbout_Click(object sender, EventArgs e)
        {
            Utils.ClickFeedback();
            this.NavigationService.Navigate(new Uri("/pages/AboutPage.xaml", UriKind.Relative));
        }

        private void buttonAbout_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Utils.ClickFeedback();
            this.NavigationService.Navigate(new Uri("/pages/AboutPage.xaml", UriKind.Relative));
        }
    }
}
