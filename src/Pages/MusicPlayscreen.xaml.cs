/*
 * Drives a now-playing page on top of the phone's BackgroundAudioPlayer. The constructor loads the
 * track list from Helpers.AlbumStore and rewrites item URLs. It then saves the listing through
 * RecentItemActions and starts playback. While the page is shown, the player's PlayStateChanged
 * event updates the play/pause icon, the buffering indicator, the track text, the album art and an
 * upcoming-tracks list, and a 25 ms DispatcherTimer moves the progress bar and time labels.
 * RandomCollection is the state most methods share: SetupPage, Next3Songs and setDuration read it,
 * and the shuffle toggle replaces it and restarts playback from the re-saved listing.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Controls;
using Microsoft.Phone.BackgroundAudio;
using System.Windows.Threading;
using CleanCode.Data;
using Telerik.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Xml.Serialization;
using System.Linq;
using TeldeLor.Classes;

namespace TeldeLor.Pages
{
    public partial class MusicPlayscreen : PhoneApplicationPage
    {
        BramevelFolders PreviousTrackStore = new BramevelFolders();
        BramevelFolders CurrentlyPlaying = new BramevelFolders();
        /// <summary>
        /// Playlist in play order, filled from Helpers.AlbumStore by SetupPage and replaced with a
        /// reordered copy by the shuffle toggle.
        /// </summary>
        ObservableCollection<BramevelFolders> RandomCollection  = new ObservableCollection<BramevelFolders>();

        /// <summary>
        /// Upcoming items bound to _Next3Songs; Next3Songs clears and refills it rather than
        /// replacing it.
        /// </summary>
        SmarterObservableCollection<BramevelFolders> Next3 = new SmarterObservableCollection<BramevelFolders>();
        private DispatcherTimer UpdatePosition;
        BitmapImage BackgroundHolder = new BitmapImage();

        /// <summary>
        /// Artist whose backdrop was last requested; compared with ArtistHolder so that a new track
        /// by the same artist does not trigger another download.
        /// </summary>
        string CurrentArtist;
        string ArtistHolder;
        
        RadMoveAnimation animation;
        /// <summary>
        /// True from the constructor until the first OnNavigatedTo, so the first navigation does
        /// not run SetupPage a second time.
        /// </summary>
        bool FirstInstance;
        /// <summary>
        /// Index into RandomCollection used by SetupPage and setDuration; nothing in this class
        /// changes it, so page setup always describes the first item.
        /// </summary>
        int CurrentIndex = 0;

        /// <summary>
        /// Set from the "random" query parameter and flipped by the shuffle tap; SortedCollection
        /// shuffles when it is true and sorts by track number when it is false.
        /// </summary>
        bool ShuffleMe;
        public MusicPlayscreen()
        {
            
            InitializeComponent();
            // Dark-theme pages get the plain icon and light-theme pages get the _dark variant;
            // every icon change in this class follows the same rule.
            if (!DataStore.IsLightTheme)
            {
                _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative));
            }
            else
            {
                _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play_dark.png", UriKind.Relative));
            }
            // Ticks every 25 ms to copy the player position into the slider; OnNavigatedTo starts
            // it again and OnNavigatedFrom stops it.
            UpdatePosition = new DispatcherTimer();
            UpdatePosition.Interval = TimeSpan.FromMilliseconds(25);

            UpdatePosition.Tick += new EventHandler(UpdatePosition_Tick);
            UpdatePosition.Start();

            // Passing true makes SetupPage read the list from Helpers.AlbumStore; if that read
            // throws, it navigates back and returns early.
            SetupPage(true);
           

            // Non-stream items have both URL and LargeImage passed through GetProperURL; stream
            // items get placeholder art and the album text "Streaming Audio", which SetupPage
            // later loads as a relative URI.
            foreach (var Item in RandomCollection)
            {
                if (Item.Type != "streamingaudio")
                {
                    Item.URL = Helpers.GetProperURL(Item.URL);
                    Item.LargeImage = Helpers.GetProperURL(Item.LargeImage);
                }
                else
                {
                    // A stream elsewhere than on a known server keeps its own URL.
                    Item.URL = Helpers.CleanURL(Item.URL).Contains("://") ? Item.URL : Helpers.GetProperURL(Item.URL);
                    _AlbumImage.Source = new BitmapImage(new Uri("/Images/PlaceHolders/streaming.png", UriKind.Relative));
                    Item.LargeImage = "/Images/PlaceHolders/streaming.png";
                    Item.Album = "Streaming Audio";
                }
            }
            // Marks construction as done so the first OnNavigatedTo skips its reload branch.
            FirstInstance = true;
            if (RandomCollection != null)
            {
                try
                {
                    // Any running session is closed, with errors ignored, before the listing is
                    // saved and Play is called; the shuffle toggle repeats the same Close, save,
                    // Play order.
                    BackgroundAudioPlayer.Instance.Close();
                }
                catch { }

                RecentItemActions.SaveTrackListing(RandomCollection);
                
                BackgroundAudioPlayer.Instance.Play();
            }
        }

        /// <summary>
        /// Runs on each player state change while the page is attached. The first block sets the
        /// icon and buffering indicator and the second block sets the track text and art. Each
        /// block has its own empty catch, so a failure in one, for example a null Track, does not
        /// stop the other.
        /// </summary>
        void Instance_PlayStateChanged(object sender, EventArgs e)
        {
            try
            {
                
                switch (BackgroundAudioPlayer.Instance.PlayerState)
                {
                    case PlayState.Error:
                        MessageBox.Show(BackgroundAudioPlayer.Instance.Error.Message);
                        break;
                    case PlayState.Playing:

                        if (!DataStore.IsLightTheme)
                        {
                            _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/pause.png", UriKind.Relative));
                        }
                        else
                        {
                            _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/pause_dark.png", UriKind.Relative));
                        }

                        
                        
                        _BufferinProgress.Visibility = Visibility.Collapsed;
                        // Maximum is in ticks so that it matches the Position.Ticks values the
                        // timer writes into the same slider.
                        _TrackDetails.Maximum = BackgroundAudioPlayer.Instance.Track.Duration.Ticks;
                        break;
                    // TrackReady and Shutdown only reset the icon and leave the buffering
                    // indicator as it was.
                    case PlayState.TrackReady:
                        if (!DataStore.IsLightTheme)
                        {
                            _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative));
                        }
                        else
                        {
                            _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play_dark.png", UriKind.Relative));
                        }
                        break;
                    case PlayState.Shutdown:
                        if (!DataStore.IsLightTheme)
                        {
                            _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative));
                        }
                        else
                        {
                            _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play_dark.png", UriKind.Relative));
                        }
                        break;
                    case PlayState.Paused:
                        if (!DataStore.IsLightTheme)
                        {
                            _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative));
                        }
                        else
                        {
                            _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play_dark.png", UriKind.Relative));
                        }
                        _BufferinProgress.Visibility = Visibility.Collapsed;
                        break;
                    case PlayState.Stopped:
                        if (!DataStore.IsLightTheme)
                        {
                            _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative));
                        }
                        else
                        {
                            _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play_dark.png", UriKind.Relative));
                        }
                        _BufferinProgress.Visibility = Visibility.Collapsed;
                        break;
                    // BufferingStarted and Unknown show the indicator; Playing, Paused and Stopped
                    // hide it.
                    case PlayState.BufferingStarted:
                        _BufferinProgress.Visibility = Visibility.Visible;
                        break;
                    case PlayState.Unknown:
                        _BufferinProgress.Visibility = Visibility.Visible;
                        break;
                }
            }
            catch { }

            try
            {
                if (BackgroundAudioPlayer.Instance.Track != null)
                {
                    // The artist backdrop is downloaded only when the setting is on and
                    // the track's artist (ArtistHolder) differs from CurrentArtist.
                    ArtistHolder = BackgroundAudioPlayer.Instance.Track.Artist;
                    // Before the download, ArtistHolder is read from the track; CurrentArtist is
                    // only updated after the download and backdrop calls return, so an exception
                    // there leaves the old value and the next state change tries again.
                    if (settings.DownloadMusicArt && ArtistHolder != CurrentArtist)
                    {
                        downloadartists.TheArtist(BackgroundAudioPlayer.Instance.Track.Artist, this);
                        SetBackgroundImage(true);
                        CurrentArtist = ArtistHolder;
                    }
                    
                    _SongName.Text = BackgroundAudioPlayer.Instance.Track.Title;
                    PageTitle.Text = BackgroundAudioPlayer.Instance.Track.Album;
                    _ArtistDisplay.Text = BackgroundAudioPlayer.Instance.Track.Artist;

                    if (!BackgroundAudioPlayer.Instance.Track.AlbumArt.ToString().Contains("file://"))
                    {
                        _AlbumImage.Source = ImageCaching.CachingImage.CachedImageURI(BackgroundAudioPlayer.Instance.Track.AlbumArt.ToString());
                    }

                    // The player's current track may have changed, and Next3Songs reads its
                    // position from Track.Tag.
                    Next3Songs();
                }
                
            }
            catch {  }
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            
            // Without a query string, ShuffleMe keeps whatever value it had; a missing "random"
            // key or a value that is not a boolean sets it to false.
            if (NavigationContext.QueryString.Count != 0)
            {
                try
                {
                    ShuffleMe = Boolean.Parse(NavigationContext.QueryString["random"].ToString());
                }
                catch
                {
                    ShuffleMe = false;
                }
            }
            if (ShuffleMe)
            {
                // Both shuffle icon paths take the accent brush while shuffling; the shuffle
                // toggle switches them between accent and foreground brushes.
                Path.Fill = Application.Current.Resources["PhoneAccentBrush"] as SolidColorBrush;
                Path_0.Fill = Application.Current.Resources["PhoneAccentBrush"] as SolidColorBrush;
            }

            // Attached on each arrival and removed in OnNavigatedFrom, so each visit holds a
            // single subscription.
            BackgroundAudioPlayer.Instance.PlayStateChanged += new EventHandler(Instance_PlayStateChanged);
            UpdatePosition.Start();

            // The list is reloaded only when it is null and this is not the first navigation after
            // construction.
            if (RandomCollection == null && !FirstInstance)
            {
                SetupPage(true);
            }
            FirstInstance = false;
        }

        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BackgroundAudioPlayer.Instance.SkipPrevious();
            
            // Every playback button gives the same 35 vibration pulse after acting.
            Helpers.VibrateMe(35);
        }

        private void _PlayButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Playing pauses and Paused or Stopped plays; in any other state nothing is sent, but
            // the button still vibrates.
            switch (BackgroundAudioPlayer.Instance.PlayerState)
            {
                case PlayState.Playing:
                    BackgroundAudioPlayer.Instance.Pause();
                    break;
                case PlayState.Paused:
                    BackgroundAudioPlayer.Instance.Play();
                    break;
                case PlayState.Stopped:
                    BackgroundAudioPlayer.Instance.Play();
                    break;
            }
            Helpers.VibrateMe(35);

        }

        private void _ForwardButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            BackgroundAudioPlayer.Instance.SkipNext();
            Helpers.VibrateMe(35);
        }

        
        /// <summary>
        /// Fills the header from the item at CurrentIndex. With true, it first reloads
        /// RandomCollection from Helpers.AlbumStore; the shuffle toggle passes false to keep the
        /// reordered list it just built. It finishes by requesting the artist backdrop and
        /// rebuilding the upcoming list.
        /// </summary>
        void SetupPage(bool IgnoreCollection)
        {
            if (IgnoreCollection)
            {
                try
                {
                    RandomCollection = Helpers.AlbumStore;
                }
                catch
                {
                    this.NavigationService.GoBack();
                    return;
                }
            }

            if (RandomCollection.ElementAt(CurrentIndex).Type != "streamingaudio")
            {
                CurrentArtist = RandomCollection.ElementAt(CurrentIndex).Artist;
                PageTitle.Text = "unknown value";
                // This second assignment is the title that stays.
                PageTitle.Text = RandomCollection.ElementAt(CurrentIndex).Album;
                _ArtistDisplay.Text = RandomCollection.ElementAt(CurrentIndex).Artist;
                SetAlbumImage(RandomCollection.ElementAt(CurrentIndex).LargeImage);
                setDuration(CurrentIndex);
            }
            else
            {
                CurrentArtist = "Streaming Audio";
                
                PageTitle.Text = RandomCollection.ElementAt(CurrentIndex).Name;
                _ArtistDisplay.Text = "Streaming Audio";
                // For streams, LargeImage holds the relative placeholder path set in the
                // constructor, hence UriKind.Relative.
                _AlbumImage.Source = new BitmapImage(new Uri(RandomCollection.ElementAt(CurrentIndex).LargeImage, UriKind.Relative));
                setDuration(CurrentIndex);
            }

            _SongName.Text = RandomCollection.ElementAt(CurrentIndex).Name;
            
            // The backdrop is requested for the displayed artist text, which is "Streaming Audio"
            // for streams, and CurrentArtist was already set to match above.
            if (settings.DownloadMusicArt)
            {
                downloadartists.TheArtist(_ArtistDisplay.Text, this);
                SetBackgroundImage(true);
            }

            Next3Songs();
        }

        /// <summary>
        /// Lists the items after the player's current track, wrapping to the start of the list. The
        /// current position comes from Track.Tag, or 0 if it cannot be parsed. Example with 5 items
        /// and Tag "3": Max is 3, Location 4 adds item 4, Location 5 equals Count so it wraps and
        /// adds item 0, then Location 1 adds item 1. With 2 items and Tag "1", the list is item 0
        /// then item 1, so the current track reappears. A Tag past the end makes ElementAt throw,
        /// and the catch unbinds the list.
        /// </summary>
        public void Next3Songs()
        {
            try
            {
                int j = 0;
                int Location = 0;

                try
                {
                    Location = int.Parse(BackgroundAudioPlayer.Instance.Track.Tag);
                }
                catch { }
                
                int Max =0;
                // More than 3 items gives 3 slots; 2 or 3 items give one slot per item; a single
                // item returns before Next3 is cleared, leaving any earlier contents bound.
                if (RandomCollection.Count() > 3)
                {
                    Max = 3;
                }
                else if (RandomCollection.Count() == 1)
                {
                    //dont have to do anything..
                    return;
                }
                else
                {
                    Max = RandomCollection.Count();
                }
                Next3.Clear();

                for (; j < Max; j++)
                {
                    Location = Location + 1;
                    if (Location != RandomCollection.Count())
                        Next3.Add(RandomCollection.ElementAt(Location));
                    else
                    {
                        Location = 0;
                        Next3.Add(RandomCollection.ElementAt(Location));
                    }
                }
                _Next3Songs.ItemsSource = Next3;
            }
            catch 
            {
                _Next3Songs.ItemsSource = null;
            }
        }
        
        /// <summary>
        /// Any exception, such as having no current track, is ignored, so the labels keep their
        /// last values until a tick succeeds.
        /// </summary>
        private void UpdatePosition_Tick(object sender, EventArgs e)
        {
            try
            {
                _TrackDetails.Value = BackgroundAudioPlayer.Instance.Position.Ticks;
                // RoundedTimeSpan is built from raw ticks with a second argument of 0, for both
                // the duration and the position labels.
                _SongDuration.Text = new RoundedTimeSpan(BackgroundAudioPlayer.Instance.Track.Duration.Ticks, 0).ToString();
                _CurrentPosition.Text = new RoundedTimeSpan(BackgroundAudioPlayer.Instance.Position.Ticks, 0).ToString();
            }
            catch { }
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);
            try
            {
                // Detaching the handler and stopping the timer keeps player events and ticks from
                // updating the page while it is not shown.
                BackgroundAudioPlayer.Instance.PlayStateChanged -= Instance_PlayStateChanged;
                UpdatePosition.Stop();
            }
            catch { }
        }
        private void _AudioElement_DownloadProgressChanged(object sender, RoutedEventArgs e)
        {
            // Mirrors the page's own MediaElement download progress into _DownloadProgress.
            _DownloadProgress.Value = _AudioElement.DownloadProgress;
        }
        private void _AudioElement_CurrentStateChanged(object sender, RoutedEventArgs e)
        {
            // Uses the same theme-based icon choice as the background player handler, but for the
            // page's own MediaElement.
            if (_AudioElement.CurrentState == MediaElementState.Paused)
            {
                if (!DataStore.IsLightTheme)
                {
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative));
                }
                else
                {
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/play_dark.png", UriKind.Relative));
                }
            }
            if (_AudioElement.CurrentState == MediaElementState.Playing)
            {
                if (!DataStore.IsLightTheme)
                {
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/pause.png", UriKind.Relative));
                }
                else
                {
                    _PlayButton.Source = new BitmapImage(new Uri("/Images/Playback/pause_dark.png", UriKind.Relative));
                }
            }
        }

        private void _PlayButton_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {

        }

        private void _AudioElement_MediaFailed(object sender, ExceptionRoutedEventArgs e)
        {
            MessageBox.Show("Format error. Unable to play file");
        }

        /// <summary>
        /// Passes the location through Helpers.CleanURL and then Helpers.RecombineURL and returns
        /// the result.
        /// </summary>
        public string ImageURI(string ImageLocation)
        {
            string CleanURI = Helpers.CleanURL(ImageLocation);
            CleanURI = Helpers.RecombineURL(CleanURI);

            return CleanURI;
        }
        /// <summary>
        /// The artist comes from CurrentIndex but the duration comes from indexLocation. The
        /// Duration string is read with TimeSpan.Parse: "00:03:25" shows 00:03:25 and sets Maximum
        /// to 2,050,000,000 ticks. If the parse fails, the slider gets a Maximum of 100000 and the
        /// label reads "Unknown", or "Streaming" for stream items.
        /// </summary>
        public void setDuration(int indexLocation)
        {
            try
            {
                _ArtistDisplay.Text = RandomCollection.ElementAt(CurrentIndex).Artist;
                TimeSpan SongDuration = TimeSpan.Parse(RandomCollection.ElementAt(indexLocation).Duration);
                _SongDuration.Text = SongDuration.ToString();
                _TrackDetails.Maximum = double.Parse(SongDuration.Ticks.ToString());
            }
            catch
            {
                if (RandomCollection.ElementAt(CurrentIndex).Type != "streamingaudio")
                {
                    _ArtistDisplay.Text = RandomCollection.ElementAt(CurrentIndex).Artist;
                    _SongDuration.Text = "Unknown";
                    _TrackDetails.Maximum = 100000;
                }
                else
                {
                    _ArtistDisplay.Text = "Streaming Audio";
                    _SongDuration.Text = "Streaming";
                    _TrackDetails.Maximum = 100000;
                }
            }

        }
        public void SetAudioElement(string url)
        {
            url = Helpers.GetProperURL(url);
            // The URL returned by GetProperURL must be absolute, or the Uri constructor throws out
            // of this method.
            _AudioElement.Source = new Uri(url, UriKind.Absolute);
        }

        /// <summary>
        /// Tries three sources in turn: the cached image for the normalized URL, then a direct
        /// absolute BitmapImage, then the bundled Music.png placeholder.
        /// </summary>
        public void SetAlbumImage(string url)
        {
            url = Helpers.GetProperURL(url);

            try
            {
                _AlbumImage.Source = ImageCaching.CachingImage.CachedImageURI(url);
            }
            catch
            {
                try
                {
                    _AlbumImage.Source = new BitmapImage(new Uri(url, UriKind.Absolute));
                }
                catch
                {
                    _AlbumImage.Source = new BitmapImage(new Uri("/Images/PlaceHolders/Music.png", UriKind.Relative));
                }
            }
        }
        
        /// <summary>
        /// Reads the bitmap from LayoutRoot's ImageBrush background. When firststart is true, it
        /// makes the grid at least 480 wide, or as wide as the image if the image is wider, and
        /// then starts the panning animation. If there is no ImageBrush or no bitmap, the catch
        /// clears the page background.
        /// </summary>
        public void SetBackgroundImage(bool firststart)
        {

            try
            {
                Grid LayoutRoot = this.FindName("LayoutRoot") as Grid;
                ImageBrush backgroundBrush = LayoutRoot.Background as ImageBrush;
                BitmapImage bitmap = backgroundBrush.ImageSource as BitmapImage;
              
                if (firststart)
                {
                    if (bitmap.PixelWidth > 480)
                    {
                        LayoutRoot.Width = bitmap.PixelWidth;
                    }
                    else
                    {
                        LayoutRoot.Width = 480;
                    }
                    BackgroundAnimation(bitmap.PixelWidth, backgroundBrush, LayoutRoot);
                }
            }
            catch
            {
                LayoutRoot.Background = null;
            }
        }
        /// <summary>
        /// Moves the image from the grid background into _BackImage so it can be animated, then
        /// pans it left forever. The end X is 480 minus the image width: a 1200 px image ends at
        /// -720, which puts its right edge at 480.
        /// </summary>
        public void BackgroundAnimation(int ImageWidth, ImageBrush backgroundBrush, Grid grid)
        {
            _BackImage.Source = backgroundBrush.ImageSource as BitmapImage;
            _BackImage.Visibility = System.Windows.Visibility.Visible;
            grid.Background = null;

            // The animation comes from the page resource "radMoveAnimation"; only its repeat
            // behaviour and end point are set here.
            animation = this.Resources["radMoveAnimation"] as RadMoveAnimation;
            animation.RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever;
            System.Windows.Point endpoint = new System.Windows.Point()
            {
                X = -ImageWidth + 480,
                Y = 0
            };
            animation.EndPoint = endpoint;
            Telerik.Windows.Controls.RadAnimationManager.Play
                (_BackImage, animation);
        }

        /// <summary>
        /// Returns a new collection rather than changing the argument. When not shuffling, it
        /// orders items by TrackNumber, and OrderBy keeps equal numbers in their current order.
        /// When shuffling, it uses the Shuffle extension. A null input returns null.
        /// </summary>
        public ObservableCollection<BramevelFolders> SortedCollection(ObservableCollection<BramevelFolders> UnsortedCollection)
        {
            if (UnsortedCollection != null && ShuffleMe == false)
            {
                var sortedList = UnsortedCollection.OrderBy(n => n.TrackNumber);
                ObservableCollection<BramevelFolders> temp = new ObservableCollection<BramevelFolders>();

                foreach (var Item in sortedList)
                {
                    temp.Add(Item);
                }
                return temp;
            }
            else if (UnsortedCollection != null && ShuffleMe == true)
            {
                var randomList = UnsortedCollection.Shuffle();
                ObservableCollection<BramevelFolders> temp = new ObservableCollection<BramevelFolders>();

                foreach (var Item in randomList)
                {
                    temp.Add(Item);
                }
                return temp;
            }
            else
            {
                return null;
            }
        }

        private void _AlbumImage_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Pressing on the album art asks the player to fast-forward.
            BackgroundAudioPlayer.Instance.FastForward();
        }

        //This is the homebutton in the application bar
        private void _Home_Click(object sender, EventArgs e)
        {
            this.NavigationService.Navigate(new Uri("/PivotPage1.xaml?home=true", UriKind.Relative));
        }

        /// <summary>
        /// Flips ShuffleMe, then rebuilds RandomCollection and redraws the page without reloading
        /// from the store. Turning shuffle off sorts by TrackNumber instead of restoring the
        /// earlier order. After that it repeats the constructor's Close, save, Play sequence so
        /// playback follows the new order.
        /// </summary>
        private void _ShuffleRectangle_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (ShuffleMe == true)
            {
                ShuffleMe = false;
                RandomCollection = SortedCollection(RandomCollection);
                SetupPage(false);

                Path.Fill = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;
                Path_0.Fill = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;

            }
            else if (ShuffleMe == false)
            {
                ShuffleMe = true;
                RandomCollection = SortedCollection(RandomCollection);
                SetupPage(false);

                Path.Fill = Application.Current.Resources["PhoneAccentBrush"] as SolidColorBrush;
                Path_0.Fill = Application.Current.Resources["PhoneAccentBrush"] as SolidColorBrush;
            }

            try
            {
                BackgroundAudioPlayer.Instance.Close();
            }
            catch { }

            RecentItemActions.SaveTrackListing(RandomCollection);
            BackgroundAudioPlayer.Instance.Play();
        }

    }
}
