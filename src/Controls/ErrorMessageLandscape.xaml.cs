/*
 * Slide-in error banner for landscape pages. When the Expand animation finishes, a five-second
 * timer starts; when the timer fires, Collapse plays. A rightward flick cancels the timer and
 * plays Dismiss, which is chained to DismissComplete. A tap opens the settings page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Threading;

namespace TeldeLor.Controls
{
    public partial class ErrorMessageLandscape : UserControl
    {
        private DispatcherTimer hideTimer;
        private bool FirstLoad;

        public ErrorMessageLandscape()
        {
            InitializeComponent();
            Expand.Completed += new EventHandler(Expand_Completed);
            Collapse.Completed += new EventHandler(Collapse_Completed);
            Dismiss.Completed += new EventHandler(Dismiss_Completed);
        }

        private void Dismiss_Completed(object sender, EventArgs e)
        {
            DismissComplete.Begin();
        }

        private void Collapse_Completed(object sender, EventArgs e)
        {
           
        }
               

        private void hideTimer_Tick(Object sender, EventArgs e)
        {
            // Expand is stopped before Collapse starts, so the two animations do not drive the
            // same properties at once.
            hideTimer.Stop();
            Expand.Stop();
            Collapse.Begin();
        }

        /// <summary>
        /// The timer is created on the first expand and reused afterwards. Setting the interval and
        /// starting it again restarts the five seconds each time the banner expands.
        /// </summary>
        private void Expand_Completed(object sender, EventArgs e)
        {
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
            if (e.Direction == Orientation.Horizontal)
            {
                // Only a horizontal flick with positive velocity, a swipe to the right, dismisses
                // the banner; left flicks are ignored.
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
            // Navigation goes through the page stored in Helpers.myParent, because this control
            // has no NavigationService of its own.
            Classes.Helpers.myParent.NavigationService.Navigate(new Uri("/Pages/Settings.xaml", UriKind.Relative));
        }
    }
}
