/*
 * Plays a streamed video full screen, with a panel of playback controls shown over it.
 * UpdatePosition ticks every 25 ms and copies CoreVideo's position into the seek bar and the
 * elapsed-time text. PlaybackControls fires 5 seconds after it starts and plays Collapse to hide
 * the panel. When Expand or Collapse finishes, it sets IsOpened, and taps on the touch layer use
 * that flag to show or hide the panel. IgnoreTap lets the resize button absorb one tap. Arriving
 * on the page sets the video source, restarts both timers and closes background audio. Leaving
 * stops the video and both timers.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Threading;
using CleanCode.Data;
using System.Windows.Media.Imaging;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone;
using TeldeLor.Classes;
using TeldeLor.Controls;

namespace TeldeLor.Pages.VideoPages
{
    public partial class WhatsNewVideo : PhoneApplicationPage
    {
        /// <summary>
        /// Drives the seek bar and elapsed-time text while the controls are shown. It is started
        /// when the panel opens and stopped when Collapse finishes.
        /// </summary>
        DispatcherTimer UpdatePosition;
        /// <summary>
        /// A one-shot auto-hide timer. Its own Tick, the resize button and navigation away all stop
        /// it, and only the constructor and OnNavigatedTo start it.
        /// </summary>
        DispatcherTimer PlaybackControls;
        /// <summary>
        /// False until Expand first completes. Expand completing sets it true, and Collapse
        /// completing sets it false.
        /// </summary>
        bool IsOpened;
        /// <summary>
        /// Set by the resize button. The next ControlsTouch_Tap then only clears it, instead of
        /// toggling the panel.
        /// </summary>
        bool IgnoreTap;

        public WhatsNewVideo()
        {
            InitializeComponent();
            UpdatePosition = new DispatcherTimer();
            // A 25 ms interval gives about 40 position updates per second.
            UpdatePosition.Interval = new TimeSpan(0, 0, 0, 0, 25);
            UpdatePosition.Tick += UpdatePosition_Tick;
            UpdatePosition.Start();
            PlaybackControls = new DispatcherTimer();
            // The controls hide 5 seconds after the page opens; the Tick handler stops the timer.
            PlaybackControls.Interval = new TimeSpan(0, 0, 5);
            PlaybackControls.Tick += PlaybackControls_Tick;
            PlaybackControls.Start();
            // The lambdas forward to named handlers, so the flag and timer changes live in
            // Expand_Completed and Collapse_Completed.
            Collapse.Completed += (s, e) => Collapse_Completed(s, e);
            Expand.Completed += (s, e) => Expand_Completed(s, e);
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            CoreVideo.Source = new Uri("http://media.example/video/new.mp4", UriKind.Absolute);
            // OnNavigatingFrom stops both timers, so a return to the page starts them again.
            UpdatePosition.Start();
            PlaybackControls.Start();

            try
            {
                // Closing the background audio player stops any track that would otherwise play
                // over the video. Failures are ignored.
                BackgroundAudioPlayer.Instance.Close();
            }
            catch
            { }
        }

        private void CoreVideo_BufferingProgressChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // BufferingProgress runs from 0 to 1. For example, 0.437 becomes 43.7, rounds to
                // 44 and shows as "Buffering 44%".
                double percent = Math.Round(CoreVideo.BufferingProgress * 100, 0);
                _BufferingText.Text = string.Format("Buffering {0}%", percent.ToString());
            }
            catch { }
        }

        private void Expand_Completed(object sender, EventArgs e)
        {
            IsOpened = true;
        }

        private void Collapse_Completed(object sender, EventArgs e)
        {
            UpdatePosition.Stop();
            IsOpened = false;
        }

        private void MediaElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }

        private void PlaybackControls_Tick(object sender, EventArgs e)
        {
            try
            {
                // The timer stops before Collapse begins, so the panel hides only once per start.
                PlaybackControls.Stop();
                Collapse.Begin();
            }
            catch { }
        }

        private void UpdatePosition_Tick(object sender, EventArgs e)
        {
            try
            {
                // The seek bar's Value and its Maximum are both in ticks, so the fill matches
                // elapsed over total. For example, 90 s of a 180 s video fills half the bar.
                _VideoProg.Value = CoreVideo.Position.Ticks;
                _CurrentPosition.Text = new RoundedTimeSpan(CoreVideo.Position.Ticks, 0).ToString();
            }
            catch { }
        }

        protected override void OnNavigatingFrom(System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            try
            {
                // The base implementation runs first. Then the video and both timers stop, so
                // nothing keeps polling a page that is going away.
                base.OnNavigatingFrom(e);

                CoreVideo.Stop();
                UpdatePosition.Stop();
                PlaybackControls.Stop();
            }
            catch { }
        }

        private void CoreVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            try
            {
                // Shows the full source URI in the failure control and plays that control's own
                // Expand storyboard.
                _Failure._Action.Text = string.Format("Error streaming {0}", CoreVideo.Source.AbsoluteUri.ToString());
                _Failure.Expand.Begin();
            }
            catch { }
        }

        private void CoreVideo_CurrentStateChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // During buffering, the indeterminate bar shows and the duration is read again.
                // The pause icon is set because playback is expected to resume on its own.
                if (CoreVideo.CurrentState == MediaElementState.Buffering)
                {
                    _BufferingBar.IsIndeterminate = true;
                    _BufferingText.Text = "Buffering";
                    _Buffering.Visibility = Visibility.Visible;
                    _VideoProg.Maximum = CoreVideo.NaturalDuration.TimeSpan.Ticks;
                    _TotalDuration.Text = new RoundedTimeSpan(CoreVideo.NaturalDuration.TimeSpan.Ticks, 0).ToString();
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/pause.png", UriKind.RelativeOrAbsolute));
                }
                else if (CoreVideo.CurrentState == MediaElementState.Playing)
                {
                    _BufferingBar.IsIndeterminate = false;
                    _Buffering.Visibility = Visibility.Collapsed;
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/pause.png", UriKind.RelativeOrAbsolute));
                    _VideoProg.Maximum = CoreVideo.NaturalDuration.TimeSpan.Ticks;
                    _TotalDuration.Text = new RoundedTimeSpan(CoreVideo.NaturalDuration.TimeSpan.Ticks, 0).ToString();
                }
                else if (CoreVideo.CurrentState == MediaElementState.Paused)
                {
                    _BufferingBar.IsIndeterminate = false;
                    _Buffering.Visibility = Visibility.Collapsed;
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.RelativeOrAbsolute));
                }
                else if (CoreVideo.CurrentState != MediaElementState.Opening)
                {
                    _BufferingBar.IsIndeterminate = false;
                    _Buffering.Visibility = Visibility.Collapsed;
                }
            }
            catch { }
        }

        private void _PausePlay_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            // Any tap here reveals the panel and restarts position updates. PlaybackControls is
            // not restarted, so after its first firing the panel stays open until the touch layer
            // is tapped.
            Expand.Begin();
            UpdatePosition.Start();
            try
            {
                // Marking the tap handled keeps it from bubbling to Tap handlers on containing
                // elements.
                e.Handled = true;
                if (CoreVideo.CurrentState == MediaElementState.Playing)
                {
                    CoreVideo.Pause();
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.RelativeOrAbsolute));
                }
                else
                {
                    CoreVideo.Play();
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/pause.png", UriKind.RelativeOrAbsolute));
                }
            }
            catch { }
        }

        private void ControlsTouch_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            // If the panel is open and no tap is being ignored, the tap hides it. If a tap is
            // being ignored, it only clears IgnoreTap. Otherwise it restarts position updates and
            // shows the panel.
            if (IsOpened && false == IgnoreTap)
            {
                Collapse.Begin();
            }
            else if (IgnoreTap)
            {
                IgnoreTap = false;
            }
            else
            {
                UpdatePosition.Start();
                Expand.Begin();
            }
        }

        private void _Resize_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Resizing keeps the panel open by cancelling the auto-hide timer and expanding the
            // panel again.
            PlaybackControls.Stop();
            Expand.Begin();

            IgnoreTap = true;

            // Toggles between Uniform, which keeps the aspect ratio, and Fill, which stretches to
            // the element's bounds. The icon shows what the next press will do.
            if (CoreVideo.Stretch == Stretch.Uniform)
            {
                CoreVideo.Stretch = Stretch.Fill;
                _Resize.Source = new BitmapImage(new Uri("/Images/Playback/shrink.png", UriKind.RelativeOrAbsolute));
            }
            else
            {
                CoreVideo.Stretch = Stretch.Uniform;
                _Resize.Source = new BitmapImage(new Uri("/Images/Playback/expand.png", UriKind.RelativeOrAbsolute));
            }
        }

        private void _SkipForwardButton_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            e.Handled = true;
            // Skip forward moves 30 seconds ahead, and skip back below moves 10 seconds back. Both
            // mark the tap handled, so the panel does not toggle.
            CoreVideo.Position += TimeSpan.FromSeconds(30);
        }

        private void _SkipBackButton_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            e.Handled = true;
            CoreVideo.Position -= TimeSpan.FromSeconds(10);
        }

        private void CoreVideo_DownloadProgressChanged(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // DownloadProgress is a fraction from 0 to 1 and is written unscaled, so the bar's
                // range must use the same scale.
                _DownloadProg.Value = CoreVideo.DownloadProgress;
            }
            catch { }
        }
    }
}
