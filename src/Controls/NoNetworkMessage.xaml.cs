/*
 * Shows a banner that can be dismissed and that watches for the network to come back. When the
 * Expand storyboard finishes, a DispatcherTimer starts and ticks every 5 seconds. The timer is
 * created on first use and reused after that. Each tick reads the phone's current network
 * interface type. Once that type is anything but None, the tick stops the timer and plays
 * Collapse. A left-to-right flick stops the polling and plays Dismiss, which then chains into
 * DismissComplete. A tap sends the host page to the settings page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;
using System.Net.NetworkInformation;
using System.Windows.Media.Animation;
using TeldeLor.Classes;
using CleanCode.Data;
using System.Windows.Threading;
using Microsoft.Phone.Net.NetworkInformation;

namespace TeldeLor.Controls
{
    public partial class NoNetworkMessage : UserControl
    {
        /// <summary>
        /// Null until Expand first completes, which is why the flick handler checks it before
        /// calling Stop.
        /// </summary>
        DispatcherTimer networkCheckTimer;
        Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType Net;

        public NoNetworkMessage()
        {
            InitializeComponent();
            Expand.Completed += new EventHandler(Expand_Completed);
            Collapse.Completed += new EventHandler(Collapse_Completed);
            Dismiss.Completed += new EventHandler(Dismiss_Completed);
            Net = new Microsoft.Phone.Net.NetworkInformation.NetworkInterfaceType();
        }

        private void Dismiss_Completed(object sender, EventArgs e)
        {
            DismissComplete.Begin();
        }

        private void Collapse_Completed(object sender, EventArgs e)
        {
            
        }

        void networkCheckTimer_Tick(object sender, EventArgs e)
        {
            Expand.Stop();
            Net = Microsoft.Phone.Net.NetworkInformation.NetworkInterface.NetworkInterfaceType;

            // Any interface type other than None counts as a restored connection, so polling ends
            // on the first such tick.
            if (Net != NetworkInterfaceType.None)
            {
                networkCheckTimer.Stop();
                Collapse.Begin();
            }
        }


        private void Expand_Completed(object sender, EventArgs e)
        {
            if (networkCheckTimer == null)
            {
                networkCheckTimer = new DispatcherTimer();
                networkCheckTimer.Tick += new EventHandler(networkCheckTimer_Tick);
            }
            // The interval is set again on every expand, so each time the banner opens a fresh
            // 5-second poll begins.
            networkCheckTimer.Interval = new TimeSpan(0, 0, 5);
            networkCheckTimer.Start();
        }

        private void GestureListener_Flick(object sender, Microsoft.Phone.Controls.FlickGestureEventArgs e)
        {
            // Only a horizontal flick with positive velocity (left to right) dismisses the banner.
            // Leftward and vertical flicks do nothing.
            if ((e.Direction == Orientation.Horizontal) && (e.HorizontalVelocity > 0))
            {
                if (networkCheckTimer != null)
                {
                    networkCheckTimer.Stop();
                }
                Dismiss.Begin();
            }
        }

        private void GestureListener_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            // Navigation goes through Helpers.myParent, so that page must be set before the banner
            // is tapped.
            Helpers.myParent.NavigationService.Navigate(new Uri("/Pages/Settings.xaml", UriKind.Relative));
        }
    }
}
