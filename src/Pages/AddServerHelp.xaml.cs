/*
 * Help page for setting up a server. Each time it is shown, it sets its allowed orientations from
 * a landscape setting. Its buttons and taps hand off to phone launchers that open external
 * websites in the system browser or start a support email.
 */
using System.Windows;
using System.Windows.Navigation;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Controls;
using TeldeLor.Classes;

namespace TeldeLor.Pages
{
    public partial class AddServerHelp : PhoneApplicationPage
    {
        public AddServerHelp()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Orientation is reapplied on every navigation, not only once in the constructor, so a
            // change to the landscape setting made elsewhere takes effect when the user comes back
            // to this page.
            if (settings.AllowLandscape)
            {
                SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
            }
            else
            {
                SupportedOrientations = SupportedPageOrientation.Portrait;
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Each handler builds a fresh task. Show hands control to the system browser, so the
            // app goes into the background until the user returns.
            WebBrowserTask web = new WebBrowserTask();
            web.Uri = new System.Uri("http://www.portforward.com", System.UriKind.Absolute);

            web.Show();
        }

        private void _DynDNS_Click(object sender, RoutedEventArgs e)
        {
            WebBrowserTask web = new WebBrowserTask();
            web.Uri = new System.Uri("http://www.dyndns.com", System.UriKind.Absolute);

            web.Show();
        }

        private void emailSender_Tap(object sender, GestureEventArgs e)
        {
            // The recipient and subject are preset, and the user writes the body in the system
            // mail composer.
            EmailComposeTask emailComposeTask = new EmailComposeTask();

            emailComposeTask.To = "support@rendario.info";
            emailComposeTask.Subject = "myMedia WP7 support";

            emailComposeTask.Show();
        }

        private void supportWebsite_Tap(object sender, GestureEventArgs e)
        {
            WebBrowserTask web = new WebBrowserTask();
            web.Uri = new System.Uri("http://www.rendario.info", System.UriKind.Absolute);

            web.Show();
        }
    }
}
