/*
 * Drives the app's start page. On load it checks the saved servers, takes the one marked as
 * selected and sends an authenticated HTTP request to the server root. When that succeeds,
 * ReadLoginCallback requests the medialib browse listing, and ReadMenuCallback turns its DIDL-Lite
 * containers into the folder menu shown both in the portrait panorama and in the landscape panel.
 * Both callbacks run off the UI thread, so each control change is marshalled through a dispatcher,
 * and a failure in either replaces the menu with one disabled "No connection" row. The page also
 * keeps a now-playing panorama item in step with the background audio player and swaps portrait
 * and landscape layouts. It opens a search overlay once Helpers.ConnectionMade is set and routes
 * taps on menu rows, recent items and links to other pages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using System.Xml.Linq;
using Microsoft.Phone.BackgroundAudio;
using TeldeLor.Classes;
using System.Windows.Navigation;
using TeldeLor.Controls;
using com.mtiks.winmobile;
using System.Windows.Controls.Primitives;
using Microsoft.Phone.Tasks;
using Telerik.Windows.Controls;


namespace TeldeLor
{
    public partial class MainPage : PhoneApplicationPage
    {
        public Boolean ConnectionMade = false;
        /// <summary>
        /// Set to true in OnNavigatingFrom each time the page is being left.
        /// </summary>
        public Boolean backNavigation = false;
        public Boolean MenuLoaded = false;
       
        /// <summary>
        /// The pending sign-in request, kept in a field so the settings links can abort it before
        /// leaving. MainPage_Loaded and _SavePicture_Click each replace it with a new request.
        /// </summary>
        HttpWebRequest GetLogin;
        /// <summary>
        /// Recent item under the last hold gesture on a recent grid, stored by _RecentTap_Hold_1.
        /// </summary>
        Classes.RecentItem ToRemove;
        /// <summary>
        /// Collection bound to both menus. It starts as a one-row placeholder list; after a
        /// successful menu load it is the same object as MenuItems.
        /// </summary>
        ObservableCollection<Classes.BramevelFolders> ShownMenuItems;
        /// <summary>
        /// Folders parsed from the last successful browse reply, null until ReadMenuCallback builds
        /// it. Both selection handlers index into it with the list's SelectedIndex, so its order
        /// must match the rows on screen.
        /// </summary>
        ObservableCollection<Classes.BramevelFolders> MenuItems;
        
        
        
       // The main constructor
        public MainPage()
        {
            // Created here so MainPage_Loaded and both callbacks have a collection to clear and
            // fill.
            if (ShownMenuItems == null)
                ShownMenuItems = new ObservableCollection<Classes.BramevelFolders>();
            
            InitializeComponent();

            // The connection work waits for Loaded, so the named controls it touches are ready.
            Loaded += new RoutedEventHandler(MainPage_Loaded);

            // Created on first use so both recent lists below can bind to the one shared
            // collection.
            if (DataStore.Recent == null)
                DataStore.Recent = new ObservableCollection<RecentItem>();

             
            // Gives Helpers a reference to this page.
            Helpers.myParent = this;

            TiltEffect.TiltableItems.Add(typeof(TextBlock));
            
            // Portrait and landscape recent lists share one collection, so a change to it shows in
            // both.
            _RecentLists.ItemsSource = Classes.DataStore.Recent;
            _LandscapeRecent.ItemsSource = Classes.DataStore.Recent;
            // The player is global, so this subscription adds or removes the now-playing item as
            // tracks start or stop.
            BackgroundAudioPlayer.Instance.PlayStateChanged += new EventHandler(Instance_PlayStateChanged);
            OrientationChanged += new EventHandler<Microsoft.Phone.Controls.OrientationChangedEventArgs>(MainPage_OrientationChanged);
            // Orientation support follows the saved setting. OnNavigatedTo repeats this so a
            // change made elsewhere takes effect when the user comes back.
            if (settings.AllowLandscape == true)
            {
                SupportedOrientations = Microsoft.Phone.Controls.SupportedPageOrientation.PortraitOrLandscape;
            }
            else
            {
                SupportedOrientations = Microsoft.Phone.Controls.SupportedPageOrientation.Portrait;
            }

        }

        /// <summary>
        /// Switches layouts on rotation: either landscape side shows the landscape panel and hides
        /// the panorama, and any other orientation does the reverse. The panel that becomes visible
        /// fades in with the shared _FadeIn resource. Both layouts bind to the same data, so only
        /// visibility changes, and UpdateLayout makes the landscape menu grid lay out at once now
        /// that it is shown.
        /// </summary>
        private void MainPage_OrientationChanged(object sender,Microsoft.Phone.Controls.OrientationChangedEventArgs e)
        {
            RadFadeAnimation FadeIn = Resources["_FadeIn"] as RadFadeAnimation;
            if (e.Orientation == PageOrientation.LandscapeLeft || e.Orientation == PageOrientation.LandscapeRight)
            {
                _Panorama.Visibility = Visibility.Collapsed;
                _LandscapePanel.Visibility = Visibility.Visible;
                RadAnimationManager.Play(_LandscapePanel, FadeIn);
                _LandscapeMenuGrid.UpdateLayout();
            }
            else
            {
                _Panorama.Visibility = Visibility.Visible;
                _LandscapePanel.Visibility = Visibility.Collapsed;
                RadAnimationManager.Play(_Panorama, FadeIn);
            }
        }

        /// <summary>
        /// Keeps the now-playing item in step with the player. A panorama count of 4 is taken to
        /// mean the item is present: with a track and fewer than 4 items, a NowPlaying control goes
        /// in at index 1, the second position; with no track and exactly 4 items, index 1 is
        /// removed. Any exception is swallowed.
        /// </summary>
        private void Instance_PlayStateChanged(object sender, EventArgs e)
        {
            try
            {
                if (BackgroundAudioPlayer.Instance.Track != null && _Panorama.Items.Count < 4)
                {
                    try
                    {
                        // Volume goes back to full each time the item is added; if setting it
                        // fails, the insert still happens.
                        BackgroundAudioPlayer.Instance.Volume = 1;
                    } catch { }

                    NowPlaying np = new NowPlaying();
                    // The negative top margin lifts the control 25 pixels within its panorama
                    // item.
                    np.Margin = new Thickness(0, -25, 0, 0);
                    _Panorama.Items.Insert(1, np);
                }
                else if (BackgroundAudioPlayer.Instance.Track == null && _Panorama.Items.Count == 4)
                {
                    _Panorama.Items.RemoveAt(1);
                }
            }
            catch
            {
            }
        }


        /// <summary>
        /// Runs on every load. Until a connection exists, it shows a disabled "please wait..." row
        /// and the progress indicator. It then checks for saved servers, picks the first one marked
        /// SELECTED and starts the sign-in request whose callback continues the chain. With no
        /// servers, it offers the add-server page; with none selected, it redirects to settings.
        /// </summary>
        private void MainPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Adds the recent item control to the tilt-enabled types on every load.
            TiltEffect.TiltableItems.Add(typeof(Controls.RecentItemControl));
            DataStore.thisPage = this;
            // When a connection already exists, as on a return from another page, the placeholder
            // and progress steps are skipped, but the sign-in further down still runs again.
            if (Helpers.ConnectionMade == false)
            {
                try
                {
                    ShownMenuItems.Clear();
                    Classes.BramevelFolders placeholder = new Classes.BramevelFolders();
                    placeholder.Name = "please wait...";
                    ShownMenuItems.Add(placeholder);
                    _MainMenu.ItemsSource = ShownMenuItems;
                    _LandscapeMainMenu.ItemsSource = ShownMenuItems;
                    // Hit testing stays off until sign-in succeeds, so the placeholder row cannot
                    // be tapped.
                    _MainMenu.IsHitTestVisible = false;
                    _RecentLists.IsHitTestVisible = false;
                    // If SelectedServer or its Name is null, this throws, and the catch leaves the
                    // server name unset after the placeholder is already in place.
                    _Servername.Text = DataStore.SelectedServer.Name.ToLower();
                }
                catch { }
            }
            if (Helpers.ConnectionMade == false)
                _CommunicatingProgress.IsRunning = true;
            // Trial installs also show the purchase link and the note.
            if (DataStore.IsTrialVersion == true)
            {
                _Purchase.Visibility = Visibility.Visible;
                _Note.Visibility = Visibility.Visible;
            }

            _PlaceHolder.IsOpen = false;

            // No saved servers: OK opens settings with Addnew=1 and stops here. Cancel stops the
            // progress indicator and leaves a single disabled "No connection" row.
            if (DataStore.ConnectionDetails == null || DataStore.ConnectionDetails.Count == 0)
            {
                MessageBoxResult result = MessageBox.Show("No server details found.\nAdd a server?", "No servers", MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK)
                {
                    NavigationService.Navigate(new Uri("/Pages/Settings.xaml?Addnew=1", UriKind.Relative));
                    return;
                }
                else
                {
                    try
                    {
                        _MainMenu.DataContext = null;
                        _LandscapeMainMenu.DataContext = null;
                    }
                    catch { }
                    _CommunicatingProgress.IsRunning = false;
                    _MainMenu.ItemsSource = null;
                    _LandscapeMainMenu.ItemsSource = null;
                    Classes.BramevelFolders placeholder = new Classes.BramevelFolders();
                    placeholder.Name = "No connection";
                    placeholder.ID = "1223123";
                    ShownMenuItems.Clear();
                    ShownMenuItems.Add(placeholder);
                    _MainMenu.ItemsSource = ShownMenuItems;
                    _LandscapeMainMenu.ItemsSource = ShownMenuItems;
                    _MainMenu.IsHitTestVisible = false;
                    _RecentLists.IsHitTestVisible = false;
                    return;
                }
            }

            // Lazy filter over the saved servers, enumerated by ElementAt below. If several are
            // marked SELECTED, the first in list order is used.
            IEnumerable<Servers> selectedServers = DataStore.ConnectionDetails.Where(item => item.SELECTED == true);
            
            try
            {
                // ElementAt(0) throws when no server is marked SELECTED, and the catch turns that
                // into a redirect to settings.
                DataStore.SelectedServer = selectedServers.ElementAt(0);
            }
            catch
            {
                MessageBox.Show("Redirecting you to servers page", "No server selected", MessageBoxButton.OK);
                NavigationService.Navigate(new Uri("/Pages/Settings.xaml", UriKind.Relative));
                return;
            }


            try
            {

                // The sign-in request targets the server root, formed by joining URI and PORT with
                // a colon, so URI must already include scheme and host. A malformed result makes
                // Create throw into the catch below.
                GetLogin = (HttpWebRequest)WebRequest.Create(String.Format("{0}:{1}",  DataStore.SelectedServer.URI, DataStore.SelectedServer.PORT));

                GetLogin.Credentials = new NetworkCredential(DataStore.SelectedServer.LOGINNAME, DataStore.SelectedServer.PASSWORD);

                // The reply is handled on a background thread in ReadLoginCallback. The request
                // itself is passed as state so the callback can end it.
                GetLogin.BeginGetResponse(new AsyncCallback(ReadLoginCallback), GetLogin);

            }
            catch
            {

                // Choosing Cancel leaves the page as it is, with the progress indicator still
                // running if it was started above.
                MessageBoxResult result = MessageBox.Show("There seems to be an error with the server details. Please recheck your settings.", "URL Error", MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK)
                {

                    NavigationService.Navigate(new Uri("/Pages/Settings.xaml", UriKind.Relative));
                }
            }

  
        }

        /// <summary>
        /// Runs on every arrival, including returns from other pages. It reapplies the landscape
        /// setting and server name, follows any deep link in the query string, syncs the
        /// now-playing item and picks the recent-list template from settings.
        /// </summary>
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            
            base.OnNavigatedTo(e);

            // The landscape settings list shows the entries held in Helpers.OtherItems.
            _LandscapeSettings.ItemsSource = Helpers.OtherItems;

            _RecentLists.UpdateLayout();
            if (settings.AllowLandscape == true)
            {
                SupportedOrientations = Microsoft.Phone.Controls.SupportedPageOrientation.PortraitOrLandscape;
            }
            else
            {
                SupportedOrientations = Microsoft.Phone.Controls.SupportedPageOrientation.Portrait;
            }

            
            try
            {
                _Servername.Text = DataStore.SelectedServer.Name.ToLower();
            }
            catch { }
            // A deep link must carry pageURI and albumname; if either is missing, the indexer
            // throws and the catch drops the link. mediaType is optional. The query string is
            // cleared before navigating, so a later return to this page does not follow the same
            // link again.
            if (NavigationContext.QueryString.Count > 0)
            {
                try
                {
                    String pageURI = NavigationContext.QueryString["pageURI"];
                    String albumName = NavigationContext.QueryString["albumname"];
                    String mediaType;
                    NavigationContext.QueryString.TryGetValue("mediaType", out mediaType);
                    NavigationContext.QueryString.Clear();

                    // A mediaType of "1" opens a folder view; every other value, or none, goes to
                    // the video player.
                    if (mediaType == "1")
                    {
                        // For the folder view, pageURI becomes the browse id as it is, and only
                        // the album name is URL-encoded.
                        NavigationService.Navigate(new Uri(String.Format("/Pages/BrowsePage.xaml?id={0}&name={1}&method=browse", pageURI, HttpUtility.UrlEncode(albumName)), UriKind.Relative));
                    }
                    else
                    {
                        // For the player, both the URI and the name are escaped with
                        // Uri.EscapeDataString.
                        NavigationService.Navigate(new Uri(String.Format("/Pages/VideoPlayer.xaml?uri={0}&name={1}", Uri.EscapeDataString(pageURI), Uri.EscapeDataString(albumName)), UriKind.Relative));
                    }
                }
                catch { }
            }
            // Same check as Instance_PlayStateChanged, repeated here because playback may have
            // started or stopped while another page was showing.
            try
            {
                if (BackgroundAudioPlayer.Instance.Track != null && _Panorama.Items.Count < 4)
                {
                    try
                    {
                        BackgroundAudioPlayer.Instance.Volume = 1;
                    }
                    catch { }

                    NowPlaying np = new NowPlaying();
                    np.Margin = new Thickness(0, -25, 0, 0);
                    _Panorama.Items.Insert(1, np);
                }
                else if (BackgroundAudioPlayer.Instance.Track != null && _Panorama.Items.Count == 4)
                {
                    // With a track playing and 4 items, neither case in the handler matches, so
                    // the now-playing item stays where it is.
                    Instance_PlayStateChanged(null, null);
                }
                else if (BackgroundAudioPlayer.Instance.Track == null && _Panorama.Items.Count == 4)
                {
                    _Panorama.Items.RemoveAt(1);
                }

            }
            catch { }

            // RecentTileType chooses hub tiles (true) or the standard row template (false) for the
            // portrait recent list. The UpdateLayout after it applies the new template right away.
            if (TeldeLor.Classes.settings.RecentTileType)
            {
                _RecentLists.ItemTemplate = (DataTemplate)this.Resources["_HubtileRecent"];
            }
            else
            {
                _RecentLists.ItemTemplate = (DataTemplate)this.Resources["_StandardRecent"];
            }
            _RecentLists.UpdateLayout();
        }


      
       
        
        private void _RecentItemImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
        }
       

        /// <summary>
        /// Ends the sign-in request on a background thread. Any reply that raises no exception
        /// counts as success; its body is not read. The callback then starts the menu request with
        /// the same credentials and re-enables both lists on the UI thread. A WebException, which
        /// EndGetResponse raises for error status codes and network failures, clears the flag and
        /// shows the disabled "No connection" row.
        /// </summary>
        private void ReadLoginCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);

                using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                {
                    // The menu URL is the same URI:PORT base plus the browse path, and
                    // ReadMenuCallback parses its reply as DIDL-Lite XML.
                    HttpWebRequest GetMenu = (HttpWebRequest)WebRequest.Create(String.Format("{0}:{1}/medialib/browse?format=didlite",  DataStore.SelectedServer.URI, DataStore.SelectedServer.PORT)); 
                    GetMenu.Credentials = new NetworkCredential(DataStore.SelectedServer.LOGINNAME, DataStore.SelectedServer.PASSWORD);
                    // Set before the menu is asked for, so search and the recent list become usable
                    // as soon as the sign-in succeeds, and a failed menu can still reset it.
                    Helpers.ConnectionMade = true;
                    GetMenu.BeginGetResponse(new AsyncCallback(ReadMenuCallback), GetMenu);
                    // Controls may only be changed on the UI thread. This queued update can run
                    // before or after the menu reply arrives.
                    this.Dispatcher.BeginInvoke(() =>
                    {
                       _MainMenu.IsHitTestVisible = true;
                       _RecentLists.IsHitTestVisible = true;
                    });
                }

               


            }
            catch (System.Net.WebException)
            {

                // Queued to the UI thread because this catch runs on the background thread.
                // Setting ItemsSource to null first makes both menus rebind to the rebuilt one-row
                // list.
                Deployment.Current.Dispatcher.BeginInvoke(new Action(delegate()
                {
                    _CommunicatingProgress.IsRunning = false;
                    Helpers.ConnectionMade = false;
                    _MainMenu.ItemsSource = null;
                    _LandscapeMainMenu.ItemsSource = null;
                    _RecentLists.IsHitTestVisible = false;
                    Classes.BramevelFolders placeholder = new Classes.BramevelFolders();
                    placeholder.Name = "No connection";
                    placeholder.ID = "1223123";
                    // If an earlier menu load succeeded, ShownMenuItems is the MenuItems object,
                    // so this clear empties that list as well.
                    ShownMenuItems.Clear();
                    ShownMenuItems.Add(placeholder);
                    _MainMenu.ItemsSource = ShownMenuItems;
                    _LandscapeMainMenu.ItemsSource = ShownMenuItems;
                    _MainMenu.IsHitTestVisible = false;
                }));

            }

        }

        /// <summary>
        /// Reads the whole browse reply, parses it as XML and builds a fresh MenuItems list with
        /// one BramevelFolders per DIDL-Lite container, named from its dc:title and keyed by its id
        /// attribute. The finished list goes to the UI thread, where it replaces ShownMenuItems and
        /// is bound to both menus. Any exception from the network, the parser or a missing element
        /// lands in the catch, which shows the "No connection" row.
        /// </summary>
        private void ReadMenuCallback(IAsyncResult asynchronousResult)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)asynchronousResult.AsyncState;
                HttpWebResponse response = (HttpWebResponse)request.EndGetResponse(asynchronousResult);

                using (StreamReader streamReader = new StreamReader(response.GetResponseStream()))
                {


                    String resultString = streamReader.ReadToEnd();

                    // A reply that is not well-formed XML makes Parse throw, and the catch below
                    // shows "No connection" for it as for a network failure.
                    XDocument loadedData = XDocument.Parse(resultString);


                    // Descendants matches namespace plus local name, so both namespace strings
                    // must match the reply exactly or no titles or containers are found.
                    XNamespace dc = "http://purl.org/dc/elements/1.1/";
                    XNamespace didl = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";

                    var Titles = loadedData.Descendants(dc + "title");
                    // Descendants walks the whole tree, so containers nested at any depth are
                    // included, in document order.
                    var containers = loadedData.Descendants(didl + "container");





                    // A new collection is built on each call, filled off the UI thread before
                    // anything is bound to it; the one on screen stays untouched until the swap
                    // below.
                    MenuItems= new ObservableCollection<Classes.BramevelFolders>();

                    // Each DIDL container becomes one menu row; a container without a title
                    // element or an id attribute makes Element or Attribute return null, and the
                    // Value read then throws into the same catch.
                    foreach (var item in containers)
                    {


                        Classes.BramevelFolders folder = new Classes.BramevelFolders();
                        folder.Name = item.Element(dc + "title").Value;
                        folder.ID = item.Attribute("id").Value;







                        MenuItems.Add(folder);





                    }



                    


                }

                 // The bound reference is swapped on the UI thread instead of adding rows to the
                 // bound list from the background thread, so the menus never see changes from the
                 // wrong thread. A reply with zero containers leaves both menus empty but enabled.
                 Deployment.Current.Dispatcher.BeginInvoke(new Action(delegate()
                 {
                     ShownMenuItems = MenuItems;
                     _CommunicatingProgress.IsRunning = false;
                     _MainMenu.ItemsSource = ShownMenuItems;
                     _LandscapeMainMenu.ItemsSource = ShownMenuItems;
                     _MainMenu.IsHitTestVisible = true;
                     _RecentLists.IsHitTestVisible = true;

                 }));

                
            }
            catch (Exception)
            {
                // Same "No connection" state as the sign-in failure path, queued to the UI thread.
                Deployment.Current.Dispatcher.BeginInvoke(new Action(delegate()
                {
                    Helpers.ConnectionMade = false;
                    _CommunicatingProgress.IsRunning = false;
                    _MainMenu.ItemsSource = null;
                    _LandscapeMainMenu.ItemsSource = null;
                    _RecentLists.IsHitTestVisible = false;
                    Classes.BramevelFolders placeholder = new Classes.BramevelFolders();
                    placeholder.Name = "No connection";
                    placeholder.ID = "1223123";
                    // After a successful earlier load, ShownMenuItems and MenuItems are one
                    // collection, so the placeholder becomes its only entry.
                    ShownMenuItems.Clear();
                    ShownMenuItems.Add(placeholder);
                    _MainMenu.ItemsSource = ShownMenuItems;
                    _LandscapeMainMenu.ItemsSource = ShownMenuItems;
                    _MainMenu.IsHitTestVisible = false;
                   
                }));

            }
        }
     
        private void MenuTap_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            

        }

        /// <summary>
        /// Aborts the pending sign-in before going to settings. The empty catch covers GetLogin
        /// being null when no request was ever started.
        /// </summary>
        private void SettingsLink_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            try
            {
                GetLogin.Abort();
            } catch {}
            NavigationService.Navigate(new Uri("/Pages/Settings.xaml", UriKind.Relative));

        }

        /// <summary>
        /// Opens the search overlay only once a connection exists: the popup opens, the field takes
        /// focus, the Darken storyboard runs and the panorama ignores input until the overlay
        /// closes.
        /// </summary>
        private void Image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (Helpers.ConnectionMade)
            {
                SearchWindow.IsOpen = true;
                SearchField.Focus();
                Darken.Begin();
                _Panorama.IsHitTestVisible = false;
            }
        }

        /// <summary>
        /// Enter with non-empty text opens BrowsePage in search mode with id=1 and the escaped
        /// text. The field is cleared afterwards, so the overlay is empty when it next opens.
        /// </summary>
        private void _SearchFor_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && SearchField.Text != String.Empty)
            {
                NavigationService.Navigate(new Uri(String.Format("/Pages/BrowsePage.xaml?method=search&name=Search&search={0}&id=1",Uri.EscapeDataString(SearchField.Text)),UriKind.Relative));
                SearchField.Text = String.Empty;
            }
        }

        /// <summary>
        /// Back closes an open search overlay and undoes the dimming by cancelling the navigation.
        /// With no overlay open, back behaves normally.
        /// </summary>
        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            base.OnBackKeyPress(e);
            if (SearchWindow.IsOpen)
            {
                e.Cancel = true;
                SearchWindow.IsOpen = false;
                Lighten.Begin();
                _Panorama.IsHitTestVisible = true;
            }
            
        }

        /// <summary>
        /// Losing focus also closes the overlay with the same three steps as the back key.
        /// </summary>
        private void SearchField_LostFocus(object sender, RoutedEventArgs e)
        {
            SearchWindow.IsOpen = false;
            Lighten.Begin();
            _Panorama.IsHitTestVisible = true;
        }

        private void SearchField_Loaded(object sender, RoutedEventArgs e)
        {
            SearchField.Focus();
        }

        /// <summary>
        /// At the start of a panorama drag, DataStore.PanoMoving is set to the current value of
        /// DataStore.RecentItemButtonDown.
        /// </summary>
        private void _Panorama_ManipulationStarted(object sender, ManipulationStartedEventArgs e)
        {
            if (DataStore.RecentItemButtonDown == true)
            {
                DataStore.PanoMoving = true;
            }
            else
            {
                DataStore.PanoMoving = false;
            }
        }

        /// <summary>
        /// The same copy is made at the end of the drag.
        /// </summary>
        private void _Panorama_ManipulationCompleted(object sender, ManipulationCompletedEventArgs e)
        {
            if (DataStore.RecentItemButtonDown == true)
            {
                DataStore.PanoMoving = true;
            }
            else
            {
                DataStore.PanoMoving = false;
            }
        }

        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);
            backNavigation = true;
        }

        /// <summary>
        /// Same steps as SettingsLink_Tap: abort any pending sign-in, then open settings.
        /// </summary>
        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                GetLogin.Abort();
            }
            catch { }
            NavigationService.Navigate(new Uri("/Pages/Settings.xaml", UriKind.Relative));
        }

        /// <summary>
        /// Posts a "purchase" event through mtiks.Instance with the current culture's English name
        /// under "Country". It then opens the store details page through MarketplaceDetailTask with
        /// the ContentIdentifier set below.
        /// </summary>
        private void PurchaseLink_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            mtiks mtiks = mtiks.Instance;
            String name = "purchase";
            Dictionary<String, String> attributes = new Dictionary<String, String>();
            attributes.Add("Country", System.Globalization.CultureInfo.CurrentCulture.EnglishName);
            mtiks.postEventAttributes(name, attributes);
            MarketplaceDetailTask marketplaceDetailTask = new MarketplaceDetailTask();
            marketplaceDetailTask.ContentIdentifier = "00000000-0000-0000-0000-000000000000";
            marketplaceDetailTask.Show();
        }

        /// <summary>
        /// Posts a "rating" event with the same "Country" attribute, then opens the store review
        /// page.
        /// </summary>
        private void RateLink_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            mtiks mtiks = mtiks.Instance;
            String name = "rating";
            Dictionary<String, String> attributes = new Dictionary<String, String>();
            attributes.Add("Country", System.Globalization.CultureInfo.CurrentCulture.EnglishName);
            mtiks.postEventAttributes(name, attributes);
            MarketplaceReviewTask marketplaceReviewTask = new MarketplaceReviewTask();
            marketplaceReviewTask.Show();
        }

        /// <summary>
        /// Turns a menu tap into a browse navigation. The row is looked up in MenuItems by
        /// SelectedIndex, and the folder's Parent is stored in
        /// RadTileAnimation.ContainerToAnimateProperty. Setting SelectedIndex back to -1 lets the
        /// same row be tapped again; that reset raises this handler once more with -1, which the
        /// first check ignores.
        /// </summary>
        private void _MainMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(_MainMenu.SelectedIndex != -1)
            {
                BramevelFolders folder = MenuItems.ElementAt(_MainMenu.SelectedIndex);
                this.SetValue(RadTileAnimation.ContainerToAnimateProperty, folder.Parent);
                _MainMenu.SelectedIndex = -1;

                if (folder.ID != string.Empty || folder.ID != null)
                {
                    // Only the folder name is URL-encoded; the id goes into the query unchanged.
                    NavigationService.Navigate(new Uri(String.Format("/Pages/BrowsePage.xaml?id={0}&name={1}&method=browse", folder.ID, HttpUtility.UrlEncode(folder.Name)), UriKind.Relative));
                    return;
                }
            }
        }

        /// <summary>
        /// Passes the tapped grid's RecentItem to Helpers.OnRecentTap. HubTile_Tap does the same
        /// for the hub tile template.
        /// </summary>
        private void _RecentTap_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            Grid grid = sender as Grid;
            Helpers.OnRecentTap((grid.DataContext as RecentItem));
        }

        /// <summary>
        /// Restarts the sign-in chain with the progress indicator on, as MainPage_Loaded does. The
        /// new request replaces GetLogin, and the same two callbacks rebuild the menu.
        /// </summary>
        private void _SavePicture_Click(object sender, EventArgs e)
        {
            try
            {
                _CommunicatingProgress.IsRunning = true;
                GetLogin = (HttpWebRequest)WebRequest.Create(String.Format("{0}:{1}",  DataStore.SelectedServer.URI, DataStore.SelectedServer.PORT));

                GetLogin.Credentials = new NetworkCredential(DataStore.SelectedServer.LOGINNAME, DataStore.SelectedServer.PASSWORD);

                GetLogin.BeginGetResponse(new AsyncCallback(ReadLoginCallback), GetLogin);
            }
            catch
            {

                MessageBoxResult result = MessageBox.Show("There seems to be an error with the server details. Please recheck your settings.", "URL Error", MessageBoxButton.OKCancel);
                if (result == MessageBoxResult.OK)
                {

                    NavigationService.Navigate(new Uri("/Pages/Settings.xaml", UriKind.Relative));
                }
            }
        }

        private void _RecentTap_Hold(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
        }

        private void _HelpButton_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/AddServerHelp.xaml", UriKind.Relative));
        }

        private void HubTile_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            HubTile hubTile = sender as HubTile;
            Helpers.OnRecentTap(hubTile.DataContext as RecentItem);
        }

        /// <summary>
        /// Landscape counterpart of _MainMenu_SelectionChanged, wrapped in a try so a failed lookup
        /// or navigation is ignored.
        /// </summary>
        private void _LandscapeMainMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (_LandscapeMainMenu.SelectedIndex != -1)
                {
                    BramevelFolders folder = MenuItems.ElementAt(_LandscapeMainMenu.SelectedIndex);
                    this.SetValue(RadTileAnimation.ContainerToAnimateProperty, folder.Parent);
                    _LandscapeMainMenu.SelectedIndex = -1;

                    if (folder.ID != string.Empty || folder.ID != null)
                    {
                        NavigationService.Navigate(new Uri(String.Format("/Pages/BrowsePage.xaml?id={0}&name={1}&method=browse", folder.ID, HttpUtility.UrlEncode(folder.Name)), UriKind.Relative));
                        return;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// An upward flick on the landscape menu, with vertical velocity below -1000, moves the
        /// menu and recent grids to an offset of (0, -485) over 0.1 s. Both grids share one
        /// animation object, so they move together.
        /// </summary>
        private void FlickListen_Flick(object sender, FlickGestureEventArgs e)
        {
            if (e.Direction == System.Windows.Controls.Orientation.Vertical && e.VerticalVelocity < -1000.0)
            {
                RadMoveAnimation bringPortraitIntoView = new RadMoveAnimation();
                bringPortraitIntoView.EndPoint = new Point(0, -485);
                bringPortraitIntoView.Duration = TimeSpan.FromSeconds(0.1);
                RadAnimationManager.Play(_LandscapeMenuGrid, bringPortraitIntoView);
                RadAnimationManager.Play(_LandscapeRecentGrid, bringPortraitIntoView);
           }
        }

        /// <summary>
        /// On the recent section, an upward flick moves the recent and settings grids to -975, a
        /// further 490 pixels past -485. A downward flick above 1000 moves the recent and menu
        /// grids back to 0.
        /// </summary>
        private void _LanscapeRecentFlick_Flick(object sender, FlickGestureEventArgs e)
        {
            if (e.Direction == System.Windows.Controls.Orientation.Vertical && e.VerticalVelocity < -1000.0)
            {
                RadMoveAnimation bringPortraitIntoView = new RadMoveAnimation();
                bringPortraitIntoView.EndPoint = new Point(0, -975);
                bringPortraitIntoView.Duration = TimeSpan.FromSeconds(0.1);
                RadAnimationManager.Play(_LandscapeRecentGrid, bringPortraitIntoView);
                RadAnimationManager.Play(_LandscapeSettingsGrid, bringPortraitIntoView);
                
            }
            else if (e.Direction == System.Windows.Controls.Orientation.Vertical && e.VerticalVelocity > 1000.0)
            {
                RadMoveAnimation bringPortraitIntoView = new RadMoveAnimation();
                bringPortraitIntoView.EndPoint = new Point(0,0);
                bringPortraitIntoView.Duration = TimeSpan.FromSeconds(0.1);
                RadAnimationManager.Play(_LandscapeRecentGrid, bringPortraitIntoView);
                RadAnimationManager.Play(_LandscapeMenuGrid, bringPortraitIntoView);
            }
        }

        /// <summary>
        /// From the settings section, a downward flick returns the recent and settings grids to
        /// -485, the offset the recent section sits at.
        /// </summary>
        private void _LanscapeSettingsFlick_Flick(object sender, FlickGestureEventArgs e)
        {
            if (e.Direction == System.Windows.Controls.Orientation.Vertical && e.VerticalVelocity > 1000.0)
            {
                RadMoveAnimation bringPortraitIntoView = new RadMoveAnimation();
                bringPortraitIntoView.EndPoint = new Point(0, -485);
                bringPortraitIntoView.Duration = TimeSpan.FromSeconds(0.1);
                RadAnimationManager.Play(_LandscapeRecentGrid, bringPortraitIntoView);
                RadAnimationManager.Play(_LandscapeSettingsGrid, bringPortraitIntoView);

            }
        }

        /// <summary>
        /// Follows a settings entry only when its Action is "Navigate", using its Link as a
        /// relative URI. Entries with any other Action cause no navigation here.
        /// </summary>
        private void _LandscapeSettings_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_LandscapeSettings.SelectedIndex != -1)
            {
                ListBox list = (ListBox)sender;
                SettingsItems si = list.SelectedItem as SettingsItems;

                if (si.Action == "Navigate")
                {
                    NavigationService.Navigate(new Uri(si.Link, UriKind.Relative));
                }
            }
        }

        private void _Test_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
           
        }

        /// <summary>
        /// The context menu's DataContext is the RecentItem it was opened on. A null item is
        /// ignored; otherwise the item is passed to Helpers.RemoveItem.
        /// </summary>
        private void DeleteItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            ContextMenu contextMenu = menuItem.Parent as ContextMenu;

            RecentItem recentItem = contextMenu.DataContext as RecentItem;


            if(recentItem != null)
            {
                Helpers.RemoveItem(recentItem);
            }
        }

        /// <summary>
        /// Stores the held grid's RecentItem in ToRemove.
        /// </summary>
        private void _RecentTap_Hold_1(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            Grid toDelete = sender as Grid;

            ToRemove = toDelete.DataContext as RecentItem;

        }

        private void QueuedLink_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/CurrentDownloads.xaml", UriKind.Relative));
        }

        private void _Local_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/LocalFiles.xaml", UriKind.Relative));
        }

    }
}
