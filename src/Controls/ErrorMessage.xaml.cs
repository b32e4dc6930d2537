/*
 * A user control that shows a banner and hides it again. When the Expand storyboard completes, a
 * five-second DispatcherTimer starts, and its tick plays Collapse. A rightward flick stops the
 * timer and plays Dismiss, which chains into DismissComplete. A tap sets a shared flag in Helpers
 * and sends the parent page to the settings page.
 */
using System;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows;
using TeldeLor.Classes;
using Microsoft.Phone.Shell;

namespace TeldeLor.Controls
{
    public partial class ErrorMessage : UserControl
    {
        DispatcherTimer hideTimer;
        bool FirstLoad = false;
        
        public ErrorMessage()
        {
            InitializeComponent();
            Expand.Completed += new EventHandler(Expand_Completed);
            Collapse.Completed += new EventHandler(Collapse_Completed);
            Dismiss.Completed += new EventHandler(Dismiss_Completed);
        }

        void Dismiss_Completed(object sender, EventArgs e)
        {
            DismissComplete.Begin();
        }

        void Collapse_Completed(object sender, EventArgs e)
        {
            
        }

        void hideTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first so it cannot tick again while Collapse runs, and Expand
            // is stopped before Collapse begins.
            hideTimer.Stop();
            Expand.Stop();
            Collapse.Begin();
        }

        void Expand_Completed(object sender, EventArgs e)
        {
            // The timer is created once and reused, so later expansions add no extra Tick handler,
            // and each expansion restarts a full five-second countdown.
            if (hideTimer == null)
            {
                hideTimer = new DispatcherTimer();
                hideTimer.Tick += new EventHandler(hideTimer_Tick);
            }
            hideTimer.Interval = new TimeSpan(0, 0, 5);
            hideTimer.Start();
            FirstLoad = true;
        }

        private void GestureListener_Flick(object sender, FlickGestureEventArgs e)
        {
            if (e.Direction == System.Windows.Controls.Orientation.Horizontal)
            {
                // Only a horizontal flick with positive velocity, to the right, dismisses. The
                // timer is null if Expand never completed.
                if (e.HorizontalVelocity > 0)
                {
                    if (hideTimer != null)
                    {
                        hideTimer.Stop();
                    }
                    Dismiss.Begin();
                }
            }
        }

        private void GestureListener_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            Helpers.ErrorMessageClicked = true;
            // A UserControl has no NavigationService of its own, so navigation goes through the
            // page held in Helpers.myParent.
            Helpers.myParent.NavigationService.Navigate(new Uri("/Pages/Settings.xaml", UriKind.RelativeOrAbsolute));
        }
    }
}
