/*
 * Plays a video file from isolated storage, named by the "uri" query-string value, and lets the
 * user pause, seek and bookmark positions. OnNavigatedTo opens the stream, hands it to the
 * MediaElement and starts a timer that copies the playback position into the slider and time
 * label. OnNavigatingFrom saves a bookmark at the current position, stops playback and the timer,
 * and closes the stream. MediaOpened sets the slider range and enables seeking and bookmarking
 * when the duration is known. Page taps show or hide the control overlay through the Expand and
 * Collapse storyboards, and bookmarks are loaded and saved per file name in DataStore.Bookmarks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using System.Collections.ObjectModel;
using System.Windows.Navigation;
using System.IO.IsolatedStorage;
using TeldeLor.Classes;
using System.Windows.Input;
using System.Windows.Threading;
using System.Windows.Media.Imaging;
using Microsoft.Phone.BackgroundAudio;
using CleanCode.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using GestureEventArgs = System.Windows.Input.GestureEventArgs;

namespace TeldeLor.Pages
{
    public partial class LocalVideoPlayer : PhoneApplicationPage
    {
        #region vars
        // The timer that will update the position slider.
        private DispatcherTimer UpdatePosition;
        // The open video file, closed when the page is left.
        private IsolatedStorageFileStream VideoStream;

        /// <summary>
        /// True only once the Expand storyboard has completed, and false once Collapse has
        /// completed. While either animation is running, it still holds the previous state.
        /// </summary>
        private bool IsOpened = false;
        /// <summary>
        /// When set, the next page tap only clears this flag instead of toggling the overlay.
        /// </summary>
        private bool IgnoreTap = false;
        /// <summary>
        /// Set when the page opens without a query string, so that the bookmark saved on leaving is
        /// skipped for a page that never loaded a video.
        /// </summary>
        private bool BackInError = false;
        /// <summary>
        /// Tracks whether the bookmark panel is expanded, so page taps and the bookmark button know
        /// whether to collapse or expand it.
        /// </summary>
        private bool BookmarkOpen = false;
        #endregion

        public LocalVideoPlayer()
        {
            InitializeComponent();

            // Register event handler.
            Collapse.Completed += new EventHandler(Collapse_Completed);
            Expand.Completed += new EventHandler(Expand_Completed);

            CoreVideo.MediaOpened += new RoutedEventHandler(CoreVideo_MediaOpened);
        }

        void Expand_Completed(object sender, EventArgs e)
        {
            IsOpened = true;
        }

        void Collapse_Completed(object sender, EventArgs e)
        {
            IsOpened = false;
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Background music is closed so it does not play over the video's sound. Any error
            // from the player is ignored.
            try
            {
                //Close down background audio
                BackgroundAudioPlayer.Instance.Close();

            }
            catch { }

            base.OnNavigatedTo(e);

            // With no query string there is nothing to play, so the page marks itself as in error
            // and goes back.
            if (NavigationContext.QueryString.Count > 0)
            {
                string videoPath = string.Empty;

                try
                {
                    //Grab the real URL
                    videoPath = "/Shared/videos/" + NavigationContext.QueryString["uri"];

                    _FileName.Text = NavigationContext.QueryString["uri"];

                    //Load Bookmarks
                    RecentItemActions.LoadBookmarks(_FileName.Text);
                    // If no bookmarks were loaded, an empty collection is created so the list
                    // binding and the later Insert in _AddBookmark_Tap have a collection to work
                    // on.
                    if (DataStore.Bookmarks == null)
                    {
                        DataStore.Bookmarks = new ObservableCollection<BookMarkClass>();
                    }
                    _BookMarkList.ItemsSource = DataStore.Bookmarks;
                }
                catch
                {
                    // A missing "uri" key throws above, so the problem is logged and the page
                    // leaves before any file is opened.
                    MessageShow.PostDebugIssue("error with querystring", NavigationContext.QueryString.ToString());
                    NavigationService.GoBack();
                    return;
                }

                try
                {
                    using (IsolatedStorageFile Store = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        // The stream is not disposed with the store, because the MediaElement
                        // keeps reading it after SetSource returns; OnNavigatingFrom closes it.
                        VideoStream = new IsolatedStorageFileStream(videoPath, System.IO.FileMode.Open, Store);
                        CoreVideo.SetSource(VideoStream);
                    }

                    //Set Volume to 100%
                    CoreVideo.Volume = 1;

                    //Start the timer for updating the playback
                    UpdatePosition = new DispatcherTimer();
                    // 25 ms gives about 40 position updates per second.
                    UpdatePosition.Interval = new TimeSpan(0, 0, 0, 0, 25);
                    UpdatePosition.Tick += new EventHandler(UpdatePosition_Tick);
                    UpdatePosition.Start();
                }
                catch
                {
                    // If the file cannot be opened or played, the page returns to where it came
                    // from when there is a back entry.
                    if (NavigationService.CanGoBack)
                    {
                        NavigationService.GoBack();
                    }
                }
            }
            else
            {
                BackInError = true;
                NavigationService.GoBack();
            }
        }

        private void UpdatePosition_Tick(object sender, EventArgs e)
        {
            try
            {
                // A duration of zero ticks is treated as unknown or live. The slider is left alone
                // and the total label is cleared, but the current position is still shown. Errors
                // are swallowed because ticks can arrive before the media has opened.
                if (CoreVideo.NaturalDuration.TimeSpan.Ticks != 0)
                {
                    //It's live... update the slider value
                    _VideoProg.Value = CoreVideo.Position.Ticks;

                    _CurrentPosition.Text = new RoundedTimeSpan(CoreVideo.Position.Ticks, 0).ToString();
                }
                else
                {
                    _CurrentPosition.Text = new RoundedTimeSpan(CoreVideo.Position.Ticks, 0).ToString();
                    _TotalDuration.Text = "";
                }
            }
            catch { }
        }

        /// <summary>
        /// When there is a known duration, the current position is saved as a bookmark by calling
        /// the tap handler with null arguments. This happens before Stop, because stopping a
        /// MediaElement resets its position to the start. The stream is disposed last, after the
        /// player has stopped reading it.
        /// </summary>
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            try
            {
                base.OnNavigatingFrom(e);

                if (CoreVideo.NaturalDuration.TimeSpan.Ticks != 0)
                {
                    _AddBookmark_Tap(null, null);
                }

                CoreVideo.Stop();

                UpdatePosition.Stop();

                VideoStream.Dispose();
            }
            catch { }
        }

        private void CoreVideo_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            try
            {
                // Shows the failure panel with the name of the file that could not be played.
                _Failure._Action.Text = string.Format("Error streaming {0}", _FileName.Text);
                _Failure.Expand.Begin();
            }
            catch { }
        }

        private void CoreVideo_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                // Keeps the button icon in step with state changes that the play button did not
                // cause, such as playback reaching the end.
                if (CoreVideo.CurrentState == System.Windows.Media.MediaElementState.Playing)
                {
                    //pause
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/pause.png", UriKind.Relative));
                }
                else if (CoreVideo.CurrentState != System.Windows.Media.MediaElementState.Playing)
                {
                    //play
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative));
                }
            }
            catch { }
        }

        void CoreVideo_MediaOpened(object sender, RoutedEventArgs e)
        {
            try
            {
                // The slider range is in ticks, the same unit the timer writes. For example, a 90
                // s video gives a maximum of 900,000,000.
                _VideoProg.Maximum = CoreVideo.NaturalDuration.TimeSpan.Ticks;

                _TotalDuration.Text = new RoundedTimeSpan(CoreVideo.NaturalDuration.TimeSpan.Ticks, 0).ToString();
            }
            catch
            {

            }

            try
            {
                // The seek and bookmark controls are enabled only when the duration is known;
                // otherwise they keep their initial state.
                if (CoreVideo.NaturalDuration.TimeSpan.Ticks != 0)
                {
                    _FWDButton.IsHitTestVisible = true;
                    _FWDButton.Opacity = 1;
                    _REWButton.IsHitTestVisible = true;
                    _REWButton.Opacity = 1;
                    _Bookmark.IsHitTestVisible = true;
                    _Bookmark.Opacity = 1;
                }
            }
            catch { }
        }

        /// <summary>
        /// Runs the string through Helpers.CleanURL and then Helpers.RecombineURL, in that order,
        /// and returns the result.
        /// </summary>
        public static string GetProperURL(string URI)
        {
            string escaped_url = Helpers.CleanURL(URI);
            escaped_url = Helpers.RecombineURL(escaped_url);

            return escaped_url;
        }

        private void CoreVideo_DownloadProgressChanged(object sender, RoutedEventArgs e)
        {
        }

        private void _VideoProg_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The double slider value is converted through text to a decimal, rounded to whole
            // ticks and shown as a time. For example, 12345678.6 becomes 12345679 ticks. This also
            // fires when the timer moves the slider.
            _CurrentPosition.Text = new RoundedTimeSpan(long.Parse(Math.Round(decimal.Parse(_VideoProg.Value.ToString()), 0).ToString()), 0).ToString();
        }

        private void _REWButton_Tap(object sender, GestureEventArgs e)
        {
            // This gesture event handler will handle taps when IsHitTestVisible is true
            e.Handled = true;

            // Rewind goes back 10 s and forward skips 30 s, and both only when the media can seek
            // and has a known duration.
            if (CoreVideo.CanSeek)
            {
                if (CoreVideo.NaturalDuration.TimeSpan.Ticks != 0)
                {
                    CoreVideo.Position = CoreVideo.Position.Subtract(TimeSpan.FromSeconds(10));
                }
            }
        }

        private void _FWDButton_Tap(object sender, GestureEventArgs e)
        {
            e.Handled = true;

            if (CoreVideo.CanSeek)
            {
                if (CoreVideo.NaturalDuration.TimeSpan.Ticks != 0)
                {
                    CoreVideo.Position = CoreVideo.Position.Add(TimeSpan.FromSeconds(30));
                }
            }
        }

        private void _PlayButton_Tap(object sender, GestureEventArgs e)
        {
            // Any tap on the play button also starts showing the overlay, before the play or pause
            // logic runs.
            Expand.Begin();

            try
            {
                // This gesture event handler will handle taps when IsHitTestVisible is true
                e.Handled = true;

                // The icon is switched at once rather than waiting for CurrentStateChanged, which
                // sets it again when the state actually changes.
                if (CoreVideo.CurrentState == System.Windows.Media.MediaElementState.Playing)
                {

                    if (CoreVideo.CanPause)
                    {
                        //pause
                        CoreVideo.Pause();

                        _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative));
                    }
                    else
                    {
                        _Failure._Action.Text = string.Format("Cannot pause this video");
                        _Failure.Expand.Begin();
                    }
                }
                else
                {
                    //play
                    CoreVideo.Play();
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/pause.png", UriKind.Relative));
                }
            }
            catch { }
        }

        /// <summary>
        /// Because IsOpened changes only when a storyboard finishes, a tap during the expand
        /// animation starts Expand again rather than collapsing the overlay.
        /// </summary>
        private void LayoutRoot_Tap(object sender, GestureEventArgs e)
        {
            if (IsOpened == true && IgnoreTap == false)
            {
                Collapse.Begin();

                if (BookmarkOpen == true)
                {
                    CollapseBookmark.Begin();
                    BookmarkOpen = false;
                }
            }
            else
            {
                if (IgnoreTap == true)
                {
                    IgnoreTap = false;
                }
                else
                {
                    Expand.Begin();
                }
            }


        }

        /// <summary>
        /// The timer is paused while the user drags, so its ticks do not overwrite the slider value
        /// under the user's finger.
        /// </summary>
        private void _VideoProg_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            UpdatePosition.Stop();
        }

        private void _VideoProg_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            // On release, playback jumps to the slider value rounded to whole ticks, and then the
            // timer resumes.
            CoreVideo.Position = TimeSpan.FromTicks(long.Parse(Math.Round(_VideoProg.Value, 0).ToString()));
            UpdatePosition.Start();
        }

        private void _Bookmark_Tap(object sender, GestureEventArgs e)
        {
            // Marking the tap handled stops it from bubbling to LayoutRoot_Tap, which would
            // otherwise toggle the overlay.
            e.Handled = true;

            if (BookmarkOpen == false)
            {
                ExpandBookmark.Begin();
                BookmarkOpen = true;
            }
            else
            {
                CollapseBookmark.Begin();
                BookmarkOpen = false;
            }
        }

        private void _AddBookmark_Tap(object sender, GestureEventArgs e)
        {
            // When called from OnNavigatingFrom, e is null and setting Handled throws. The catch
            // lets the bookmark still be added.
            try
            {
                e.Handled = true;
            }
            catch { }

            //Check that we are not in the Back button Error
            if (BackInError == false)
            {
                BookMarkClass bookmark = new BookMarkClass();
                // The number is taken before the insert. With 3 bookmarks, for example, the new
                // one gets 4, and inserting at index 0 puts it at the top of the list.
                bookmark.BookMark = DataStore.Bookmarks.Count + 1;
                bookmark.BookMarkTime = new RoundedTimeSpan(CoreVideo.Position.Ticks, 0).ToString();

                DataStore.Bookmarks.Insert(0, bookmark);

                RecentItemActions.SaveBookmarks(_FileName.Text);
            }
        }

        private void _BookmarkValue_Tap(object sender, GestureEventArgs e)
        {
            e.Handled = true;

            // The tapped text is a stored BookMarkTime string, which is parsed back into a
            // position, so that text must be in a format TimeSpan.Parse accepts.
            CoreVideo.Position = TimeSpan.Parse(((TextBlock)sender).Text);
        }
    }
}
