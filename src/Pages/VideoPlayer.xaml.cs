/*
 * Plays a video streamed from a URL passed in the navigation query string, with playback controls
 * that hide themselves. On arrival the page closes background audio, reads "uri" and "name",
 * normalizes the URL through Helpers and sets the MediaElement source. It then starts two timers:
 * one refreshes the position slider and time text, and one hides the controls after 5 s. The
 * Collapse and Expand storyboards set IsOpened, and taps toggle the controls, with IgnoreTap
 * absorbing one tap after a resize. Media state changes drive the buffering overlay, the duration
 * and the play/pause icon. Leaving the page stops playback and both timers.
 */
using System;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Windows.Threading;
using Microsoft.Xna.Framework.Media;
using TeldeLor.Classes;


namespace TeldeLor.Pages
{
    public partial class VideoPlayer : PhoneApplicationPage
    {
        /// <summary>
        /// Refreshes the position display every 25 ms, about 40 updates per second. It is stopped
        /// when the controls finish collapsing and started again when they are shown, so it
        /// updates nothing while hidden.
        /// </summary>
        DispatcherTimer UpdatePosition;
        /// <summary>
        /// This timer is created and started only in OnNavigatedTo, so the automatic hide happens
        /// once per visit to the page.
        /// </summary>
        DispatcherTimer PlaybackControls;
        /// <summary>
        /// It becomes true when Expand completes and false when Collapse completes. While an
        /// animation runs, it still holds the previous state.
        /// </summary>
        bool IsOpened = false;
        /// <summary>
        /// The resize handler sets this flag. The next ControlsTouch_Tap then only clears it
        /// instead of toggling the controls.
        /// </summary>
        bool IgnoreTap = false;

        public VideoPlayer()
        {
            InitializeComponent();
            // The completion handlers keep IsOpened in step with the animations and stop position
            // updates once the controls are hidden.
            Collapse.Completed += new EventHandler(Collapse_Completed);
            Expand.Completed += new EventHandler(Expand_Completed);
            CoreVideo.BufferingProgressChanged +=new System.Windows.RoutedEventHandler(CoreVideo_BufferingProgressChanged);
            
        }

        

