/*
 * Runs a settings page whose pivot holds a list of saved media servers, a set of toggles, a
 * buffer-length picker and support, rating and cache-clearing actions. OnNavigatedTo loads every
 * control from the shared settings object and builds two application bars, and
 * Pivot_SelectionChanged then swaps between them as the pivot moves. Most toggle handlers write
 * their setting and call RecentItemActions.SaveSettings at once. Three toggles are read only in
 * OnNavigatingFrom, and the profile text and buffer picker write to settings without a save of
 * their own. Server taps, holds and deletes change the SELECTED flag and IMAGE path of entries in
 * DataStore.ConnectionDetails and persist them with RecentItemActions.SaveServers.
 */
using System;
using System.Collections.Generic;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using TeldeLor.Classes;
using com.mtiks.winmobile;
using Microsoft.Phone.Tasks;
using System.Globalization;

namespace TeldeLor.Pages
{
    public partial class Settings : PhoneApplicationPage
    {
        /// <summary>
        /// Set to true when ServerSelector_Hold opens the server menu.
        /// </summary>
        private bool MenuOpen;

        /// <summary>
        /// Holds the context menu built by the latest hold on a server; each hold replaces it with
        /// a new one.
        /// </summary>
        private ContextMenu ServerMenu;
        /// <summary>
        /// Both bars are rebuilt on every OnNavigatedTo. NewServerBar is shown for pivot item 0 and
        /// InfoBar for pivot item 4.
        /// </summary>
        ApplicationBar NewServerBar;
        ApplicationBar InfoBar;

        public Settings()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // Orientation is read from settings on every arrival, so a change to the landscape
            // toggle, which is stored in OnNavigatingFrom, takes effect the next time the page is
            // shown.
            if (settings.AllowLandscape)
            {
                SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
            }
            else
            {
                SupportedOrientations = SupportedPageOrientation.Portrait;
            }

            // Under the light theme the root grid's background is set to null, so the grid paints
            // no background of its own.
            if (DataStore.IsLightTheme)
            {
                LayoutRoot.Background = null;
            }

           

            // BufferIndex is the picker position stored by radTimePicker_SelectionChanged, so the
            // picker is restored from it directly rather than mapped back from BufferTime.
            _bufferSelect.SelectedIndex = settings.BufferIndex; 

            // Each toggle shows its stored setting.
            _ForcedProfile.IsChecked = settings.ForceGUID;
            _CustomVideo.IsChecked = settings.UseCustomVideoPortal;
            _AllowLandscape.IsChecked = settings.AllowLandscape;
            _Rununderlock.IsChecked = settings.RecentTileType;
            _MusicArt.IsChecked = settings.DownloadMusicArt;
            _TileArt.IsChecked = settings.TileArt;
            _VibrateTouch.IsChecked = settings.AVibe;
            _MovieArt.IsChecked = settings.DownloadMovieArt;
            __TVArt.IsChecked = settings.DownloadTVArt;
            _DownloadBattery.IsChecked = settings.DownloadBattery;
            _Download3G.IsChecked = settings.Download3g;

            // Tile art depends on music art: its toggle can be used only while DownloadMusicArt is
            // on, which is the same rule _CustomVideo_Click applies after a click.
            if (settings.DownloadMusicArt == true)
            {
                _TileArt.IsEnabled = true;
            }
            else
            {
                _TileArt.IsEnabled = false;
            }

            // If reading ProfileGUID throws, a fixed fallback value is written into settings and
            // shown instead.
            try
            {
                _ProfileGUID.Text = settings.ProfileGUID;
            }
            catch
            {
                settings.ProfileGUID = "9ed627f2-267a-45d6-7be1-976ff26c5b61";
                _ProfileGUID.Text = settings.ProfileGUID; 
            }

            // The profile box is only ever enabled here. When ForceGUID is off, the box keeps
            // whatever IsEnabled state it already has.
            if (settings.ForceGUID == true)
            {
                _ProfileGUID.IsEnabled = true;
            }

