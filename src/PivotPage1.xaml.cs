/*
 * Runs the home pivot page, which shows a now-playing panel, a list of recent items and a menu of
 * folders downloaded from the selected server. The panel can be filled from two players, the
 * background audio player and the XNA media queue; the constructor subscribes to both and sets the
 * panel's first state, and a quarter-second timer keeps the position text current while the page
 * is shown. OnNavigatedTo attaches the handlers again, forwards query-string requests to the
 * browse or video pages, refreshes playback, and then either asks for a server, starts LoadMenu,
 * or shows the connected state. LoadMenu downloads a DIDL-Lite listing; its completion handler
 * fills the shared App.MenuItems and sets Helpers.ConnectionMade, or on failure shows a retry
 * state whose tap runs OnNavigatedTo again. The transport taps act on both players in turn, and
 * orientation changes move the canvas elements between two fixed layouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Xml.Linq;
using SharpGIS;
using TeldeLor.Classes;
using System.IO.IsolatedStorage;
using System.Windows.Media.Imaging;
using Microsoft.Phone.Shell;

using System.Collections.ObjectModel;

using CleanCode.Data;

using TeldeLor.ColorDetection;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;

using Microsoft.Phone.BackgroundAudio;


using System.Windows.Threading;


namespace TeldeLor
{
    public partial class PivotPage1 : PhoneApplicationPage
    {

        public bool backNavigation = false;
        public bool MenuLoaded = false;
        /// <summary>
        /// Album name whose art CreatePlaybackScreenBackground last loaded; art is reloaded only
        /// when the track's album text differs from this value.
        /// </summary>
        public string AlbumNameHolder;

        /// <summary>
        /// Refreshes _PositionText from whichever player reports a position; its Tick handler is
        /// attached for each visit instead of once.
        /// </summary>
        private DispatcherTimer UpdateTimer;

        #region SRC STUFF
        private ObservableCollection<BramevelFolders> Folders;
        #endregion

        #region network stuff
        /// <summary>
        /// Client for the current menu download; LoadMenu replaces it whenever the shared menu is
        /// empty, and its completion handler fills App.MenuItems.
        /// </summary>
        private GZipWebClient downloadClient;
        #endregion

        /// <summary>
        /// Runs once per page instance, before any navigation event: it sets up the shared lists,
        /// registers this page with Helpers, subscribes to both players and decides the first state
        /// of the now-playing panel.
        /// </summary>
        public PivotPage1()
        {
            InitializeComponent();

            // Folders is null on entry to the constructor, so this branch always runs; the
            // collection is created before any handler can touch it.
            if (Folders == null)
            {
                Folders = new ObservableCollection<BramevelFolders>();
            }

            InitializeComponent();

            Loaded += PivotPage1_Loaded;

            // Recent must exist before the ItemsSource binding below and the Count check in
            // OnNavigatedTo, both of which read it.
            if (DataStore.Recent == null)
            {
                DataStore.Recent = new ObservableCollection<RecentItem>();
            }

            // Both Helpers fields point at this instance, so helper code that works on the home
            // page reaches it; a newer instance of the page overwrites them.
            Classes.Helpers.myParent = this;
            Helpers.MainPage = this;

            // Registers TextBlock with the toolkit TiltEffect, so text elements get the press
            // tilt.
            TiltEffect.TiltableItems.Add(typeof(TextBlock));

            //Landscape rotation


            OrientationChanged += PivotPage1_OrientationChanged;

            //////////////////////////////////////////////////////////////////////////// - playback stuff

            MediaPlayer.ActiveSongChanged += MediaPlayer_ActiveSongChanged;
            // These first subscriptions are removed and added again by OnNavigatedTo, so each
            // event still has one handler after the first visit.
            MediaPlayer.MediaStateChanged += MediaPlayer_MediaStateChanged;            

            // The background player is a single shared instance; its PlayStateChanged drives the
            // background variant of the panel.
            BackgroundAudioPlayer player = BackgroundAudioPlayer.Instance;
            player.PlayStateChanged += Player_PlayStateChanged;

            // An ActiveSongIndex of -1 in this queue means no song is active, and this page uses
            // that test everywhere to decide whether the XNA side is in use.
            MediaQueue QueueCheck = MediaPlayer.Queue;

            
            // The timer is started here, but its Tick handler is only attached in OnNavigatedTo
            // and detached in OnNavigatingFrom, so the position text only updates while this page
            // is shown. OnNavigatingFrom also stops the timer and drops the player events, and
            // OnNavigatedTo starts and adds them again, so a home page that was left and replaced
            // is not kept alive by them.
            UpdateTimer = new DispatcherTimer();
            UpdateTimer.Interval = TimeSpan.FromSeconds(0.25);
            UpdateTimer.Start();

            ////////////////////////////////////////////////////////////////////////////

            // do a first clear
            ClearPlayback();
            // Background first, then XNA: each source that reports a track fills the panel, so
            // when both have one the XNA details are written last. A throw from the background
            // player sets BackgroundFailed, and an idle queue sets ZuneFailed.
            try
            {
                if (BackgroundAudioPlayer.Instance.Track != null && BackgroundAudioPlayer.Instance.Error == null)
                {
                    CreatePlaybackScreenBackground();
                }
            }
            catch
            {
                BackgroundFailed = true;
            }

            if (QueueCheck.ActiveSongIndex != -1)
            {
                CreatePlaybackScreenXNA(QueueCheck);
            }
            else
            {
                ZuneFailed = true;
            }

            // This branch needs BackgroundFailed, which only the catch above sets. A background
            // player with no track and no throw leaves it false, so with an idle queue the branch
            // is skipped and the panel stays as the first ClearPlayback left it.
            if (BackgroundFailed && ZuneFailed)
            {
                BackgroundFailed = false;
                ZuneFailed = false;
                ClearPlayback();
            }

            // If App.MenuItems is still null at this point, OnNavigatedTo creates it later, and
            // the download handler rebinds _MenuList when the menu arrives.
            _RecentLists.ItemsSource = DataStore.Recent;
            _MenuList.ItemsSource = ((App)Application.Current).MenuItems;
        }


        /// <summary>
        /// Runs on each Loaded event of the page; trial builds fire the rate reminder each time.
        /// </summary>
        private void PivotPage1_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataStore.IsTrialVersion)
            {
                ((App)Application.Current).rateReminder.Notify();
            }

                // ShowNewVersion is cleared before the dialog opens, so the prompt shows once even
                // though Loaded can fire again.
                if (((App)Application.Current).ShowNewVersion)
                {
                    ((App)Application.Current).ShowNewVersion = false;
                    // OK opens the what's-new video page; either answer still reaches
                    // Helpers.DoneNewVersion.
                    MessageBoxResult result = MessageBox.Show("Would you like to see what's new in this version?\n\nYou can always view the information later from the settings --> info page.", "What's New", MessageBoxButton.OKCancel);
                    if (result == MessageBoxResult.OK)
                    {
                        NavigationService.Navigate(new Uri("/Pages/VideoPages/WhatsNewVideo.xaml", UriKind.Relative));
                    }
                    Helpers.DoneNewVersion();
                }

       }


        #region Playback
        #region timer_updater

        /// <summary>
        /// Writes the background player's position first and then the XNA player's, so when both
        /// report one, the XNA value is what stays on screen. Each block has its own try, so a
        /// throw on one side does not skip the other.
        /// </summary>
        private void UpdateTimer_Tick(object sender, EventArgs e)
        {

            try
            {
                if (BackgroundAudioPlayer.Instance.Track != null && BackgroundAudioPlayer.Instance.Error == null)
                {
                    TimeSpan position = BackgroundAudioPlayer.Instance.Position;
                    var timespanValue = new RoundedTimeSpan(position.Ticks, 0).ToString();
                    // With an hour or more the full text is shown. Below an hour, leading
                    // characters are cut: four when the minutes are a single digit and three
                    // otherwise. If the text has the hh:mm:ss form, 00:03:25 becomes 3:25 and
                    // 00:12:34 becomes 12:34.
                    if (position.Hours != 0)
                    {
                        _PositionText.Text = timespanValue;
                    }
                    else
                    {
                        if (position.Minutes < 10)
                        {
                            _PositionText.Text = timespanValue.Substring(4, timespanValue.Length - 4);
                        }
                        else
                        {
                            _PositionText.Text = timespanValue.Substring(3, timespanValue.Length - 3);
                        }
                    }
                }
            }
            catch
            {
            }

            // A throw on the XNA side, including one from reading the queue, resets the text to
            // 00:00, while a throw on the background side above is ignored.
            try
            {
                MediaQueue QueueCheck = MediaPlayer.Queue;
                if (QueueCheck.ActiveSongIndex != -1)
                {
                    TimeSpan position = MediaPlayer.PlayPosition;
                    var timespanValue = new RoundedTimeSpan(position.Ticks, 0).ToString();
                    if (position.Hours != 0)
                    {
                        _PositionText.Text = timespanValue;
                    }
                    else
                    {
                        if (position.Minutes < 10)
                        {
                            _PositionText.Text = timespanValue.Substring(4, timespanValue.Length - 4);
                        }
                        else
                        {
                            _PositionText.Text = timespanValue.Substring(3, timespanValue.Length - 3);
                        }
                    }
                }
            }
            catch
            {
                _PositionText.Text = "00:00";
            }




        }

        #endregion timer_updater

        /// <summary>
        /// Rebuilds the background variant of the panel on each state change while a track is
        /// loaded without error. OnNavigatedTo also calls it directly with null arguments, which it
        /// does not read.
        /// </summary>
        void Player_PlayStateChanged(object sender, EventArgs e)
        {
            try
            {
                if (BackgroundAudioPlayer.Instance.Track != null && BackgroundAudioPlayer.Instance.Error == null)
                {
                    CreatePlaybackScreenBackground();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only Playing and Paused rebuild the panel; a Stopped state leaves the last song's
        /// details on screen.
        /// </summary>
        void MediaPlayer_MediaStateChanged(object sender, System.EventArgs e)
        {
            try
            {
                if (MediaPlayer.State == MediaState.Playing || MediaPlayer.State == MediaState.Paused)
                {
                    CreatePlaybackScreenXNA(MediaPlayer.Queue);
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// The rebuild is queued on the page's dispatcher, so it runs on the thread that owns the
        /// controls and reads the queue when it runs, not when the event fired.
        /// </summary>
        void MediaPlayer_ActiveSongChanged(object sender, System.EventArgs e)
        {
            this.Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    CreatePlaybackScreenXNA(MediaPlayer.Queue);
                }
                catch
                {
                }
            });
        }

        #endregion Playback

        #region Landscape

        /// <summary>
        /// Switches between two fixed layouts. Landscape uses a search width of 800, collapses the
        /// 75-wide side columns, lifts the art images to top 12, moves the text to left 312, shows
        /// _HorizontalPanel and hides the system tray. Portrait restores width 480, the 75-wide
        /// columns and the stacked positions, and shows the tray again.
        /// </summary>
        private void PivotPage1_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            if (e.Orientation == PageOrientation.LandscapeRight || e.Orientation == PageOrientation.LandscapeLeft)
            {
                SearchWindow.Width = 800;
                _SearchRectangle.Width = 800;
                SearchField.Width = 795;
                _MainGrid.ColumnDefinitions[1].Width = new GridLength(0);
                _ARecentGrid.ColumnDefinitions[0].Width = new GridLength(0);
                _AlbumIamge.SetValue(Canvas.TopProperty, double.Parse("12"));
                _PlaceHolderAlbum.SetValue(Canvas.TopProperty, double.Parse("12"));
                _StreamIamge.SetValue(Canvas.TopProperty, double.Parse("12"));
                _PlaybackStuff.SetValue(Canvas.LeftProperty, double.Parse("312"));
                _AlbumStuff.SetValue(Canvas.LeftProperty, double.Parse("312"));
                _SongName.SetValue(Canvas.LeftProperty, double.Parse("312"));
                _SongName.SetValue(Canvas.TopProperty, double.Parse("187"));
                _PositionText.SetValue(Canvas.TopProperty, double.Parse("244"));
                _NoPlay.SetValue(Canvas.TopProperty, double.Parse("0"));
                _HorizontalPanel.Visibility = System.Windows.Visibility.Visible;
                
                // In landscape only the standard template is swapped for its landscape form; with
                // hub tiles chosen, the current template is kept.
                if (!settings.RecentTileType)
                {
                    _RecentLists.ItemTemplate = (DataTemplate)Resources["_LandscapeStandardRecent"];
                }

                SystemTray.IsVisible = false;
            }
            else
            {
                SearchWindow.Width = 480;
                _SearchRectangle.Width = 480;
                SearchField.Width = 475;
                _HorizontalPanel.Visibility = System.Windows.Visibility.Collapsed;
                _MainGrid.ColumnDefinitions[1].Width = new GridLength(75);
                _ARecentGrid.ColumnDefinitions[0].Width = new GridLength(75);
                _AlbumIamge.SetValue(Canvas.TopProperty, double.Parse("202"));
                _PlaceHolderAlbum.SetValue(Canvas.TopProperty, double.Parse("202"));
                _StreamIamge.SetValue(Canvas.TopProperty, double.Parse("202"));
                _PlaybackStuff.SetValue(Canvas.LeftProperty, double.Parse("0"));
                _AlbumStuff.SetValue(Canvas.LeftProperty, double.Parse("0"));
                _SongName.SetValue(Canvas.LeftProperty, double.Parse("0"));
                _SongName.SetValue(Canvas.TopProperty, double.Parse("512"));
                _PositionText.SetValue(Canvas.TopProperty, double.Parse("424"));
                _NoPlay.SetValue(Canvas.TopProperty, double.Parse("100"));


                // Portrait picks the hub tile template or the standard template from the same
                // setting, which undoes a landscape swap.
                if (settings.RecentTileType)
                {
                    _RecentLists.ItemTemplate = (DataTemplate)Resources["_HubtileRecent"];
                }
                else
                {
                    _RecentLists.ItemTemplate = (DataTemplate)Resources["_StandardRecent"];
                }                

                SystemTray.IsVisible = true;
            }
        }


        #endregion Landscape

        #region Navigations

        /// <summary>
        /// The tick handler, the timer and the player events are removed on leaving the page and
        /// added again on OnNavigatedTo, so the two must stay paired or ticks will pile up.
        /// </summary>
        protected override void OnNavigatingFrom(System.Windows.Navigation.NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);

            UpdateTimer.Tick -= UpdateTimer_Tick;
            UpdateTimer.Stop();
            MediaPlayer.ActiveSongChanged -= MediaPlayer_ActiveSongChanged;
            MediaPlayer.MediaStateChanged -= MediaPlayer_MediaStateChanged;
            BackgroundAudioPlayer.Instance.PlayStateChanged -= Player_PlayStateChanged;
        }

        /// <summary>
        /// Runs on every arrival and again from _connect_Tap. It attaches the handlers, applies the
        /// trial and orientation settings, forwards query-string requests, refreshes playback, then
        /// either asks for a server, starts the menu download or shows the connected state, and
        /// finally picks the recent-list template.
        /// </summary>
        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Paired with the removal in OnNavigatingFrom. Each is removed first, because the
            // retry tap runs this again without leaving the page, so each visit attaches exactly
            // one of each handler.
            UpdateTimer.Tick -= UpdateTimer_Tick;
            UpdateTimer.Tick += UpdateTimer_Tick;
            UpdateTimer.Start();
            MediaPlayer.ActiveSongChanged -= MediaPlayer_ActiveSongChanged;
            MediaPlayer.ActiveSongChanged += MediaPlayer_ActiveSongChanged;
            MediaPlayer.MediaStateChanged -= MediaPlayer_MediaStateChanged;
            MediaPlayer.MediaStateChanged += MediaPlayer_MediaStateChanged;
            BackgroundAudioPlayer.Instance.PlayStateChanged -= Player_PlayStateChanged;
            BackgroundAudioPlayer.Instance.PlayStateChanged += Player_PlayStateChanged;
            
            // Trial builds show all three cart images; nothing in this page hides them again.
            if (DataStore.IsTrialVersion)
            {
                _CartImage.Visibility = Visibility.Visible;
                _CartImage2.Visibility = Visibility.Visible;
                _CartImage3.Visibility = Visibility.Visible;
            }

            // The AllowLandscape setting is read on each visit, so a change made in settings
            // applies on return.
            if (settings.AllowLandscape)
            {
                this.SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
            }
            else
            {
                this.SupportedOrientations = SupportedPageOrientation.Portrait;
            }

            #region QueryString handling

            // The menu collection is created here if missing, so the Clear in the server check and
            // the Count read in LoadMenu have a collection to work on.
            if (((App)Application.Current).MenuItems == null)
            {
                ((App)Application.Current).MenuItems = new ObservableCollection<BramevelFolders>();
            }

            // The QueryString indexer throws for a missing key, so each lookup sits in its own
            // empty catch. A request without home just skips RemoveBackEntries, and one without
            // the album keys does not forward.
            if (NavigationContext.QueryString.Count > 0)
            {
                try
                {
                    if (NavigationContext.QueryString["home"] != null)
                    {
                        RemoveBackEntries();
                    }
                }
                catch
                {
                
                }
                try
                {
                    // Both pageURI and albumname must be present. mediaType is read with
                    // TryGetValue, so it stays null when absent, and a null value takes the video
                    // branch.
                    if (NavigationContext.QueryString["pageURI"] != null && NavigationContext.QueryString["albumname"] != null)
                    {
                        string URI = NavigationContext.QueryString["pageURI"];
                        string Title = NavigationContext.QueryString["albumname"];
                        string type;
                        NavigationContext.QueryString.TryGetValue("mediaType", out type);
                        NavigationContext.QueryString.Clear();

                        // A mediaType of "1" opens a browse folder; any other value, including a
                        // missing one, opens the video player. The browse path URL-encodes the
                        // title, the video path escapes both values.
                        if (type == "1")
                        {
                             NavigationService.Navigate(new Uri(string.Format("/Pages/BrowsePage.xaml?id={0}&name={1}&method=browse", URI, HttpUtility.UrlEncode(Title)), UriKind.Relative));
                        }
                        else
                        {
                            NavigationService.Navigate(new Uri(string.Format("/Pages/VideoPlayer.xaml?uri={0}&name={1}", Uri.EscapeDataString(URI), Uri.EscapeDataString(Title)), UriKind.Relative));
                        }
                        
                    }
                }
                catch
                {
                
                }
            }

            // PLAYBACK Handling
            MediaQueue QueueCheck = MediaPlayer.Queue;
            // Playback refresh reuses the event handlers: a loaded background track goes through
            // Player_PlayStateChanged and an active XNA song through
            // MediaPlayer_MediaStateChanged. A throw from the background player clears the panel
            // and sets BackgroundFailed.
            try
            {
                if (BackgroundAudioPlayer.Instance.Track != null && BackgroundAudioPlayer.Instance.Error == null)
                {
                    Player_PlayStateChanged(null, null);
                }
            }
            catch
            {
                ClearPlayback();
                BackgroundFailed = true;
            }

            if (QueueCheck.ActiveSongIndex != -1)
            {
                MediaPlayer_MediaStateChanged(null, null);
            }
            else if (QueueCheck.ActiveSongIndex != -1 && BackgroundFailed)
            {
                ClearPlayback();
            }
            #endregion

            #region Server Check
            // With no saved servers the user is offered the settings page in add mode, and the
            // return skips everything after it, including the recent-list setup. Cancel falls
            // through with no menu download.
            if (DataStore.ConnectionDetails == null || DataStore.ConnectionDetails.Count == 0)
            {
                var result = MessageBox.Show("No server details found.\nAdd a server?", "No servers", MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK)
                {
                    NavigationService.Navigate(new Uri("/Pages/Settings.xaml?Addnew=1", UriKind.Relative));
                    return;
                }
            }
            else if(!Helpers.ConnectionMade)
            {
                ((App)Application.Current).MenuItems.Clear();
                
                // Not yet connected: the menu is emptied and the connecting banner shows with its
                // spinner, while the alert image and the retry hint stay hidden until a download
                // fails. The server name is lowercased, so a server named Home shows "connecting
                // to home".
                _Connecting.Text = string.Format("connecting to {0}", DataStore.SelectedServer.Name.ToLower());
                
                _connect.Visibility = Visibility.Visible;
                _AlertImage.Visibility = System.Windows.Visibility.Collapsed;
                tapme.Visibility = System.Windows.Visibility.Collapsed;
                _AlertConnect.IsRunning = true;

                // MenuItems was just cleared, so LoadMenu always starts a download from this
                // branch.
                LoadMenu();
            }
            else
            {
                // Already connected in this session: the downloaded menu is kept and the recent
                // list is made tappable and fully opaque again, undoing the dimming set by a
                // failed download.
                _connect.Visibility = Visibility.Collapsed;
                _RecentLists.IsHitTestVisible = true;
                _RecentLists.Opacity = 1;
            }
            #endregion          

            // The empty-list text is set only here, on arrival, so deletions made while the page
            // is shown do not toggle it.
            if (DataStore.Recent.Count != 0)
            {
                _RecentItemNone.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                _RecentItemNone.Visibility = System.Windows.Visibility.Visible;
            }

            // Hub tiles are used in any orientation; the standard template has separate portrait
            // and landscape forms.
            if (settings.RecentTileType)
            {
                _RecentLists.ItemTemplate = (DataTemplate)Resources["_HubtileRecent"];
            }
            else
            {
                if (this.Orientation == PageOrientation.LandscapeLeft || this.Orientation == PageOrientation.LandscapeRight) 
                {
                    _RecentLists.ItemTemplate = (DataTemplate)Resources["_LandscapeStandardRecent"];
                }
                else
                {
                    _RecentLists.ItemTemplate = (DataTemplate)Resources["_StandardRecent"];
                }
            }
        }

        /// <summary>
        /// Counts the back stack once, then queues that many RemoveBackEntry calls on the
        /// dispatcher. They run after this call returns, so a stack of three entries gets three
        /// removals and this page ends with an empty back stack.
        /// </summary>
        private void RemoveBackEntries()
        {
            int noOfEntries = 0;
            noOfEntries = NavigationService.BackStack.Count();

            for (int i = 0; i < noOfEntries; i++)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    NavigationService.RemoveBackEntry();
                });
            }
        }

        /// <summary>
        /// Starts a download only when the shared menu is empty, so a menu filled on an earlier
        /// visit is reused. The recent-list template is then chosen the same way as in
        /// OnNavigatedTo.
        /// </summary>
        private void LoadMenu()
        {
            if (((App)Application.Current).MenuItems.Count == 0)
            {
                downloadClient = new GZipWebClient();
                downloadClient.Credentials = new NetworkCredential(DataStore.SelectedServer.LOGINNAME, DataStore.SelectedServer.PASSWORD);
                downloadClient.DownloadStringCompleted += downloadClient_DownloadStringCompleted;

                // {0}:{1} joins the server URI and port with no scheme added, so the stored URI
                // must carry its own. A URI U with port 9000 gives
                // U:9000/medialib/browse?format=didlite. The request uses the server's login name
                // and password as credentials.
                downloadClient.DownloadStringAsync(new Uri(string.Format(@"{0}:{1}/medialib/browse?format=didlite", DataStore.SelectedServer.URI, DataStore.SelectedServer.PORT)));
                downloadClient.DownloadProgressChanged += downloadClient_DownloadProgressChanged;


            }

            if (settings.RecentTileType)
            {
                _RecentLists.ItemTemplate = (DataTemplate)Resources["_HubtileRecent"];
            }
            else
            {
                if (this.Orientation == PageOrientation.LandscapeLeft || this.Orientation == PageOrientation.LandscapeRight)
                {
                    _RecentLists.ItemTemplate = (DataTemplate)Resources["_LandscapeStandardRecent"];
                }
                else
                {
                    _RecentLists.ItemTemplate = (DataTemplate)Resources["_StandardRecent"];
                }
            }

            
        }


        void downloadClient_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
        }


        /// <summary>
        /// On success the shared menu is rebuilt from the response. A parse error or a container
        /// missing its title, id or icon throws inside the inner try and is rethrown as
        /// WebException, so network errors and bad XML both end in the same failure branch below.
        /// </summary>
        void downloadClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            try
            {
                if (e.Error == null)
                {
                    ((App)Application.Current).MenuItems.Clear();

#region old
                    try
                    {
                        var document = XDocument.Parse(e.Result);
                        XNamespace dc = "http://purl.org/dc/elements/1.1/";
                        XNamespace didl = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
                        XNamespace upnp = "urn:schemas-upnp-org:metadata-1-0/upnp/";

                        var Titles = document.Descendants(dc + "title");
                        var Menus = document.Descendants(didl + "container");

                        foreach (var Menu in Menus)
                        {
                            BramevelFolders folder = new BramevelFolders();
                            folder.Name = Menu.Element(dc + "title").Value;
                            folder.ID = Menu.Attribute("id").Value;
                            // ICON joins the icon text and the folder name with a bar, so an icon
                            // x.png on a folder titled Music gives x.png|Music.
                            folder.ICON = Menu.Element(upnp + "icon").Value + "|" + folder.Name;

                            ((App)Application.Current).MenuItems.Add(folder);
                        }

                        _connect.Visibility = Visibility.Collapsed;

                        // Rebinding covers the case where App.MenuItems was created after the
                        // constructor bound _MenuList.
                        _MenuList.ItemsSource = ((App)Application.Current).MenuItems;
                        _RecentLists.IsHitTestVisible = true;
                        _RecentLists.Opacity = 1;

                        // This flag makes later visits take the connected branch in OnNavigatedTo
                        // and skip the download.
                        Helpers.ConnectionMade = true;
                    }
                    catch
                    {
                        throw new WebException();
                    }

#endregion

                }
                else
                {
                    throw new WebException();
                }
            }
            catch (WebException)
            {
                // The failure state stops the spinner, shows the alert and the tap hint that
                // enables the retry in _connect_Tap, and dims the recent list to 0.7 and blocks
                // taps on it. Folders added before a throw stay in the menu until the retry clears
                // it.
                Helpers.ConnectionMade = false;
                _AlertConnect.IsRunning = false;
                _AlertImage.Visibility = System.Windows.Visibility.Visible;
                tapme.Visibility = System.Windows.Visibility.Visible;
                _Connecting.Text = string.Format("unable to connect to {0}", DataStore.SelectedServer.Name.ToLower());
                _RecentLists.IsHitTestVisible = false;
                _RecentLists.Opacity = 0.7;
            }
        }

        #region Opts
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/Settings.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Each menu grid's DataContext is its BramevelFolders; an item with an empty or null ID
        /// does not navigate. The name is URL-encoded into the query.
        /// </summary>
        private void Grid_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var grid = (Grid)(sender);
            BramevelFolders item = grid.DataContext as BramevelFolders;

            if (item.ID != string.Empty && item.ID != null)
            {
                NavigationService.Navigate(new Uri(string.Format("/Pages/BrowsePage.xaml?id={0}&name={1}&method=browse", item.ID, HttpUtility.UrlEncode(item.Name)), UriKind.Relative));
            }
        }

        private void _SettingsImage_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/Settings.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Opening search runs the Darken animation and blocks taps on the pivot.
        /// SearchField_LostFocus closes the popup and undoes both, so leaving the field in any way
        /// ends the search.
        /// </summary>
        private void _SearchButton_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            SearchWindow.IsOpen = true;
            SearchField.Focus();

            Darken.Begin();
            _Pivot.IsHitTestVisible = false;
        }

        private void SearchField_LostFocus(object sender, RoutedEventArgs e)
        {
            SearchWindow.IsOpen = false;

            Lighten.Begin();
            _Pivot.IsHitTestVisible = true;
        }

        private void SearchField_Loaded(object sender, RoutedEventArgs e)
        {
            SearchField.Focus();
        }

        /// <summary>
        /// Enter with non-empty text opens a search browse page with id=1. Uri.EscapeDataString
        /// escapes the text, so "a b" is sent as a%20b, and the field is emptied after the
        /// navigation call.
        /// </summary>
        private void SearchField_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter && SearchField.Text != string.Empty)
            {
                NavigationService.Navigate(new Uri(string.Format("/Pages/BrowsePage.xaml?method=search&name=Search&search={0}&id=1", Uri.EscapeDataString(SearchField.Text)), UriKind.Relative));
                SearchField.Text = string.Empty;
            }

        }

        #endregion

        #region recent tap
        /// <summary>
        /// Hub tiles and standard rows both hand their RecentItem to Helpers.OnRecentTap, so the
        /// two templates behave the same on tap.
        /// </summary>
        private void HubTile_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var hub = sender as Microsoft.Phone.Controls.HubTile;
            Helpers.OnRecentTap(hub.DataContext as RecentItem);
        }

        /// <summary>
        /// The menu item's parent ContextMenu carries the recent item as its DataContext; any other
        /// context removes nothing.
        /// </summary>
        private void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem item = sender as MenuItem;
            ContextMenu contextMenu = item.Parent as ContextMenu;
            RecentItem myrecentitem = contextMenu.DataContext as RecentItem;

            if (myrecentitem != null)
            {
                Helpers.RemoveItem(myrecentitem);
            }
        }

        private void _RecentTap_Hold(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {

        }

        private void _RecentTap_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            var grid = sender as Grid;
            Helpers.OnRecentTap(grid.DataContext as RecentItem);
        }

        private void _RecentTap_Hold_1(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {

        }
        #endregion

        /// <summary>
        /// Acts on both players in turn. A paused background track is started before SkipPrevious
        /// and the panel is rebuilt; an active XNA song moves back, and the panel then updates
        /// through ActiveSongChanged. Separate tries keep one side's throw from stopping the other.
        /// </summary>
        private void _Skipback_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            try
            {
                if (BackgroundAudioPlayer.Instance.Track != null && BackgroundAudioPlayer.Instance.Error == null)
                {
                    if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Paused)
                    {
                        BackgroundAudioPlayer.Instance.Play();
                    }

                    BackgroundAudioPlayer.Instance.SkipPrevious();

                    Helpers.VibrateMe(35);
                    CreatePlaybackScreenBackground();
                }
            }
            catch
            {
            }

            try
            {
                MediaQueue QueueCheck = MediaPlayer.Queue;
                if (QueueCheck.ActiveSongIndex != -1)
                {
                    MediaPlayer.MovePrevious();
                    Helpers.VibrateMe(35);
                }
            }
            catch
            {
            }

        }

        /// <summary>
        /// Toggles each player in turn: Playing pauses, and Paused or Stopped plays or resumes.
        /// Only the background side rebuilds the panel here; the XNA side is rebuilt by
        /// MediaStateChanged.
        /// </summary>
        private void _Play_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            try
            {
                if (BackgroundAudioPlayer.Instance.Track != null && BackgroundAudioPlayer.Instance.Error == null)
                {
                    if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing)
                    {
                        BackgroundAudioPlayer.Instance.Pause();

                    }
                    else if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Stopped || BackgroundAudioPlayer.Instance.PlayerState == PlayState.Paused)
                    {
                        BackgroundAudioPlayer.Instance.Play();
                    }

                    Helpers.VibrateMe(35);
                    CreatePlaybackScreenBackground();
                }
            }
            catch
            {
            }

            try
            {
                MediaQueue QueueCheck = MediaPlayer.Queue;

                if (QueueCheck.ActiveSongIndex != -1)
                {
                    if (MediaPlayer.State == MediaState.Playing)
                    {
                        MediaPlayer.Pause();
                    }
                    else if (MediaPlayer.State == MediaState.Paused || MediaPlayer.State == MediaState.Stopped)
                    {
                        MediaPlayer.Resume();
                    }

                    Helpers.VibrateMe(35);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Mirrors _Skipback_Tap with SkipNext and MoveNext; a paused background track is started
        /// first.
        /// </summary>
        private void _SkipForward_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            try
            {
                if (BackgroundAudioPlayer.Instance.Track != null && BackgroundAudioPlayer.Instance.Error == null)
                {
                    if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Paused)
                    {
                        BackgroundAudioPlayer.Instance.Play();
                    }

                    BackgroundAudioPlayer.Instance.SkipNext();

                    Helpers.VibrateMe(35);
                    CreatePlaybackScreenBackground();
                }
            }
            catch
            {
            }

            try
            {
                MediaQueue QueueCheck = MediaPlayer.Queue;
                if (QueueCheck.ActiveSongIndex != -1)
                {
                    MediaPlayer.MoveNext();
                    Helpers.VibrateMe(35);
                }
            }
            catch
            {
            }
        }

        #region Playback
        /// <summary>
        /// Set when a source could not produce a panel; both Create methods reset BackgroundFailed
        /// whenever they fill the panel.
        /// </summary>
        private bool BackgroundFailed = false;
        private bool ZuneFailed = false;

        /// <summary>
        /// Fills the panel from the background player's current track: it shows the stream icon,
        /// copies artist, album and title, updates the artist background through downloadartists,
        /// shows the state text and chooses the play image. Any throw, for example from a null
        /// Track, is swallowed and can leave the panel partly updated.
        /// </summary>
        private void CreatePlaybackScreenBackground()
        {
            try
            {
                _NowPlay.Visibility = System.Windows.Visibility.Visible;
                _NoPlay.Visibility = System.Windows.Visibility.Collapsed;
                _StreamIamge.Visibility = System.Windows.Visibility.Visible;

                BackgroundFailed = false;

                _PlaybackStuff.Opacity = 1;
                _PlaybackStuff.IsHitTestVisible = true;

                _ArtistName.Text = BackgroundAudioPlayer.Instance.Track.Artist;
                _AlbumName.Text = BackgroundAudioPlayer.Instance.Track.Album;
                _SongName.Text = BackgroundAudioPlayer.Instance.Track.Title;

                if (settings.DownloadMusicArt)
                {
                    downloadartists.CurrentArtist = BackgroundAudioPlayer.Instance.Track.Artist;
                    downloadartists.TheArtist(BackgroundAudioPlayer.Instance.Track.Artist, this);
                }
                else
                {
                    downloadartists.ClearBackground(this);
                }

                // Concatenating with an empty string gives the enum name, such as Playing.
                _PlayState.Text = BackgroundAudioPlayer.Instance.PlayerState + "";

                // Playing shows the pause image with no spinner, Paused and Stopped show play with
                // no spinner, Unknown shows play with the spinner, and TrackEnded only starts the
                // spinner and keeps the current image. Any other state leaves both as they were.
                if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing)
                {
                    _Loading.IsRunning = false;
                    if (!DataStore.IsLightTheme)
                    {
                        _Play.Source = new BitmapImage(new Uri("/Images/Playback/pause.png", UriKind.Relative));
                    }
                    else
                    {
                        _Play.Source = new BitmapImage(new Uri("/Images/Playback/pause_dark.png", UriKind.Relative));
                    }
                }
                else if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Paused)
                {
                    _Loading.IsRunning = false;
                    if (!DataStore.IsLightTheme)
                    {
                        _Play.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative));
                    }
                    else
                    {
                        _Play.Source = new BitmapImage(new Uri("/Images/Playback/play_dark.png", UriKind.Relative));
                    }
                }
                else if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Unknown)
                {
                    _Loading.IsRunning = true;

                    if (!DataStore.IsLightTheme)
                    {
                        _Play.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative))
                        ;
                    }
                    else
                    {
                        _Play.Source = new BitmapImage(new Uri("/Images/Playback/play_dark.png", UriKind.Relative))
                        ;
                    }
                }
                else if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.Stopped)
                {
                    _Loading.IsRunning = false;
                    if (!DataStore.IsLightTheme)
                    {
                        _Play.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative))
                        ;
                    }
                    else
                    {
                        _Play.Source = new BitmapImage(new Uri("/Images/Playback/play_dark.png", UriKind.Relative))
                        ;
                    }
                }
                else if (BackgroundAudioPlayer.Instance.PlayerState == PlayState.TrackEnded)
                {
                    _Loading.IsRunning = true;
                }

                // Album art is only reloaded when the album name changes, so the many state events
                // during one album do not rebuild the image. A null AlbumArt clears the image below.
                if ((BackgroundAudioPlayer.Instance.Track.AlbumArt == null || BackgroundAudioPlayer.Instance.Track.AlbumArt.ToString() != string.Empty) && _AlbumName.Text != AlbumNameHolder)
                {
                    AlbumNameHolder = _AlbumName.Text;

                    if (BackgroundAudioPlayer.Instance.Track.AlbumArt == null)
                    {
                        _AlbumIamge.Source = null;
                    }
                    else if (BackgroundAudioPlayer.Instance.Track.AlbumArt.ToString().Contains("file://"))
                    {
                        _AlbumIamge.Source = new BitmapImage(new Uri(BackgroundAudioPlayer.Instance.Track.AlbumArt.ToString().Replace("file://", ""), UriKind.RelativeOrAbsolute));
                    }
                    else
                    {
                        // Other URIs go through Helpers.GetProperURL and the image cache. Only
                        // this branch tints the position text with the art's dominant color and
                        // picks the dark tower image when ColorMath.IsLightColor reports a light
                        // color.
                        _AlbumIamge.Source = Classes.ImageCaching.CachingImage.CachedImageURI(Helpers.GetProperURL(BackgroundAudioPlayer.Instance.Track.AlbumArt.ToString()));

                        System.Windows.Media.Color color = ColorMath.getDominantColor(_AlbumIamge);
                        _PositionText.Foreground = new SolidColorBrush(color);

                        if (ColorMath.IsLightColor(color))
                        {
                            _StreamIamge.Source = new BitmapImage(new Uri("/Images/appbar.tower_dark.png", UriKind.Relative));
                        }
                        else
                        {
                            _StreamIamge.Source = new BitmapImage(new Uri("/Images/appbar.tower.png", UriKind.Relative));
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            
        }

        /// <summary>
        /// Fills the panel from the queue's active song and hides the stream icon. When the album
        /// has art, it is loaded from the song's stream and tints the position text; otherwise the
        /// art is cleared and the text is white, or black in the light theme. Only
        /// MediaState.Playing shows the pause image, and every other state shows play.
        /// </summary>
        private void CreatePlaybackScreenXNA(MediaQueue NowPlaying)
        {
            try
            {
                _NowPlay.Visibility = System.Windows.Visibility.Visible;
                _NoPlay.Visibility = System.Windows.Visibility.Collapsed;
                _StreamIamge.Visibility = System.Windows.Visibility.Collapsed;

                _PlaybackStuff.Opacity = 1;
                _PlaybackStuff.IsHitTestVisible = true;

                BackgroundFailed = false;

                _ArtistName.Text = NowPlaying.ActiveSong.Artist.Name; ;
                _AlbumName.Text = NowPlaying.ActiveSong.Album.Name;
                _SongName.Text = NowPlaying.ActiveSong.Name;

                if (NowPlaying.ActiveSong.Album.HasArt)
                {
                    BitmapImage bmp = new BitmapImage();
                    bmp.SetSource(NowPlaying.ActiveSong.Album.GetAlbumArt());
                    _AlbumIamge.Source = bmp;

                    System.Windows.Media.Color color = ColorMath.getDominantColor(_AlbumIamge);
                    _PositionText.Foreground = new SolidColorBrush(color);
                }
                else
                {
                    _AlbumIamge.Source = null;
                    if (!DataStore.IsLightTheme)
                    {
                        _PositionText.Foreground = new SolidColorBrush(Colors.White);
                    }
                    else
                    {
                        _PositionText.Foreground = new SolidColorBrush(Colors.Black);
                    }
                }

                if (MediaPlayer.State == MediaState.Playing)
                {
                    if (!DataStore.IsLightTheme)
                    {
                        _Play.Source = new BitmapImage(new Uri("/Images/Playback/pause.png", UriKind.Relative));
                    }
                    else
                    {
                        _Play.Source = new BitmapImage(new Uri("/Images/Playback/pause_dark.png", UriKind.Relative));
                    }
                }
                else
                {
                    if (!DataStore.IsLightTheme)
                    {
                        _Play.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative));
                    }
                    else
                    {
                        _Play.Source = new BitmapImage(new Uri("/Images/Playback/play_dark.png", UriKind.Relative));
                    }
                }
            
            }
            catch
            {
            }

            // This step is outside the try, so a throw here, such as from a queue with no active
            // song, reaches the caller. The event handlers catch it, but the constructor's call
            // does not.
            if (settings.DownloadMusicArt)
            {
                downloadartists.CurrentArtist = NowPlaying.ActiveSong.Artist.Name;
                downloadartists.TheArtist(NowPlaying.ActiveSong.Artist.Name, this);
            }
            else
            {
                downloadartists.ClearBackground(this);
            }
        }
  
        /// <summary>
        /// Shows the no-playback view and dims the transport controls to 0.6, with taps blocked.
        /// Art, names, AlbumNameHolder and the failure flags are left as they were.
        /// </summary>
        private void ClearPlayback()
        {
            _NowPlay.Visibility = System.Windows.Visibility.Collapsed;
            _NoPlay.Visibility = System.Windows.Visibility.Visible;

            _PlaybackStuff.Opacity = .6;
            _PlaybackStuff.IsHitTestVisible = false;
        }
        #endregion

        /// <summary>
        /// Records a purchase event twice, once through appSession and once with the current
        /// culture's English name as Country. It then opens the marketplace detail page, which
        /// shows the current app because no ContentIdentifier is set.
        /// </summary>
        private void _CartImage_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            ((App)Application.Current).appSession.tagEvent("purchase", null);

            Dictionary<string, string> attributes = new Dictionary<string, string>();
            attributes.Add("Country", System.Globalization.CultureInfo.CurrentCulture.EnglishName);
            com.mtiks.winmobile.mtiks.Instance.postEventAttributes("purchase", attributes);
     
            Microsoft.Phone.Tasks.MarketplaceDetailTask marketplaceDetailTask = new Microsoft.Phone.Tasks.MarketplaceDetailTask();
            marketplaceDetailTask.Show();
        }

        private void _ServerImage_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/LocalFiles.xaml", UriKind.Relative));
        }

#endregion

        /// <summary>
        /// Uses the tapped TextBlock's own text, so an empty artist field does nothing; the name is
        /// URL-encoded into the artist query value.
        /// </summary>
        private void _ArtistName_DoubleTap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            

            string name = (sender as TextBlock).Text;

            if (name != null && name != string.Empty)
            {
                NavigationService.Navigate(new Uri(string.Format("/Pages/ImageSearch.xaml?artist={0}", HttpUtility.UrlEncode(name)), UriKind.Relative));
            }
        }

        /// <summary>
        /// Acts only while the retry hint is visible, which happens only after a failed download.
        /// It runs OnNavigatedTo again, whose not-connected branch clears the menu and calls
        /// LoadMenu.
        /// </summary>
        private void _connect_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (tapme.Visibility == System.Windows.Visibility.Visible)
            {
                OnNavigatedTo(null);
            }
        }


    }
}