        private void CoreVideo_BufferingProgressChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                // BufferingProgress is a fraction from 0 to 1. For example, 0.456 becomes 45.6,
                // which rounds to 46 and shows as "Buffering 46%".
                double percent = Math.Round(CoreVideo.BufferingProgress*100, 0);
                _BufferingText.Text = String.Format("Buffering {0}%",percent.ToString());
            }
            catch
            { }
        }

        void Expand_Completed(object sender, EventArgs e)
        {
            IsOpened = true;
        }

        void Collapse_Completed(object sender, EventArgs e)
        {
            // Stopping the timer here is what pauses updates while the controls are hidden.
            // ControlsTouch_Tap and _PausePlay_Tap start it again.
            UpdatePosition.Stop();
            IsOpened = false;
        }
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            try
            {
                // This closes any background audio before the video starts. Any failure here is
                // ignored.
                Microsoft.Phone.BackgroundAudio.BackgroundAudioPlayer.Instance.Close();
            }
            catch
            { }
            base.OnNavigatedTo(e);
            // With an empty query string there is nothing to play, so the page goes back.
            if (NavigationContext.QueryString.Count > 0)
            {
                
                string videoUrl = String.Empty;
                // A missing "uri" or "name" key throws. The query string is then offered for an
                // email report and the page goes back before any playback setup.
                try
                {
                    videoUrl = NavigationContext.QueryString["uri"];
                    _FileName.Text = NavigationContext.QueryString["name"];
                }
                catch
                {
                    MessageShow.PostDebugIssue("error with querystring", NavigationContext.QueryString.ToString());
                    NavigationService.GoBack();
                    return;
                }
                try
                {
                    NetworkCredential creds = new NetworkCredential(DataStore.SelectedServer.LOGINNAME, DataStore.SelectedServer.PASSWORD);
                    
                    videoUrl = Helpers.CleanURL(videoUrl);
                    if (!videoUrl.Contains("http://"))
                    {
                       
                        videoUrl =  Helpers.RecombineURL(videoUrl);
                    }
                    CoreVideo.Source = new Uri(videoUrl, UriKind.Absolute);
                    CoreVideo.Volume = 1;
                    // The buffer time picked on the settings page.
                    CoreVideo.BufferingTime = settings.BufferTime;

               
                    // New timers are created on each arrival, because OnNavigatingFrom only stops
                    // the previous ones.
                    UpdatePosition = new DispatcherTimer();
                    UpdatePosition.Interval = new TimeSpan(0, 0, 0, 0, 25);
                    UpdatePosition.Tick += UpdatePosition_Tick;
                    UpdatePosition.Start();
                    
                    // This starts the 5 s countdown after which PlaybackControls_Tick hides the
                    // controls.
                    PlaybackControls = new DispatcherTimer();
                    PlaybackControls.Interval = new TimeSpan(0, 0, 5);
                    PlaybackControls.Tick += PlaybackControls_Tick;
                    PlaybackControls.Start();

                    if (CoreVideo.CanSeek)
                    {
                        // just some fun
                        MessageBox.Show("I'm native, booyaa");
                    }

                }
                catch
                {
                    // Any setup failure, such as a bad URL, goes back only when there is a page to
                    // return to. Otherwise the page stays open with no source.
                    if (NavigationService.CanGoBack)
                    {
                        NavigationService.GoBack();
                    }
                }
            }
            else
            {
                NavigationService.GoBack();
                
            }

          
        }

        void PlaybackControls_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stopping the timer on its first tick makes it one-shot, so Collapse runs once
                // rather than every 5 s.
                PlaybackControls.Stop();
                Collapse.Begin();
            }
            catch
            { }
        }

        void UpdatePosition_Tick(object sender, EventArgs e)
        {
            try
            {
                // The slider works in ticks, matching the Maximum set from NaturalDuration in
                // CoreVideo_CurrentStateChanged. For example, 90 s of playback is 900,000,000
                // ticks.
                _VideoProg.Value = CoreVideo.Position.Ticks;
                _CurrentPosition.Text = new CleanCode.Data.RoundedTimeSpan(CoreVideo.Position.Ticks, 0).ToString();
            }
            catch
            { }
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            try
            {
                // Stops playback and both timers on leaving; OnNavigatedTo opens the video and
                // starts new timers on coming back. Any failure is swallowed so navigation is
                // never blocked.
                base.OnNavigatingFrom(e);
                CoreVideo.Stop();
                UpdatePosition.Stop();
                PlaybackControls.Stop();
            }
            catch
            { }

        }

        private void CoreVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            try
            {
                // This shows the failing source URL in the _Failure overlay. If Source is null,
                // the exception is swallowed and nothing is shown.
                _Failure._Action.Text = String.Format("Error streaming {0}",CoreVideo.Source.AbsoluteUri.ToString());
                _Failure.Expand.Begin();
            }
            catch
            { }
        }

        private void CoreVideo_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                // Buffering also refreshes Maximum and the total duration and shows the pause
                // icon, so it is treated like playing.
                if (CoreVideo.CurrentState == System.Windows.Media.MediaElementState.Buffering)
                {
                    _BufferingBar.IsIndeterminate = true;
                    _BufferingText.Text = "Buffering";
                    _Buffering.Visibility = System.Windows.Visibility.Visible;
                        
                    _VideoProg.Maximum = CoreVideo.NaturalDuration.TimeSpan.Ticks;
                    _TotalDuration.Text = new CleanCode.Data.RoundedTimeSpan(CoreVideo.NaturalDuration.TimeSpan.Ticks, 0).ToString();
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/pause.png", UriKind.Relative));
                }
                else if (CoreVideo.CurrentState == System.Windows.Media.MediaElementState.Playing)
                {
                    _BufferingBar.IsIndeterminate = false;
                    _Buffering.Visibility = System.Windows.Visibility.Collapsed;
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/pause.png", UriKind.Relative));
                    _VideoProg.Maximum = CoreVideo.NaturalDuration.TimeSpan.Ticks;
                    _TotalDuration.Text = new CleanCode.Data.RoundedTimeSpan(CoreVideo.NaturalDuration.TimeSpan.Ticks, 0).ToString();
                }
                else if (CoreVideo.CurrentState == System.Windows.Media.MediaElementState.Paused)
                {
                    _BufferingBar.IsIndeterminate = false;
                    _Buffering.Visibility = System.Windows.Visibility.Collapsed;
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative));
                }
                else
                {
                    // In Opening the buffering overlay is left as it is. Any other remaining
                    // state, such as Stopped or Closed, hides it.
                    if (CoreVideo.CurrentState != System.Windows.Media.MediaElementState.Opening)
                    {
                        _BufferingBar.IsIndeterminate = false;
                        _Buffering.Visibility = System.Windows.Visibility.Collapsed;
                    }
                }
            }
            catch
            { }


        }

        private void _PausePlay_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            
            // Any tap on play/pause also shows the controls and restarts position updates. Handled
            // = true stops the tap from bubbling further.
            Expand.Begin();
            UpdatePosition.Start();
            try
            {
                e.Handled = true;
                // Any state other than Playing, including Paused, Stopped or Buffering, leads to
                // Play().
                if (CoreVideo.CurrentState == System.Windows.Media.MediaElementState.Playing)
                {
                    CoreVideo.Pause();
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative));
                }
                else
                {
                    CoreVideo.Play();
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/pause.png", UriKind.Relative));
                }
            }
            catch
            {}
        }

        private void ControlsTouch_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            // There are three cases. If the controls are open and no tap is being ignored, they
            // hide. If IgnoreTap is set, it is cleared and nothing else happens. Otherwise
            // position updates restart and the controls show.
            if (IsOpened && !IgnoreTap)
            {
                Collapse.Begin();
            }
            else
            {
                if (IgnoreTap)
                {
                    IgnoreTap = false;
                }
                else
                {
                    UpdatePosition.Start();
                    Expand.Begin();
                }
            }
        }

        private void _SkipForward_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            e.Handled = true;
            // This skips 30 s forward; the back button skips 10 s. Neither value is clamped here.
            CoreVideo.Position += System.TimeSpan.FromSeconds(30);
        }

        private void _SkipBack_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            e.Handled = true;
            CoreVideo.Position -= System.TimeSpan.FromSeconds(10);
        }

        private void _Resize_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Stopping the auto-hide timer keeps the controls visible after a resize. IgnoreTap
            // makes the next ControlsTouch_Tap a no-op instead of hiding the controls.
            PlaybackControls.Stop();
            Expand.Begin();
            IgnoreTap = true;
            // This toggles between Uniform, which keeps the aspect ratio, and Fill, which
            // stretches to the element. The icon shows what the next tap will do.
            if (CoreVideo.Stretch == System.Windows.Media.Stretch.Uniform)
            {
                CoreVideo.Stretch = System.Windows.Media.Stretch.Fill;
                _Resize.Source = new BitmapImage(new Uri("/Images/Playback/shrink.png", UriKind.Relative));
            }
            else
            {
                CoreVideo.Stretch = System.Windows.Media.Stretch.Uniform;
                _Resize.Source = new BitmapImage(new Uri("/Images/Playback/expand.png", UriKind.Relative));
            }

        }
        public static string GetProperURL(string URI)
        {
            string url = Helpers.CleanURL(URI);
            url = Helpers.RecombineURL(url);
            return url;
        }

        private void CoreVideo_DownloadProgressChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                // DownloadProgress is a fraction from 0 to 1 and is written to the slider
                // unchanged.
                _DownloadProg.Value = CoreVideo.DownloadProgress;
            }
            catch
            { }
        }
 
    }
}