            // A plain arrival with no query, or a return visit after the forward below, binds the
            // server list. A first arrival with a query is checked for the add-new request
            // instead.
            if (NavigationContext.QueryString.Count == 0 || settings.IsComingBack == true)
            {
                try
                {
                    // Any failure while binding is swallowed, and the list is then left unbound.
                    _ConnectionSources.DataContext = DataStore.ConnectionDetails;
                }
                catch (Exception error)
                {
                    
                }
            }
            else if (!settings.IsComingBack)
            {
                // With Addnew=1 the page forwards straight to the add-server page. IsComingBack is
                // set so that the return visit binds the list instead of forwarding again.
                string addNew = NavigationContext.QueryString["Addnew"]; 

                if (addNew == "1")
                {
                    NavigationService.Navigate(new Uri("/Pages/AddNewServer.xaml", UriKind.RelativeOrAbsolute)); 
                    settings.IsComingBack = true; 
                }
            }

            // Neither bar is assigned to the page here. Pivot_SelectionChanged assigns one when
            // the pivot selection changes.
            NewServerBar = new ApplicationBar();

            ApplicationBarIconButton NewServerButton = new ApplicationBarIconButton();

            NewServerButton.IconUri = new Uri("/Images/appbar.add.rest.png", UriKind.Relative);
            NewServerButton.Text = "New Server"; 

            NewServerButton.Click += new EventHandler(_AddNewServer_Click);
            NewServerBar.Buttons.Add(NewServerButton);

            InfoBar = new ApplicationBar(); 

            ApplicationBarIconButton WhatsNew = new ApplicationBarIconButton();

            WhatsNew.IconUri = new Uri("/Images/appbar.information.png", UriKind.Relative);
            WhatsNew.Text = "whats new";

            WhatsNew.Click += new EventHandler(WhatsNewButton_Click);
            InfoBar.Buttons.Add(WhatsNew);

            ApplicationBarIconButton RateButton = new ApplicationBarIconButton();

            RateButton.IconUri = new Uri("/Images/appbar.favs.rest.png", UriKind.Relative);
            RateButton.Text = "rate me";

            RateButton.Click += new EventHandler(RateButton_Click);
            InfoBar.Buttons.Add(RateButton);


            ApplicationBarIconButton HelpButton = new ApplicationBarIconButton();

            HelpButton.IconUri = new Uri("/Images/appbar.questionmark.rest.png", UriKind.Relative);
            HelpButton.Text = "help";

            HelpButton.Click += new EventHandler(HelpButton_Click);
            InfoBar.Buttons.Add(HelpButton);
        }

        /// <summary>
        /// Logs a "review" event to the app session and to the analytics instance, then opens the
        /// store's review page for this app.
        /// </summary>
        private void RateButton_Click(object sender, EventArgs e)
        {
            App app = Application.Current as App;

            app.appSession.tagEvent("review",null);

            mtiks myMTIKS = mtiks.Instance;

            string eventName = "review"; 

            Dictionary<string, string> eventAttributes = new Dictionary<string, string>();

            // The attribute is the English display name of the current culture, for example
            // "English (United States)" for en-US.
            eventAttributes.Add("Country", CultureInfo.CurrentCulture.EnglishName);


            myMTIKS.postEventAttributes(eventName, eventAttributes);

            var marketplaceReviewTask = new MarketplaceReviewTask();
            marketplaceReviewTask.Show();
        }

        private void WhatsNewButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/VideoPages/WhatsNewVideo.xaml", UriKind.Relative)); 
        }

        private void HelpButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/AddServerHelp.xaml", UriKind.RelativeOrAbsolute)); 
        }

        /// <summary>
        /// Tapping an unselected server makes it the one selected server. The first entry already
        /// flagged SELECTED is reset to the plain circle icon, and the tapped entry gets the check
        /// icon. If no entry was flagged, the tapped one is simply marked. In both cases
        /// DataStore.SelectedServer becomes the tapped server and the list is saved.
        /// </summary>
        private void ServerSelector_Tap(object sender, GestureEventArgs e)
        {
            Canvas tappedCanvas = sender as Canvas;

            Servers BoundServer = tappedCanvas.DataContext as Servers;

            if (!BoundServer.SELECTED)
            {
                // The connection flag is reset whenever the selection moves to a different server.
                Helpers.ConnectionMade = false;

                var SelectedList = from item in DataStore.ConnectionDetails where item.SELECTED == true select item;

                if (SelectedList.Count() > 0)
                {
                    try
                    {
                        // Only the first flagged entry is cleared; ElementAt(0) on the query
                        // returns the earliest match in list order.
                        Servers PreviouslySelected = SelectedList.ElementAt(0);

                        PreviouslySelected.SELECTED = false;

                        PreviouslySelected.IMAGE = "/Images/appbar.basecircle.rest.png";
                    }
                    catch (Exception ex)
                    {
                    }

                    BoundServer.SELECTED = true;
                    BoundServer.IMAGE = "/Images/accept.png";
                    DataStore.SelectedServer = BoundServer;
                }
                else if (DataStore.ConnectionDetails.Count > 0)
                {
                    BoundServer.SELECTED = true;
                    BoundServer.IMAGE = "/Images/accept.png";
                }
            }

            // This also runs when the tapped server was already selected, which then only
            // reassigns SelectedServer and saves again.
            DataStore.SelectedServer = BoundServer; 

            
            RecentItemActions.SaveServers(); 
        }

        private void _AddNewServer_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/AddNewServer.xaml", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Runs on every navigation away, including to the add and edit server pages. ProfileGUID,
        /// BufferTime and BufferIndex are written by handlers that call no save of their own, so a
        /// SaveSettings call such as this one is the next one after them.
        /// </summary>
        protected override void OnNavigatingFrom(NavigatingCancelEventArgs e)
        {
            base.OnNavigatingFrom(e);

            // These toggles have no handler of their own, so they are read here.
            settings.AllowLandscape = _AllowLandscape.IsChecked == true;
            settings.DownloadMovieArt = _MovieArt.IsChecked == true;
            settings.DownloadTVArt = __TVArt.IsChecked == true;

            RecentItemActions.SaveSettings(); 
        }

        /// <summary>
        /// Builds a fresh edit/delete context menu for the held server. The menu's DataContext is
        /// the server, and DeleteServer_Click uses it to find which entry to remove.
        /// </summary>
        private void ServerSelector_Hold(object sender, GestureEventArgs e)
        {
            Canvas heldCanvas = sender as Canvas;

            Servers BoundServer = heldCanvas.DataContext as Servers;

            ServerMenu = new ContextMenu();
            ServerMenu.DataContext = heldCanvas.DataContext;

            MenuItem EditItem = new MenuItem();

            EditItem.Header = "edit";
            EditItem.Click += new RoutedEventHandler(EditServer_Click);
            // The server ID travels in Tag so EditServer_Click can build the edit page's query string from
            // it.
            EditItem.Tag = BoundServer.ID;

            MenuItem DeleteItem = new MenuItem();

            DeleteItem.Header = "delete";
            DeleteItem.Click += new RoutedEventHandler(DeleteServer_Click);

            ServerMenu.Items.Add(EditItem);
            ServerMenu.Items.Add(DeleteItem);

            // Holds above Y = 640, measured against LayoutRoot, open the menu at the finger's
            // height. Lower holds open it 100 units higher; for example, Y = 700 gives an offset
            // of 600.
            Point offset = e.GetPosition(LayoutRoot);

            if (offset.Y < 640)
            {
                ServerMenu.VerticalOffset = e.GetPosition(LayoutRoot).Y;
            }
            else
            {
                ServerMenu.VerticalOffset = e.GetPosition(LayoutRoot).Y - 100;
            }

            ServerMenu.IsOpen = true;
            MenuOpen = true;
        }

        /// <summary>
        /// Removes the server bound to the menu. If no remaining entry is flagged SELECTED and the
        /// list is not empty, the first entry becomes the selection. For example, deleting the
        /// selected A from [A, B, C] selects B, while deleting an unselected B leaves A selected.
        /// Exceptions end the handler without saving.
        /// </summary>
        private void DeleteServer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem Item = sender as MenuItem;

                ContextMenu ParentMenu = Item.Parent as ContextMenu;

                Servers BoundServer = ParentMenu.DataContext as Servers;

                DataStore.ConnectionDetails.Remove(BoundServer);

                var SelectedList = from items in DataStore.ConnectionDetails where items.SELECTED == true select items;

                if (SelectedList.Count() == 0 && DataStore.ConnectionDetails.Count != 0)
                {
                    DataStore.ConnectionDetails.ElementAt(0).SELECTED = true;
                    DataStore.ConnectionDetails.ElementAt(0).IMAGE = "/Images/accept.png";
                    // Besides the flag and icon, the new selection also becomes
                    // DataStore.SelectedServer, and the connection flag is reset.
                    DataStore.SelectedServer = DataStore.ConnectionDetails.ElementAt(0);
                    Helpers.ConnectionMade = false;
                }

                RecentItemActions.SaveServers();
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Opens the add-server page in edit mode, with the server ID that ServerSelector_Hold
        /// stored in Tag. For example, ID 3 gives "/Pages/AddNewServer.xaml?id=3".
        /// </summary>
        private void EditServer_Click(object sender, RoutedEventArgs e)
        {
            MenuItem Item = sender as MenuItem;

            NavigationService.Navigate(new Uri(string.Format("/Pages/AddNewServer.xaml?id={0}", Item.Tag.ToString()), UriKind.RelativeOrAbsolute)); 

        }

        private void emailSender_Tap(object sender, GestureEventArgs e)
        {
            // prompt for email

            var emailComposeTask = new EmailComposeTask();

            emailComposeTask.To = "support@mymedia.example";
            emailComposeTask.Subject = "myMedia WP7 support";

            emailComposeTask.Show();
        }

        private void supportWebsite_Tap(object sender, GestureEventArgs e)
        {
            // go to support website
            var webBrowserTask = new WebBrowserTask();

            webBrowserTask.Uri = new Uri("http://www.mymedia.example");

            webBrowserTask.Show();
        }

        /// <summary>
        /// Same steps as RateButton_Click, for a button reached from the page itself rather than
        /// from the application bar.
        /// </summary>
        private void _RatingButton_Click(object sender, RoutedEventArgs e)
        {
            App app = Application.Current as App;

            app.appSession.tagEvent("review", null);

            mtiks myMTIKS = mtiks.Instance;

            string eventName = "review";

            Dictionary<string, string> eventAttributes = new Dictionary<string, string>();

            eventAttributes.Add("Country", CultureInfo.CurrentCulture.EnglishName);


            myMTIKS.postEventAttributes(eventName, eventAttributes);

            var marketplaceReviewTask = new MarketplaceReviewTask();
            marketplaceReviewTask.Show();
        }

        /// <summary>
        /// Pivot item 0 shows the new-server bar and item 4 the info bar. Every other item hides
        /// the bar currently assigned to the page and both stored bars.
        /// </summary>
        private void Pivot_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Pivot Picked = sender as Pivot;

            if (Picked.SelectedIndex == 0)
            {
                ApplicationBar = NewServerBar;
                InfoBar.IsVisible = false;
                NewServerBar.IsVisible = true;
            }
            else if (Picked.SelectedIndex == 4)
            {
                ApplicationBar = InfoBar;
                InfoBar.IsVisible = true;
                NewServerBar.IsVisible = false;
            }
            else
            {
                ApplicationBar.IsVisible = false; 
                InfoBar.IsVisible = false;
                NewServerBar.IsVisible = false;
            }
        }
        /// <summary>
        /// Shared by the Now playing, Download music art and Custom video player toggles. Each
        /// click refreshes the Now playing label and the tile art dependency, stores the toggles,
        /// then saves.
        /// </summary>
        private void _CustomVideo_Click(object sender, RoutedEventArgs e)
        {
            // The label follows the toggle bound to RecentTileType: checked shows "Animated" and
            // unchecked shows "Static".
            if (_Rununderlock.IsChecked == true)
            {
                _Rununderlock.Content = "Animated"; 
            }
            else
            {
                _Rununderlock.Content = "Static"; 
            }

            if (_MusicArt.IsChecked == true)
            {
                _TileArt.IsEnabled = true;
            }
            else
            {
                _TileArt.IsChecked = false;
                downloadartists.ClearTile();
                _TileArt.IsEnabled = false;
            }

            settings.UseCustomVideoPortal = _CustomVideo.IsChecked == true;
            settings.RecentTileType = _Rununderlock.IsChecked == true;
            settings.DownloadMusicArt = _MusicArt.IsChecked == true;
            settings.TileArt = _TileArt.IsChecked == true;

            RecentItemActions.SaveSettings();


        }

        /// <summary>
        /// Stores the forced-profile choice and enables the profile box only while it is checked.
        /// </summary>
        private void _ForcedProfile_Click(object sender, RoutedEventArgs e)
        {
            settings.ForceGUID = _ForcedProfile.IsChecked == true;
            RecentItemActions.SaveSettings();

            if (_ForcedProfile.IsChecked == true)
            {
                _ProfileGUID.IsEnabled = true;
            }
            else
            {
                _ProfileGUID.IsEnabled = false;
            }
        }

        /// <summary>
        /// Every text change writes to settings. Nothing is saved here; the value reaches storage
        /// with the next SaveSettings call, for example in OnNavigatingFrom.
        /// </summary>
        private void _ProfileGUID_TextChanged(object sender, TextChangedEventArgs e)
        {
            settings.ProfileGUID = _ProfileGUID.Text;
        }

        private void radTimePicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

            // Picker positions 0 to 4 map to 5, 15, 30, 60 and 120 seconds. Any other index,
            // including -1 when nothing is selected, falls back to 15 seconds, while BufferIndex
            // still stores the raw index, such as -1.
            switch (_bufferSelect.SelectedIndex)
            {
                case 0: 
                    {
                        settings.BufferTime = TimeSpan.FromSeconds(5);
                        break;
                    }
                case 1: 
                    {
                        settings.BufferTime = TimeSpan.FromSeconds(15);
                        break;
                    }
                case 2: 
                    {
                        settings.BufferTime = TimeSpan.FromSeconds(30);
                        break;
                    }
                case 3: 
                    {
                        settings.BufferTime = TimeSpan.FromSeconds(60);
                        break;

                    }
                case 4: 
                    {
                        settings.BufferTime = TimeSpan.FromSeconds(120);
                        break;
                    }
                default:
                    {
                        settings.BufferTime = TimeSpan.FromSeconds(15);
                        break;
                    }
            }
            settings.BufferIndex = _bufferSelect.SelectedIndex; 
        }

        /// <summary>
        /// The cache is cleared on a separate thread that is never joined, so the click returns at
        /// once and the UI is not held up by file deletion.
        /// </summary>
        private void _ClearCache_Click(object sender, RoutedEventArgs e)
        {
            Thread ClearImageThread = new Thread(ClearImages);
            ClearImageThread.Start(); 
            
        }

        /// <summary>
        /// Isolated storage cannot delete a directory that still holds files, so each file is
        /// deleted first. A file that fails to delete is skipped, and the loop goes on with the
        /// rest; the folder then stays, since it is not empty.
        /// </summary>
        private void ClearImages()
        {
            using (IsolatedStorageFile storage = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (storage.DirectoryExists("cache/"))
                {

                    // GetFileNames returns bare file names without their folder, so the "cache/"
                    // prefix is added back before each delete.
                    string[] files = storage.GetFileNames("cache/*");

                    foreach (string name in files)
                    {
                        try
                        {
                            storage.DeleteFile("cache/" + name);
                        }
                        catch
                        {
                        }
                    }
                    try
                    {
                        storage.DeleteDirectory("cache");
                    }
                    catch (IsolatedStorageException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Each Checked and Unchecked handler pair writes its flag and saves at once, so these two
        /// toggles need no handling in OnNavigatingFrom.
        /// </summary>
        private void _DownloadBattery_Checked(object sender, RoutedEventArgs e)
        {
            settings.DownloadBattery = true;

            RecentItemActions.SaveSettings();
        }

        private void _Download3G_Checked(object sender, RoutedEventArgs e)
        {
            settings.Download3g = true;

            RecentItemActions.SaveSettings();
        }

        private void _Download3G_Unchecked(object sender, RoutedEventArgs e)
        {
            settings.Download3g = false;

            RecentItemActions.SaveSettings();
        }

        private void _DownloadBattery_Unchecked(object sender, RoutedEventArgs e)
        {
            settings.DownloadBattery = false;

            RecentItemActions.SaveSettings();
        }

        /// <summary>
        /// Unlike EditServer_Click, this handler finds the server through the parent menu's
        /// DataContext instead of the item's Tag, and builds the same edit URL from its ID.
        /// </summary>
        private void _Edit_Click(object sender, RoutedEventArgs e)
        {
            MenuItem Item = sender as MenuItem;

            ContextMenu ParentMenu = Item.Parent as ContextMenu;

            Servers BoundServer = ParentMenu.DataContext as Servers;

            NavigationService.Navigate(new Uri(string.Format("/Pages/AddNewServer.xaml?id={0}", BoundServer.ID.ToString()), UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Same delete-and-reselect rule as DeleteServer_Click, but reached from a menu defined in markup.
        /// </summary>
        private void _Delete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                MenuItem Item = sender as MenuItem;

                ContextMenu ParentMenu = Item.Parent as ContextMenu;

                Servers BoundServer = ParentMenu.DataContext as Servers;

                DataStore.ConnectionDetails.Remove(BoundServer);

                var SelectedList = from items in DataStore.ConnectionDetails where items.SELECTED == true select items;

                // If the deletion leaves no flagged entry, the first remaining server gets the
                // SELECTED flag and the check icon.
                if (SelectedList.Count() == 0 && DataStore.ConnectionDetails.Count != 0)
                {
                    DataStore.ConnectionDetails.ElementAt(0).SELECTED = true;
                    DataStore.ConnectionDetails.ElementAt(0).IMAGE = "/Images/accept.png";
                }

                RecentItemActions.SaveServers();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Unchecking tile art clears the tile immediately, not just on the next update.
        /// </summary>
        private void _TileArt_Click(object sender, RoutedEventArgs e)
        {
            settings.TileArt = _TileArt.IsChecked == true;
            RecentItemActions.SaveSettings();

            if (_TileArt.IsChecked == false)
            {
                downloadartists.ClearTile();
            }
        }

        /// <summary>
        /// Stores the vibrate-on-touch choice and saves it straight away.
        /// </summary>
        private void _VibrateTouch_Click(object sender, RoutedEventArgs e)
        {
            settings.AVibe = _VibrateTouch.IsChecked == true;
            RecentItemActions.SaveSettings();
        }

        /// <summary>
        /// Opens the same page as WhatsNewButton_Click, for the button reached from the page
        /// itself.
        /// </summary>
        private void _WhatsNew_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/VideoPages/WhatsNewVideo.xaml", UriKind.Relative)); 
        }

        /// <summary>
        /// Opens the same help page as HelpButton_Click, for the button reached from the page
        /// itself.
        /// </summary>
        private void _Help_Click(object sender, RoutedEventArgs e)
        {
            NavigationService.Navigate(new Uri("/Pages/AddServerHelp.xaml", UriKind.RelativeOrAbsolute));
        }
        
    }
}
