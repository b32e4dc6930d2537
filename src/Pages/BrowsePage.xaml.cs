/*
 * Browses a media server's library on a phone page: on arrival it builds a browse or search
 * request from the query string and the selected server, and the response callback turns the
 * DIDL-Lite reply into BramevelFolders rows on a background thread. Back on the UI thread the rows
 * are shown as an empty placeholder, a grouped jump list, a plain sorted list, or an album view
 * when every typed row is a music track. Tap handlers dispatch on each row's Type: container-like
 * rows open another BrowsePage, and media rows go to the play screen, a video player or the
 * picture viewer. Further handlers pin or unpin a start tile for the folder, toggle shuffle, and
 * queue background downloads. ResponseItems, StoredArtist, DontNavigate, ShuffleMe and IsPinned
 * are page state shared by these handlers, and Helpers.AlbumStore carries the chosen list to the
 * next page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Phone.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Shell;
using System.Windows.Media.Imaging;
using System.IO;
using System.Collections.ObjectModel;
using System.Windows.Navigation;
using TeldeLor.Classes;
using System.Windows.Resources;
using System.Collections;
using System.ComponentModel;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.BackgroundTransfer;
using Telerik.Windows.Controls;
using Telerik.Windows.Data;

using System.IO.IsolatedStorage;





namespace TeldeLor.Pages
{
    public partial class BrowsePage : PhoneApplicationPage
    {
        //global variables
        private bool ForwardNavigation, DontNavigate, ShuffleMe, IsPinned;
        /// <summary>
        /// Rebuilt from scratch by every ReadMenuCallback and read by the tap, play and pin
        /// handlers; it stays null until the first response has been parsed.
        /// </summary>
        private ObservableCollection<BramevelFolders> ResponseItems;
        private BackgroundWorker bw;
        /// <summary>
        /// Only StoredArtist gets the empty-string initialiser; Artist stays null until
        /// OnNavigatedTo fills it from the query string.
        /// </summary>
        private string Artist, StoredArtist = String.Empty;
        private bool ImageAlreadyExists;
        /// <summary>
        /// dc, ns and upnp qualify the element lookups in ReadMenuCallback and FolderItem; ns is
        /// the DIDL-Lite default namespace, so container, item and res elements must be looked up
        /// with it or they are not found.
        /// </summary>
        private XNamespace dc = "http://purl.org/dc/elements/1.1/";
        private XNamespace ns = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        private XNamespace upnp = "urn:schemas-upnp-org:metadata-1-0/upnp/";
        private XNamespace atom = "http://www.w3.org/2005/Atom";
        private XNamespace image = "http://schemas.zune.net/catalog/music/2007/10";
        /// <summary>
        /// 27 characters, '#' followed by a to z; the constructor turns each one into a group
        /// picker entry.
        /// </summary>
        private string alphabet = "#abcdefghijklmnopqrstuvwxyz";
        /// <summary>
        /// Holds the id from the query string so the pin handlers and the pin check can rebuild the
        /// same tile URI.
        /// </summary>
        private string PageID;
        /// <summary>
        /// Kept as a field so OnBackKeyPress can abort the request still in flight.
        /// </summary>
        private HttpWebRequest GetMenu;

        public BrowsePage()
        {
            // InitializeComponent must run first, because every named control used below is
            // created by it.
            InitializeComponent();
            this.OrientationChanged += new EventHandler<OrientationChangedEventArgs>(BrowsePage_OrientationChanged);
            // Helpers.myParent is a single shared reference, so each newly constructed BrowsePage
            // replaces the previous one.
            Helpers.myParent = this;

            // NEW JUMPLIST STUFF


            var source = new List<string>(32);
            TiltEffect.TiltableItems.Add(typeof(RadDataBoundListBoxItem));
            


            

            _RadTile.IsRunning = true;
            // Builds the picker keys one per character: "#", "a", "b" and so on up to "z".
            foreach (var c in alphabet)
            {
                source.Add(new string(c, 1));
            }

            // The picker shows these 27 strings; _RadJList_GroupPickerItemTap maps a tapped string
            // to the matching group.
            _RadJList.GroupPickerItemsSource = source;
            _RadJList.GroupPickerItemTap += _RadJList_GroupPickerItemTap;
            // Group keys are NameKey lowercased, so a group is only reachable from the picker when
            // its key equals one of the single-character strings above.
            GenericGroupDescriptor<BramevelFolders, string> groupDescriptor = new GenericGroupDescriptor<BramevelFolders, string>(Folders => Folders.NameKey.ToLower());
            _RadJList.GroupDescriptors.Add(groupDescriptor);
            // Sorting ignores case and removes every "the " in the name, not only a leading one:
            // "The Beatles" sorts as "beatles", and "Into The Wild" as "into wild".
            GenericSortDescriptor<BramevelFolders, string> sortDescriptor = new GenericSortDescriptor<BramevelFolders, string>(Folders => Folders.Name.ToLower().Replace("the ",""));
            _RadJList.SortDescriptors.Add(sortDescriptor);


        }

        /// <summary>
        /// Moves controls between grid cells when the page rotates; both branches set the same set
        /// of properties, so the result never depends on the orientation the page had before.
        /// </summary>
        private void BrowsePage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            if (e.Orientation == PageOrientation.LandscapeLeft || e.Orientation == PageOrientation.LandscapeRight)
            {
                // In landscape the track list moves to column 1 and spans both rows, leaving
                // column 0 for the pin and shuffle buttons.
                _MusicList.SetValue(Grid.ColumnProperty, 1);
                _MusicList.SetValue(Grid.ColumnSpanProperty, 1);
                _MusicList.SetValue(Grid.RowProperty, 0);
                _MusicList.SetValue(Grid.RowSpanProperty, 2);


                // The pin and shuffle stack drops to row 1 of column 0 and lays out horizontally,
                // and the two hit rectangles follow it into the same cell.
                _RandomPin.SetValue(Grid.RowProperty, 1);
                _RandomPin.SetValue(Grid.ColumnProperty, 0);
                _RandomPin.Orientation = System.Windows.Controls.Orientation.Horizontal;
                _PinRectangle.SetValue(Grid.RowProperty, 1);
                _PinRectangle.SetValue(Grid.ColumnProperty, 0);
                _ShuffleRectangle.SetValue(Grid.RowProperty, 1);
                _ShuffleRectangle.SetValue(Grid.ColumnProperty, 0);

                _PinRectangle.Margin = new Thickness(-90, 0, 0, 0);
                _PinRectangle.Width = 112;
                appbar_pin_rotated_315.Margin = new Thickness(10, -12, 0, 0);
                appbar_shuffle.Margin = new Thickness(0, 93, 0, 0);
                _ShuffleRectangle.Margin = new Thickness(-100, 0, 0, 0);
                _ShuffleRectangle.Width = 112;

                // The error banner is 800 wide in landscape and 480 in portrait, and the system
                // tray is hidden only in landscape.
                _Error.LayoutRoot.Width = 800;
                SystemTray.IsVisible = false;
            }
            else
            {
                // Portrait restores the list to row 1 across both columns and puts the buttons
                // back in column 1, stacked vertically.
                _MusicList.SetValue(Grid.ColumnProperty, 0);
                _MusicList.SetValue(Grid.ColumnSpanProperty, 2);
                _MusicList.SetValue(Grid.RowProperty, 1);
                _MusicList.SetValue(Grid.RowSpanProperty, 1);

                _RandomPin.SetValue(Grid.RowProperty, 0);
                _RandomPin.SetValue(Grid.ColumnProperty, 1);
                _RandomPin.Orientation = System.Windows.Controls.Orientation.Vertical;
                _PinRectangle.SetValue(Grid.RowProperty, 0);
                _PinRectangle.SetValue(Grid.ColumnProperty, 1);
                _ShuffleRectangle.SetValue(Grid.RowProperty, 0);
                _ShuffleRectangle.SetValue(Grid.ColumnProperty, 1);

                _PinRectangle.Margin = new Thickness(0, -100, 0, 0);
                _PinRectangle.Width = 112;

                _ShuffleRectangle.Margin = new Thickness(0, -300, 0, 0);
                _ShuffleRectangle.Width = 112;

                
                appbar_pin_rotated_315.Margin = new Thickness(0, 0, 0, 0); 
                appbar_shuffle.Margin = new Thickness(0, 100, 0, 0);
                _Error.LayoutRoot.Width = 480;
                SystemTray.IsVisible = true;
                
            }
        }


        private void _RadJList_GroupPickerItemTap(object sender, GroupPickerItemTapEventArgs e)
        {
            // Scans the current groups for one whose key equals the tapped string; for a letter
            // with no rows no group matches and DataItemToNavigate stays unset, so the picker has
            // nowhere to jump.
            foreach (DataGroup group in _RadJList.Groups)
            {
                if (Object.Equals(e.DataItem, group.Key))
                {
                    e.DataItemToNavigate = group;
                    break;
                }
            }
        }


        //override the OnNavigatedTo Event
        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            // Supported orientations are set on every navigation, so a changed AllowLandscape
            // setting takes effect when the user returns to this page.
            base.OnNavigatedTo(e);
            if (settings.AllowLandscape == true)
            {
                SupportedOrientations = SupportedPageOrientation.Portrait | SupportedPageOrientation.Landscape;
            }
            else
            {
                SupportedOrientations = SupportedPageOrientation.Portrait;
            }
            // Loading runs on the first arrival, and again when the page is reached after the
            // error banner was clicked; an ordinary return from a child page keeps the list
            // already shown, because ForwardNavigation is true by then.
            if (!ForwardNavigation || Helpers.ErrorMessageClicked == true)
            {
                // The flag is cleared before reloading so that a later plain back navigation does
                // not trigger another request.
                Helpers.ErrorMessageClicked = false;
                // Shows the loading overlay; ReadMenuCallback hides it again with _HideSorry once
                // a response has been displayed.
                _ShowSorry.Begin();
                
                if (NavigationContext.QueryString.Count > 0)
                {
                    // "id" and "name" are required keys and the indexer throws if either is
                    // missing; "album", "method" and "search" are optional and read inside try
                    // blocks.
                    PageID = NavigationContext.QueryString["id"];


                    PageTitle.Text = HttpUtility.UrlDecode(NavigationContext.QueryString["name"]);

                    try
                    {
                        // A missing album key lands in the catch block; an empty value, which is
                        // what the tap handlers send while StoredArtist is empty, falls back to
                        // the page title the same way.
                        Artist = NavigationContext.QueryString["album"];
                    }
                    catch
                    {
                        Artist = String.Empty;
                    }
                    if (Artist == String.Empty)
                    {
                        Artist = PageTitle.Text;
                    }

                    // Pinned tiles carry method=browse with no search key, so reading "search"
                    // throws and is caught, Mode stays "browse" and the sorry message keeps its
                    // default text.
                    string Mode = String.Empty;

                    try
                    {
                        Mode = NavigationContext.QueryString["method"];
                        string SearchTerm = NavigationContext.QueryString["search"];
                        _SorryMessage.Text = "Searching for " + SearchTerm;
                    }
                    catch
                    {
                    }

                    //Display search results
                    if (Mode == "search")
                    {
                        // The search query is escaped with Uri.EscapeDataString, count comes from
                        // DataStore.TrialAmount, and pfid is added only when ForceGUID is set; a
                        // term of "a b" is sent as q=a%20b.
                        if (settings.ForceGUID == false)
                        {
                            GetMenu = (HttpWebRequest)WebRequest.Create(string.Format("{0}:{1}/medialib/search?q={2}&count={3}&format=didlite", DataStore.SelectedServer.URI, DataStore.SelectedServer.PORT, Uri.EscapeDataString(NavigationContext.QueryString["search"]), DataStore.TrialAmount));
                        }
                        else
                        {
                            GetMenu = (HttpWebRequest)WebRequest.Create(string.Format("{0}:{1}/medialib/search?q={2}&count={3}&format=didlite&pfid={4}", DataStore.SelectedServer.URI, DataStore.SelectedServer.PORT, Uri.EscapeDataString(NavigationContext.QueryString["search"]), DataStore.TrialAmount, settings.ProfileGUID));
                        }
                    }
                    else
                    {
                        if (settings.ForceGUID == false)
                        {
                            // Browse requests insert the id exactly as it arrived in the query
                            // string, after the server URI and port, which are joined with a
                            // colon.
                            GetMenu = (HttpWebRequest)WebRequest.Create(string.Format("{0}:{1}/medialib/browse?id={2}&format=didlite&count={3}", DataStore.SelectedServer.URI, DataStore.SelectedServer.PORT, NavigationContext.QueryString["id"], DataStore.TrialAmount));
                        }
                        else
                        {
                            GetMenu = (HttpWebRequest)WebRequest.Create(string.Format("{0}:{1}/medialib/browse?id={2}&format=didlite&count={3}&pfid={4}", DataStore.SelectedServer.URI, DataStore.SelectedServer.PORT, NavigationContext.QueryString["id"], DataStore.TrialAmount, settings.ProfileGUID));
                        }
                    }

                    // Credentials come from the selected server on every request, so switching
                    // servers takes effect on the next page load.
                    GetMenu.Credentials = new NetworkCredential(DataStore.SelectedServer.LOGINNAME, DataStore.SelectedServer.PASSWORD);
                    // The request object travels as the async state; ReadMenuCallback runs on a
                    // background thread and must marshal every UI change through the Dispatcher.
                    GetMenu.BeginGetResponse(new AsyncCallback(ReadMenuCallback), GetMenu);

                    // Set right after sending, so a return from a child page does not send the
                    // request again.
                    ForwardNavigation = true;

                    // The pin check rebuilds exactly the URI that PinAlbum_Click and PinImage_Tap
                    // give the tile, using the decoded title; ShellTile lookups compare whole
                    // strings, so any difference in order or encoding reads as not pinned.
                    if (DoesPinExist(string.Format("/Pages/BrowsePage.xaml?id={0}&name={1}&method=browse", PageID, PageTitle.Text)))
                    {
                        //it does exist - change the pin icon to show as pinned.
                        IconPath.Fill = Application.Current.Resources["PhoneAccentBrush"] as SolidColorBrush;
                        // IsPinned decides whether PinImage_Tap pins the folder or deletes the
                        // tile.
                        IsPinned = true;
                    }
                    else
                    {
                        //it doesn't exist - change the pin icon to show it as not pinned
                        IsPinned = false;
                    }
                }
                else
                {
                    // A page opened without any query string has nothing to show and goes straight
                    // back.
                    NavigationService.GoBack();
                }
            }
        }



        /// <summary>
        /// Completes the request started in OnNavigatedTo, parses the reply off the UI thread, and
        /// then picks one of four layouts on the UI thread.
        /// </summary>
        private void ReadMenuCallback(IAsyncResult asynchronousResult)
        {
            HttpWebRequest request;

            try
            {
                request = (HttpWebRequest)asynchronousResult.AsyncState;
                // EndGetResponse raises a WebException for connection, HTTP and abort failures;
                // these reach the first catch block below.
                HttpWebResponse myResponse = (HttpWebResponse)request.EndGetResponse(asynchronousResult);
                using (StreamReader httpwebStreamReader = new StreamReader(myResponse.GetResponseStream()))
                {
                    // A new collection replaces the previous field, so lists bound to the old one
                    // keep showing the old rows until they are rebound.
                    ResponseItems = new ObservableCollection<BramevelFolders>();
                    var results = httpwebStreamReader.ReadToEnd();
                    // Malformed XML throws here and is reported through the general catch with the
                    // "can't read" message.
                    XDocument xmlRespEntity = XDocument.Parse(results);
                    // Each DIDL-Lite root contributes its containers first and then its items, so
                    // folders precede files in ResponseItems before any sorting.
                    var MenuItems = xmlRespEntity.Descendants(ns + "DIDL-Lite");

                    foreach (var listItem in MenuItems)
                    {
                        var FolderIDs = listItem.Descendants(ns + "container");
                        foreach (var folder in FolderIDs)
                        {
                            ResponseItems.Add(FolderItem(folder));
                        }
                        var ItemIDs = listItem.Descendants(ns + "item");
                        foreach (var ItemId in ItemIDs)
                        {
                            ResponseItems.Add(FolderItem(ItemId));
                        }
                    }

                    // Every control and list change happens inside this Dispatcher call, because
                    // the callback runs on a background thread.
                    Dispatcher.BeginInvoke(() =>
                    {
                        // CompareItems ignores rows typed container or playlist and rows with no
                        // Type, so a reply mixing tracks with such rows still opens the album
                        // view.
                        if (CompareItems(ResponseItems) == false)                     // THE ITEM IS NOT A SINGLE ALBUM
                        {
                            if (ResponseItems.Count == 0)
                            {
                                // An empty reply shows one placeholder row in the plain list,
                                // shifted left by the negative margin.
                                BramevelFolders DummyInfo = new BramevelFolders();
                                DummyInfo.Name = "No items found";
                                DummyInfo.ICON = "/Images/appbar.cancel.rest.png";
                                DummyInfo.ID = "1223123";
                                ResponseItems.Add(DummyInfo);
                                _DataBox.ItemsSource = ResponseItems;
                                _DataBox.Margin = new Thickness(-88, 0, 0, 0);
                                _DataBox.Visibility = Visibility.Visible;  
                            }
                            else
                            {
                                // More than 45 rows use the grouped jump list and 45 or fewer use
                                // the plain list: 46 rows get jump letters, 45 do not.
                                if (ResponseItems.Count > 45)
                                {
                                    _RadJList.Visibility = Visibility.Visible;
                                    _RadJList.BeginAsyncBalance();
                                    _RadJList.ItemsSource = ResponseItems;




                                    // After binding, the jump list is brought to its first item.
                                    _RadJList.BringIntoView(0);

                                }
                                else
                                {
                                    // The plain list sorts by Name with the default string
                                    // comparer, without the lowercasing and "the " removal that
                                    // the jump list applies.
                                    IOrderedEnumerable<BramevelFolders> SortedSet = ResponseItems.OrderBy(n => n.Name);

                                    _DataBox.Visibility = Visibility.Visible;
                                    _DataBox.ItemsSource = SortedSet;
                                }
                               
                            }
                        }
                        else        // THE ITEM IS A CONTAINER WITH ALL ITEMS IN IT @ THE SAME LEVEL WITH NO SUBLEVELS
                        {
                            if (settings.DownloadMusicArt == true)
                            {
                                // ResponseItems is known to be non-empty and all music here, because
                                // CompareItems needs at least one music item. This makes
                                // ElementAt(0) safe in this branch.
                                downloadartists.TheArtist(ResponseItems.ElementAt<BramevelFolders>(0).Artist, this);
                            }

                            // Artist comes from the first row in server order, not from the first
                            // track after sorting.
                            Artist = ResponseItems.ElementAt<BramevelFolders>(0).Artist;

                            // OrderBy is stable, so tracks with equal numbers keep their server
                            // order; tracks numbered 2, 0 and 1 display as 0, 1, 2, and tracks all
                            // left at 0 stay exactly as the server sent them.
                            IOrderedEnumerable<BramevelFolders> SortedSet = ResponseItems.OrderBy(t => t.TrackNumber);                //sort it & put it in a new collection

                            _RadJList.Visibility = Visibility.Collapsed;
                            _AlbumPage.Visibility = Visibility.Visible;

                            
                            try
                            {
                                // The album art comes from the first track in sorted order and
                                // falls back in three steps: the image cache, then the raw URI,
                                // then the bundled placeholder; a null LargeImage makes the Uri
                                // constructor throw, which also ends at the placeholder.
                                _AlbumImage.Source = ImageCaching.CachingImage.CachedImageURI(Helpers.GetProperURL(SortedSet.ElementAt<BramevelFolders>(0).LargeImage)); 
                            } 
                            catch
                            {
                                //try and load the image straight from the URI, just incase its a remote image
                                try
                                {
                                    _AlbumImage.Source = new BitmapImage(new Uri(SortedSet.ElementAt<BramevelFolders>(0).LargeImage, UriKind.RelativeOrAbsolute));
                                }
                                catch
                                {
                                    _AlbumImage.Source = new BitmapImage(new Uri("/Images/PlaceHolders/Music.png", UriKind.RelativeOrAbsolute));              // default to Bramevel "No Image" icon
                                }
                            }
                            

                            // UpdateLayout forces the bound list to lay out straight away instead
                            // of on the next layout pass.
                            _MusicList.ItemsSource = SortedSet;
                            _MusicList.UpdateLayout();

                        }
                        // Hides the loading overlay on every successful path. After a failure the
                        // overlay stays up and the error banner expands instead.
                        _HideSorry.Begin();
                    });
                }

            }

            catch (WebException ex)
            {

                // RequestCanceled is what GetMenu.Abort in OnBackKeyPress produces, so leaving the
                // page never raises the banner; every other web failure expands it.
                if (ex.Status != WebExceptionStatus.RequestCanceled)
                {
                    Dispatcher.BeginInvoke(() =>
                    {
                        // The banner is expanded from inside the Dispatcher call because this
                        // catch block runs on the background thread.
                        _Error._Action.Text = "Can't connect to server.\nClick to choose new one";
                        _Error.Expand.Begin();
                    });
                }
            }
            catch (Exception)
            {
                // A reply that is not DIDL-Lite, or an entry without title or id, fails the page
                // the same way instead of ending the app on this background thread.
                Dispatcher.BeginInvoke(() =>
                {
                    _Error._Action.Text = "Can't read the server's reply.\nClick to choose new one";
                    _Error.Expand.Begin();
                });
            }
        }

      


        

        /// <summary>
        /// Maps one DIDL-Lite container or item element to an BramevelFolders. Title, id and
        /// parentID are required and throw if they are missing. Every later field is best-effort,
        /// and a failure there leaves that field and the ones after it unset.
        /// </summary>
        public BramevelFolders FolderItem(XElement element)
        {
            BramevelFolders NewFolder = new BramevelFolders();
            // A missing title, id or parentID throws out of FolderItem into ReadMenuCallback's
            // general catch, so a single malformed entry fails the whole reply rather than just
            // that row.
            NewFolder.Name = HttpUtility.UrlDecode(element.Element(dc + "title").Value);
            NewFolder.ID = element.Attribute("id").Value;
            NewFolder.Parent = element.Attribute("parentID").Value;
            try
            {
                // A missing or non-numeric childCount gives 0.
                NewFolder.ChildrenCount = Int32.Parse(element.Attribute("childCount").Value);
            }
            catch
            {
                NewFolder.ChildrenCount = 0;
            }
            try
            {
                // The icon is optional: a missing upnp:icon element leaves it empty, and the class
                // is still read.
                NewFolder.ICON = Helpers.CleanURL((string)element.Element(upnp + "icon"));
                // Each branch reads upnp:class again; a class not listed here, such as an album
                // container, leaves Type unset, and the tap handlers then treat the row like a
                // folder and open it as a child page.
                if (element.Element(upnp + "class").Value == "object.container")
                {
                    NewFolder.Type = "container";
                    // The local icon paths keep a literal {0} slot; nothing in this page fills it
                    // in.
                    NewFolder.ICON = "/Images/ItemDescriptors/{0}/folder.png";
                }
                else if (element.Element(upnp + "class").Value == "object.container.playlistContainer")
                {
                    NewFolder.Type = "playlist";
                }
                else if (element.Element(upnp + "class").Value == "object.container.storageFolder" || element.Element(upnp + "class").Value == "object.container.genre.musicGenre")
                {
                    NewFolder.Type = "folder";
                    NewFolder.ICON = "/Images/ItemDescriptors/{0}/folder.png";
                }
                else if (element.Element(upnp + "class").Value == "object.container.person.musicArtist")
                {
                    NewFolder.Type = "folder";
                    NewFolder.ICON = "/Images/ItemDescriptors/{0}/person.png";
                }
                else if (element.Element(upnp + "class").Value == "object.item.audioItem.musicTrack")
                {
                    NewFolder.Type = "music";

                    try
                    {
                        // All the track fields share one try block: a track without albumArtURI
                        // also skips Album, Artist and TrackNumber, which then keep whatever
                        // BramevelFolders starts them with.
                        NewFolder.LargeImage = Helpers.CleanURL(element.Element(upnp + "albumArtURI").Value);
                        NewFolder.ICON = Helpers.CleanURL(element.Element(upnp + "albumArtURI").Value);
                        NewFolder.Album = element.Element(upnp + "album").Value;
                        NewFolder.Artist = element.Element(upnp + "artist").Value;
                        int ParsedTrackNumber = 0;
                        // Track numbers that are not plain integers, such as "3/12", fail TryParse
                        // and become 0, so they sort ahead of the numbered tracks.
                        bool res = int.TryParse(element.Element(upnp + "originalTrackNumber").Value, out ParsedTrackNumber);
                        if (res == true)
                        {
                            NewFolder.TrackNumber = ParsedTrackNumber;
                        }
                        else
                        {
                            NewFolder.TrackNumber = 0;
                        }
                    }
                    catch
                    {
                    }
                   
                }
                else if (element.Element(upnp + "class").Value == "object.item.videoItem")
                {
                    NewFolder.Type = "video";
                    // A video whose upnp:icon contains "videosmall.png" gets the bundled video
                    // icon; any other icon URL is kept.
                    if (NewFolder.ICON.Contains("videosmall.png"))
                    {
                        NewFolder.ICON = "/Images/ItemDescriptors/{0}/video.png";
                    }
                }
                else if (element.Element(upnp + "class").Value == "object.item.imageItem.photo")
                {
                    NewFolder.Type = "photo";
                }
                else if (element.Element(upnp + "class").Value == "object.item.videoItem.videoBroadcast")
                {
                    NewFolder.Type = "video";
                }
                else if (element.Element(upnp + "class").Value == "object.item.audioItem.audioBroadcast")
                {
                    NewFolder.Type = "streamingaudio";
                    NewFolder.ICON = "/Images/ItemDescriptors/{0}/streamingaudio.png";
                }


                // URL is taken from the first res element; when res is missing this throws, and
                // the outer catch leaves URL and the fields after it unset.
                NewFolder.URL = Helpers.CleanURL(element.Element(ns + "res").Value);
                try
                {
                    // TimeSpan.Parse only validates the duration; if it fails, Duration,
                    // Resolution and Size all stay unset. Stripping ".000" turns "0:03:25.000"
                    // into "0:03:25".
                    TimeSpan CheckTime = TimeSpan.Parse(element.Element(ns + "res").Attribute("duration").Value);
                    NewFolder.Duration = element.Element(ns + "res").Attribute("duration").Value.Replace(".000", "");
                    // Resolution is read before Size, so an entry with no resolution attribute
                    // also gets no Size, and _DownloadItem_Click then treats it as a large file.
                    NewFolder.Resolution = element.Element(ns + "res").Attribute("resolution").Value;
                    // Integer division by 1024 and then by 1000: 5,242,880 bytes gives 5120 and
                    // then 5, shown as "5 mb". A size above Int32.MaxValue fails to parse and
                    // leaves Size unset.
                    var SizeValue = (Int32.Parse(element.Element(ns + "res").Attribute("size").Value) / 1024) / 1000;
                    NewFolder.Size = SizeValue.ToString() + " mb";
                }
                catch { }
            }
            catch (Exception)
            {
                

            }
            return NewFolder;
        }


        /// <summary>
        /// Handles taps on Grid or Canvas item templates. Unlike _RadJList_ItemTap and
        /// ListItemTap_Tap, it does not check DontNavigate.
        /// </summary>
        private void GestureListener_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            // Taps are ignored while the jump list's group picker is open.
            if (_RadJList.IsGroupPickerOpen == false)
            {
                // A fresh guid makes each child page URI distinct, even when the same folder is
                // opened twice.
                var guid = Guid.NewGuid();
                BramevelFolders Folder = new BramevelFolders();

                Grid grid = new Grid();                                         // either I changed a grid 
                grid = sender as Grid;
                if (grid == null)                                               // or a canvas
                {
                    Canvas can = sender as Canvas;
                    Folder = can.DataContext as BramevelFolders;
                    // The tapped element becomes the continuum animation target for the page
                    // transition.
                    this.SetValue(RadContinuumAnimation.ContinuumElementProperty, can);     // Array of background items to animate. Must be set after the InitilizeComponent as the property is 
                                                                                            // not defined until then
                }
                else
                {
                    Folder = grid.DataContext as BramevelFolders;
                    this.SetValue(RadContinuumAnimation.ContinuumElementProperty, grid);     // Array of background items to animate. Must be set after the InitilizeComponent as the property is 
                    // not defined until then
                }


                // StoredArtist is set only by _PlayItemTap_Tap; until then it is empty and Album is
                // left as the server gave it.
                if (StoredArtist != String.Empty)
                {
                    // Once StoredArtist is set, it overwrites Album on every row tapped
                    // afterwards, including rows that belong to other albums.
                    Folder.Album = StoredArtist;
                }

                if (Folder.ID != string.Empty || Folder.ID != null)
                {
                    // Rows that are not video, music, photo or streamingaudio, meaning container,
                    // folder, playlist or unset, open another BrowsePage for their id, passing
                    // StoredArtist as the album key.
                    if (Folder.Type != "video" && Folder.Type != "music" && Folder.Type != "photo" && Folder.Type != "streamingaudio")
                    {
                        if (StoredArtist != String.Empty)
                        {
                            Folder.Album = StoredArtist;
                        }
                        NavigationService.Navigate(new Uri(string.Format("/Pages/BrowsePage.xaml?id={0}&guid={1}&name={2}&album={3}", Folder.ID, guid, HttpUtility.UrlEncode(Folder.Name), StoredArtist), UriKind.RelativeOrAbsolute));    
                    }
                }

                if (Folder.Type == "music")
                {
                    // A track is recorded through Helpers.CreateStandaloneRecentItem with its
                    // shuffle flag as "True" or "False", and the play screen opens without a
                    // random parameter.
                    Helpers.CreateStandaloneRecentItem(Folder, 1, 1, ShuffleMe.ToString());
                    NavigationService.Navigate(new Uri("/Pages/MusicPlayscreen.xaml", UriKind.RelativeOrAbsolute));
                }

                if (Folder.Type == "streamingaudio")
                {
                    // The placeholder image is written onto the row object itself, so it is still
                    // there if the same row is tapped again.
                    Folder.LargeImage = "/Images/PlaceHolders/streaming.png";
                    Helpers.CreateStandaloneRecentItem(Folder, 1, 4, string.Empty);
                    NavigationService.Navigate(new Uri("/Pages/MusicPlayscreen.xaml", UriKind.RelativeOrAbsolute));
                }

                if (Folder.Type == "video")
                {
                    Helpers.CreateStandaloneRecentItem(Folder, 1, 2, string.Empty);

                    // The in-app player receives the URL and name escaped as query values;
                    // otherwise the system launcher is used.
                    if (settings.UseCustomVideoPortal == true)
                    {
                        NavigationService.Navigate(new Uri(string.Format("/Pages/VideoPlayer.xaml?uri={0}&name={1}", Uri.EscapeDataString(Folder.URL), Uri.EscapeDataString(Folder.Name)), UriKind.RelativeOrAbsolute));
                    }
                    else
                    {
                        //check for background audio here, ans stop it
                        try
                        {
                            // Background audio is stopped before the system player starts; any
                            // failure while doing so is ignored.
                            BackgroundAudioPlayer.Instance.Track = null;
                            BackgroundAudioPlayer.Instance.Close();
                        }
                        catch
                        {
                        }

                        MediaPlayerLauncher lchr = new MediaPlayerLauncher();
                        if (Folder.URL.Contains("http://") == false) { lchr.Media = new Uri(Helpers.RecombineURL(Folder.URL), UriKind.RelativeOrAbsolute); } else { lchr.Media = new Uri(Folder.URL, UriKind.RelativeOrAbsolute); }
                        lchr.Show();
                    }

                    
                }

                if (Folder.Type == "photo")
                {
                    Helpers.CreateStandaloneRecentItem(Folder, 1, 3, string.Empty);
                    // The picture viewer receives just this photo's URL and name, not the rest of
                    // the folder.
                    NavigationService.Navigate((new Uri(string.Format("/Pages/pictures.xaml?uri={0}&name={1}", Uri.EscapeDataString(Folder.URL), Uri.EscapeDataString(Folder.Name)), UriKind.RelativeOrAbsolute)));
                }
            }
             
        }


        /// <summary>
        /// True only when there is at least one music row and no folder, video, streamingaudio or
        /// photo rows: {music, music, playlist} gives true, {music, folder} gives false, and an
        /// empty list gives false.
        /// </summary>
        private bool CompareItems(ObservableCollection<BramevelFolders> items)
        {
            var MusicItems = from BramevelFolders item in items where item.Type == "music" select item;
            var FolderItems = from BramevelFolders item in items where item.Type == "folder" select item;
            var VideoItems = from BramevelFolders item in items where item.Type == "video" select item;
            var AudioItems = from BramevelFolders item in items where item.Type == "streamingaudio" select item;
            var PhotoItems = from BramevelFolders item in items where item.Type == "photo" select item;

            if (MusicItems.Count() > 0 && FolderItems.Count() == 0 && VideoItems.Count() == 0 && AudioItems.Count() == 0 && PhotoItems.Count() == 0)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private void _AlphaTap_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            
        }

        /// <summary>
        /// Plays the whole folder: the rows are copied into Helpers.AlbumStore, a playlist recent
        /// item is recorded, and the play screen is opened with the shuffle flag.
        /// </summary>
        private void _PlayTap_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            this.SetValue(RadTileAnimation.ContainerToAnimateProperty, _MusicList);

            if (Helpers.AlbumStore == null)
            {
                Helpers.AlbumStore = new ObservableCollection<BramevelFolders>();
            }

            // RandCollection shuffles only while ShuffleMe is on; otherwise it copies the rows in
            // track order.
            Helpers.AlbumStore = RandCollection(ResponseItems);          // randomize the collection 

            string RecentItem;

            try
            {
                // An empty store makes ElementAt throw, and the recent item is then titled
                // "playlist"; a first row whose Album is null gives a null title instead.
                RecentItem = Helpers.AlbumStore.ElementAt(0).Album;
            }
            catch
            {
                RecentItem = "playlist";
            }

            Helpers.CreatePlaylistRecentItem(Helpers.AlbumStore.Count, 7, RecentItem, ShuffleMe.ToString()); //create a playlist recent item   

            // ShuffleMe formats as "True" or "False" in the random parameter.
            NavigationService.Navigate((new Uri(string.Format("/Pages/MusicPlayscreen.xaml?random={0}", ShuffleMe), UriKind.RelativeOrAbsolute)));

        }



        protected override void OnBackKeyPress(System.ComponentModel.CancelEventArgs e)
        {
            base.OnBackKeyPress(e);
            // Aborting completes the pending request with RequestCanceled, which ReadMenuCallback
            // ignores, so no error banner shows while the page is leaving.
            GetMenu.Abort();
        }

        /// <summary>
        /// Handles the play button on a track image. The first press on this page stores that
        /// track's Album in StoredArtist; later presses keep the first value for the life of the
        /// page instance.
        /// </summary>
        private void _PlayItemTap_Tap(object sender, Microsoft.Phone.Controls.GestureEventArgs e)
        {
            if (_RadJList.IsGroupPickerOpen == false)
            {
                this.SetValue(RadTileAnimation.ContainerToAnimateProperty, _MusicList);


                Guid guid = Guid.NewGuid();
                BramevelFolders Folder = new BramevelFolders();



                Image img = new Image();
                img = sender as Image;
                // The sender must be the Image whose DataContext is the track row.
                Folder = img.DataContext as BramevelFolders;

                if (StoredArtist == String.Empty)
                {
                    StoredArtist = Folder.Album;
                }

                
                Helpers.CreateStandaloneRecentItem(Folder, 1, 1, ShuffleMe.ToString());
                NavigationService.Navigate(new Uri(string.Format("/Pages/MusicPlayscreen.xaml?random={0}", ShuffleMe), UriKind.RelativeOrAbsolute));

            }

        }

        /// <summary>
        /// Handles jump list item taps; these are suppressed while a context menu is open
        /// (DontNavigate) or while the group picker is showing.
        /// </summary>
        private void _RadJList_ItemTap(object sender, ListBoxItemTapEventArgs e)
        {
            if (_RadJList.IsGroupPickerOpen == false && DontNavigate == false)
            {
                var guid = Guid.NewGuid();
                BramevelFolders Folder = e.Item.DataContext as BramevelFolders;

                // The tapped list item becomes the continuum animation target for the transition.
                this.SetValue(RadContinuumAnimation.ContinuumElementProperty, e.Item);     // Array of background items to animate. Must be set after the InitilizeComponent as the property is 
                                                                                        // not defined until then

                if (StoredArtist != String.Empty)
                {
                    Folder.Album = StoredArtist;
                }

                if (Folder.ID != string.Empty || Folder.ID != null)
                {
                    if (Folder.Type != "video" && Folder.Type != "music" && Folder.Type != "photo" && Folder.Type != "streamingaudio")
                    {
                        if (StoredArtist != String.Empty)
                        {
                            Folder.Album = StoredArtist;
                        }
                        NavigationService.Navigate(new Uri(string.Format("/Pages/BrowsePage.xaml?id={0}&guid={1}&name={2}&album={3}", Folder.ID, guid, HttpUtility.UrlEncode(Folder.Name), StoredArtist), UriKind.RelativeOrAbsolute));    
                    }
                }

                if (Folder.Type == "music")
                {
                    Helpers.CreateStandaloneRecentItem(Folder, 1, 1, ShuffleMe.ToString());
                    // Unlike the other two tap handlers, this one passes the shuffle flag to the
                    // play screen as a random parameter.
                    NavigationService.Navigate(new Uri(string.Format("/Pages/MusicPlayscreen.xaml?random={0}", ShuffleMe), UriKind.RelativeOrAbsolute));
                }

                if (Folder.Type == "streamingaudio")
                {
                    Folder.LargeImage = "/Images/PlaceHolders/streaming.png";
                    Helpers.CreateStandaloneRecentItem(Folder, 1, 4, string.Empty);
                    NavigationService.Navigate(new Uri("/Pages/MusicPlayscreen.xaml", UriKind.RelativeOrAbsolute));
                }

                if (Folder.Type == "video")
                {
                    Helpers.CreateStandaloneRecentItem(Folder, 1, 2, string.Empty);

                    //use custom player or native player....
                    if (settings.UseCustomVideoPortal == true)
                    {
                        NavigationService.Navigate(new Uri(string.Format("/Pages/VideoPlayer.xaml?uri={0}&name={1}", Uri.EscapeDataString(Folder.URL), Uri.EscapeDataString(Folder.Name)), UriKind.RelativeOrAbsolute));
                    }
                    else
                    {
                        MediaPlayerLauncher lchr = new MediaPlayerLauncher();
                        if (Folder.URL.Contains("http://") == false) { lchr.Media = new Uri(Helpers.RecombineURL(Folder.URL), UriKind.RelativeOrAbsolute); } else { lchr.Media = new Uri(Folder.URL, UriKind.RelativeOrAbsolute); }
                        lchr.Show();
                    }
                }

                if (Folder.Type == "photo")
                {
                    // Photo taps hand the whole folder to the viewer with the tapped index.
                    // AlbumStore must be the same ResponseItems instance so the index lines up. The recent
                    // item keeps only this photo, so its tag is empty (its index 0).
                    Helpers.CreateStandaloneRecentItem(Folder, 1, 3, string.Empty);


                    if (Helpers.AlbumStore == null)
                    {
                        Helpers.AlbumStore = new ObservableCollection<BramevelFolders>();
                    }

                    // The viewer indexes AlbumStore with the row's position in ResponseItems, so
                    // both names must refer to the same collection instance at this point.
                    Helpers.AlbumStore = ResponseItems;

                    NavigationService.Navigate((new Uri(string.Format("/Pages/pictures.xaml?uri={0}&name={1}", Uri.EscapeDataString(Helpers.AlbumStore[ResponseItems.IndexOf(Folder)].URL), Uri.EscapeDataString(Helpers.AlbumStore[ResponseItems.IndexOf(Folder)].Name)), UriKind.RelativeOrAbsolute)));
                }
            }
            
        }

        /// <summary>
        /// Pins the current folder as a start tile, or updates the tile if one already exists;
        /// unlike PinImage_Tap it never unpins.
        /// </summary>
        private void PinAlbum_Click(object sender, RoutedEventArgs e)
        {

            if (Helpers.AlbumStore == null)
            {
                Helpers.AlbumStore = new ObservableCollection<BramevelFolders>();
            }

            // AlbumStore is pointed at this folder's rows before the tile is built.
            Helpers.AlbumStore = ResponseItems;

            StandardTileData NewTileData;

            NewTileData = new StandardTileData();

            // Both faces are 173 by 173 pixels, matching the size passed to SaveJpeg below.
            WriteableBitmap FrontBitmap = new WriteableBitmap(173, 173);

            WriteableBitmap BackBitmap = new WriteableBitmap(173, 173);



            // Tile images have to live under /Shared/ShellContent in isolated storage and are
            // referenced with the isostore: scheme; fresh guids give every pin its own files.
            string FrontImageName = string.Format("/Shared/ShellContent/{0}.jpg", Guid.NewGuid());
            string FrontPinnedURI = string.Format("isostore:{0}", FrontImageName);

            string BackImageName = string.Format("/Shared/ShellContent/{0}_back.jpg", Guid.NewGuid());
            string BackPinnedURI = string.Format("isostore:{0}", BackImageName);

            // ResponseItems must be non-empty here, because the first track supplies both the artwork and
            // the back title.
            IOrderedEnumerable<BramevelFolders> SortedSet = ResponseItems.OrderBy(n => n.TrackNumber);


            Image Image_Front = new Image();
            Image_Front.Width = 173;
            Image_Front.Height = 173;
            Image_Front.Stretch = Stretch.Fill;
            Image_Front.Source = ImageCaching.CachingImage.CachedImageURI(Helpers.GetProperURL(SortedSet.ElementAt<BramevelFolders>(0).LargeImage));       // Would be Folder.Icon

            Image Image_Back = new Image();
            Image_Back.Width = 173;
            Image_Back.Height = 173;
            // The back face repeats the same art at 30 percent opacity.
            Image_Back.Opacity = .3;
            Image_Back.Stretch = Stretch.Fill;
            Image_Back.Source = ImageCaching.CachingImage.CachedImageURI(Helpers.GetProperURL(SortedSet.ElementAt<BramevelFolders>(0).LargeImage));       // Would be Folder.Icon

            Image Image_AppIcon = new Image();
            Image_AppIcon.Width = 50;
            Image_AppIcon.Height = 50;
            Image_AppIcon.Source = new BitmapImage(new Uri("/ApplicationIcon.png", UriKind.Relative));

            TextBlock AppName = new TextBlock();
            AppName.Text = PageTitle.Text;
            AppName.FontSize = 26;
            AppName.Foreground = new SolidColorBrush(Colors.White);
            AppName.Width = 155;
            AppName.Height = 70;
            AppName.TextWrapping = TextWrapping.Wrap;
            AppName.VerticalAlignment = VerticalAlignment.Top;



            using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Both files are created before anything is rendered, and each stream is closed
                // right after its JPEG is written.
                IsolatedStorageFileStream FrontStream = isoStore.CreateFile(FrontImageName);
                IsolatedStorageFileStream BackStream = isoStore.CreateFile(BackImageName);


                FrontBitmap.Render(Image_Front, null);

                FrontBitmap.Invalidate();

                // The arguments are target stream, width, height, orientation 0 and quality 100.
                FrontBitmap.SaveJpeg(FrontStream, 173, 173, 0, 100);

                FrontStream.Close();



                BackBitmap.Render(Image_Back, null);

                BackBitmap.Invalidate();

                BackBitmap.SaveJpeg(BackStream, 173, 173, 0, 100);

                BackStream.Close();


            }


            NewTileData.Title = string.Empty;
            NewTileData.BackBackgroundImage = new Uri(BackPinnedURI, UriKind.Absolute);
            NewTileData.BackgroundImage = new Uri(FrontPinnedURI, UriKind.Absolute);
            NewTileData.BackContent = PageTitle.Text;
            NewTileData.BackTitle = SortedSet.FirstOrDefault().Artist;

            // Uses the same id, name and method=browse shape that OnNavigatedTo checks, so the pin
            // icon shows as pinned the next time this folder opens.
            Uri PageToGo = new Uri(string.Format("/Pages/BrowsePage.xaml?id={0}&name={1}&method=browse", PageID, PageTitle.Text), UriKind.Relative);


            // A relative Uri's ToString returns its original string, so this whole-string match
            // lines up with DoesPinExist.
            var ExistingTile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString() == PageToGo.ToString());

           
            if ((null != ExistingTile))
            {
                // Update the Application Tile
                ExistingTile.Update(NewTileData);
            }
            else
            {
                // Create the Application Tile
                ShellTile.Create(PageToGo, NewTileData);
            }

            // The local pin state and icon are updated straight away, since the tile now exists.
            IsPinned = true;
            IconPath.Fill = Application.Current.Resources["PhoneAccentBrush"] as SolidColorBrush;
        }

        /// <summary>
        /// Queues a background download of the row that owns the context menu, then opens the local
        /// files page on its second pivot.
        /// </summary>
        private void _DownloadItem_Click(object sender, RoutedEventArgs e)
        {
            MenuItem menuItem = sender as MenuItem;
            ContextMenu contextMenu = menuItem.Parent as ContextMenu;
            BramevelFolders Folder = contextMenu.DataContext as BramevelFolders;

            using (IsolatedStorageFile _store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Background transfers download under /Shared/Transfers, so the folder is created
                // first when it is missing; /Shared/videos is created alongside it.
                if(!_store.DirectoryExists("/Shared/Transfers"))
                    _store.CreateDirectory("/Shared/Transfers");

                if (!_store.DirectoryExists("/Shared/videos"))
                    _store.CreateDirectory("/Shared/videos");
            }

           int requestsCount = BackgroundTransferService.Requests.Count();
            // Requests already queued by this app are counted, and a new one is refused once five
            // or more are present.
            if(requestsCount >= 5)
            {
                MessageBox.Show("The maximum number of background file transfer requests for this application has been exceeded. ");
            }
            else
            {
                string Filename = Folder.Name;

            // The server URL is normalised by Helpers.GetProperURL and then escaped as a URI
            // string.
            Uri downloadFileUri = new Uri(Uri.EscapeUriString(Helpers.GetProperURL(Folder.URL)), UriKind.RelativeOrAbsolute);

            BackgroundTransferRequest transferRequest = new BackgroundTransferRequest(downloadFileUri);
            transferRequest.Method = "GET";
            // The extension is everything from the last dot of the full URI onward: ".../song.mp3"
            // gives ".mp3", and ".../song.mp3?x=1" gives ".mp3?x=1".
            string Extension = downloadFileUri.ToString().Substring(downloadFileUri.ToString().LastIndexOf("."));
            // Only the text after the last '/' of the name is kept; a name with no '/' is kept
            // whole. "Live/Track 1" with ".mp3" becomes Shared/Transfers/Track 1.mp3.
            string FilenameWithExtension = Filename.Substring(Filename.LastIndexOf("/") + 1);
            Uri downloadUri = new Uri("Shared/Transfers/" + FilenameWithExtension+Extension, UriKind.RelativeOrAbsolute);

            transferRequest.DownloadLocation = downloadUri;
            // The tag keeps the full name, slashes included, plus the extension.
            transferRequest.Tag = Folder.Name + Extension;

            // 101 stands for "too big" when Size cannot be split, for example when it is null; if
            // TryParse fails on text such as "abc mb", it sets SizeInMb to 0 instead.
            int SizeInMb = 101;
            
            try
            {
                string[] Parts = Folder.Size.Split(' ');
                int.TryParse(Parts[0],out SizeInMb);
            }
            catch
            {
                SizeInMb = 101;
            }

           
                // Files under 90 MB follow the user's cellular and battery settings, and with
                // neither setting on the preferences are left at their default; 90 MB or more, or
                // an unknown size, gets None, which limits the transfer to Wi-Fi and external
                // power. For example, "45 mb" with both settings on gives AllowCellularAndBattery,
                // while "120 mb" gives None.
                if (SizeInMb < 90)
                {
                    if (settings.Download3g == true && settings.DownloadBattery == true)
                    {
                        transferRequest.TransferPreferences = TransferPreferences.AllowCellularAndBattery;
                    }
                    else if (settings.Download3g == true)
                    {
                        transferRequest.TransferPreferences = TransferPreferences.AllowCellular;
                    }
                    else if (settings.DownloadBattery == true)
                    {
                        transferRequest.TransferPreferences = TransferPreferences.AllowBattery;
                    }

                }
                else
                {
                    transferRequest.TransferPreferences = TransferPreferences.None;
                }
            
            



            try
            {
                // The page changes only after the request was accepted; if Add throws, a message
                // is shown and the user stays on this page.
                BackgroundTransferService.Add(transferRequest);
                NavigationService.Navigate(new Uri("/Pages/LocalFiles.xaml?pivot=1", UriKind.RelativeOrAbsolute));
            }

            catch (InvalidOperationException ex)
            {
                MessageBox.Show("Unable to add background transfer request. " + ex.Message);
            }
            catch (Exception)
            {

                MessageBox.Show("Unable to add background transfer request.");
            }

        }
          
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            // While a context menu is open, the item tap handlers that check DontNavigate do
            // nothing, so a long press does not also open the row.
            DontNavigate = true;
        }

        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            DontNavigate = false;
        }

        private void _Home_Click(object sender, EventArgs e)
        {
            // Returns to the main pivot page with home=true.
            NavigationService.Navigate(new Uri("/PivotPage1.xaml?home=true", UriKind.RelativeOrAbsolute));
        }

        /// <summary>
        /// Toggles the pin: an unpinned folder gets the same tile that PinAlbum_Click builds, and a
        /// pinned one has its tile deleted.
        /// </summary>
        private void PinImage_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (Helpers.AlbumStore == null)
            {
                Helpers.AlbumStore = new ObservableCollection<BramevelFolders>();
            }

            Helpers.AlbumStore = ResponseItems;

            // Compared as a plain string against each tile's NavigationUri, this matches the check
            // in OnNavigatedTo and the URI used by PinAlbum_Click.
            string PageToGo = string.Format("/Pages/BrowsePage.xaml?id={0}&name={1}&method=browse", PageID, PageTitle.Text);

            if (IsPinned == false)
            {
                // start adding the item
                StandardTileData NewTileData;

                NewTileData = new StandardTileData();

                WriteableBitmap FrontBitmap = new WriteableBitmap(173, 173);

                WriteableBitmap BackBitmap = new WriteableBitmap(173, 173);



                string FrontImageName = string.Format("/Shared/ShellContent/{0}.jpg", Guid.NewGuid());
                string FrontPinnedURI = string.Format("isostore:{0}", FrontImageName);

                string BackImageName = string.Format("/Shared/ShellContent/{0}_back.jpg", Guid.NewGuid());
                string BackPinnedURI = string.Format("isostore:{0}", BackImageName);

                // As in PinAlbum_Click, the lowest-numbered track supplies the artwork and the
                // back title, so the folder must have at least one row.
                IOrderedEnumerable<BramevelFolders> SortedSet = ResponseItems.OrderBy(n => n.TrackNumber);


                Image Image_Front = new Image();
                Image_Front.Width = 173;
                Image_Front.Height = 173;
                Image_Front.Stretch = Stretch.Fill;
                Image_Front.Source = ImageCaching.CachingImage.CachedImageURI(Helpers.GetProperURL(SortedSet.ElementAt<BramevelFolders>(0).LargeImage));       // Would be Folder.Icon

                Image Image_Back = new Image();
                Image_Back.Width = 173;
                Image_Back.Height = 173;
                Image_Back.Opacity = .3;
                Image_Back.Stretch = Stretch.Fill;


                Image_Back.Source = ImageCaching.CachingImage.CachedImageURI(Helpers.GetProperURL(SortedSet.ElementAt<BramevelFolders>(0).LargeImage));       // Would be Folder.Icon

                Image Image_AppIcon = new Image();
                Image_AppIcon.Width = 50;
                Image_AppIcon.Height = 50;
                Image_AppIcon.Source = new BitmapImage(new Uri("/ApplicationIcon.png", UriKind.Relative));          


                TextBlock AppName = new TextBlock();
                AppName.Text = PageTitle.Text;
                AppName.FontSize = 26;
               
                AppName.Foreground = new SolidColorBrush(Colors.White);
                AppName.Width = 155;
                AppName.Height = 70;
                AppName.TextWrapping = TextWrapping.Wrap;
                AppName.VerticalAlignment = VerticalAlignment.Top;




                using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    IsolatedStorageFileStream FrontStream = isoStore.CreateFile(FrontImageName);
                    IsolatedStorageFileStream BackStream = isoStore.CreateFile(BackImageName);


                    FrontBitmap.Render(Image_Front, null);

                    FrontBitmap.Invalidate();

                    FrontBitmap.SaveJpeg(FrontStream, 173, 173, 0, 100);

                    FrontStream.Close();



                    BackBitmap.Render(Image_Back, null);

                    BackBitmap.Invalidate();

                    BackBitmap.SaveJpeg(BackStream, 173, 173, 0, 100);

                    BackStream.Close();


                }


                NewTileData.Title = string.Empty;
                NewTileData.BackBackgroundImage = new Uri(BackPinnedURI, UriKind.Absolute);
                NewTileData.BackgroundImage = new Uri(FrontPinnedURI, UriKind.Absolute);
                NewTileData.BackContent = PageTitle.Text;
                NewTileData.BackTitle = SortedSet.FirstOrDefault().Artist;

                Uri PageToSetup = new Uri(PageToGo, UriKind.Relative);


                var ExistingTile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString() == PageToGo);

                if ((null != ExistingTile))
                {
                    // Update the Application Tile
                    ExistingTile.Update(NewTileData);
                }
                else
                {
                    // Create the Application Tile
                    ShellTile.Create(PageToSetup, NewTileData);
                }



                // IsPinned and the accent fill flip only on this branch; the unpin branch leaves
                // both to DeleteExistingPin.
                IsPinned = true;



                IconPath.Fill = Application.Current.Resources["PhoneAccentBrush"] as SolidColorBrush;
            }
            else
            {
                // DeleteExistingPin resets IsPinned and the icon only when the tile was actually
                // found.
                DeleteExistingPin(PageToGo);
            }

        }

        /// <summary>
        /// Flips ShuffleMe, which starts false on every new page instance; RandCollection and the
        /// play and recent-item calls read it.
        /// </summary>
        private void appbar_shuffle_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (ShuffleMe == true)
            {
                ShuffleMe = false;
       
                

                // Both parts of the shuffle icon use the foreground colour when off and the accent
                // colour when on.
                Path.Fill = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;
                Path_0.Fill = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;
                
            }
            else
            {
                ShuffleMe = true;
               

                Path.Fill = Application.Current.Resources["PhoneAccentBrush"] as SolidColorBrush;
                Path_0.Fill = Application.Current.Resources["PhoneAccentBrush"] as SolidColorBrush;
            }
        }



        /// <summary>
        /// Returns a new collection that holds the same row objects, shuffled while ShuffleMe is on
        /// and otherwise stable-sorted by track number, so the rows in ResponseItems keep their own
        /// order.
        /// </summary>
        public ObservableCollection<BramevelFolders> RandCollection(ObservableCollection<BramevelFolders> UnsortedCollection)
        {
            IEnumerable<BramevelFolders> SortedColl = null;
            if (ShuffleMe == true)
            {
                SortedColl = UnsortedCollection.Shuffle();
            }
            else
            {
                SortedColl = UnsortedCollection.OrderBy(n => n.TrackNumber);
            }

            ObservableCollection<BramevelFolders> NewCollection = new ObservableCollection<BramevelFolders>();


            foreach (BramevelFolders item in SortedColl)
            {
                NewCollection.Add(item);
            }


            return NewCollection;
        }


        /// <summary>
        /// Static and side-effect free: it reports whether any active tile's NavigationUri string
        /// equals PageURI exactly.
        /// </summary>
        private static bool DoesPinExist(string PageURI)
        {
            // Find out if the Shell Tile has already been created. 
            // for more information please refer to MSND documentation.




            var pinnedTile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString() == PageURI);
            if (pinnedTile == null)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes the matching tile and resets the pin state and icon; if no tile matches,
        /// IsPinned stays true and the user is asked to remove the tile by hand.
        /// </summary>
        private void DeleteExistingPin(string PageURI)
        {
            // Find out if the Shell Tile has already been created. 
            // for more information please refer to MSND documentation.

            //find the correct pin to delete
            var pinnedTile = ShellTile.ActiveTiles.FirstOrDefault(x => x.NavigationUri.ToString() == PageURI);
            if (pinnedTile != null)
            {
                //found existing pin - delete it!
                pinnedTile.Delete();
                IsPinned = false;
                IconPath.Fill = Application.Current.Resources["PhoneForegroundBrush"] as SolidColorBrush;
                
            }
            else
            {
                MessageBox.Show("Unable to remove pin. Please delete from start menu manually.");
            }
        }

        /// <summary>
        /// Handles taps on StackPanel item templates with the same rules as _RadJList_ItemTap:
        /// nothing happens while the picker or a context menu is open.
        /// </summary>
        private void ListItemTap_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (_RadJList.IsGroupPickerOpen == false && DontNavigate == false)
            {
                var guid = Guid.NewGuid();
                // The sender must be a StackPanel whose DataContext is the row.
                BramevelFolders Folder = (sender as StackPanel).DataContext as BramevelFolders;

                this.SetValue(RadContinuumAnimation.ContinuumElementProperty, (sender as StackPanel));     // Array of background items to animate. Must be set after the InitilizeComponent as the property is 
                // not defined until then

                if (StoredArtist != String.Empty)
                {
                    Folder.Album = StoredArtist;
                }

                if (Folder.ID != string.Empty || Folder.ID != null)
                {
                    if (Folder.Type != "video" && Folder.Type != "music" && Folder.Type != "photo" && Folder.Type != "streamingaudio")
                    {
                        if (StoredArtist != String.Empty)
                        {
                            Folder.Album = StoredArtist;
                        }
                        NavigationService.Navigate(new Uri(string.Format("/Pages/BrowsePage.xaml?id={0}&guid={1}&name={2}&album={3}", Folder.ID, guid, HttpUtility.UrlEncode(Folder.Name), StoredArtist), UriKind.RelativeOrAbsolute));    
                    }
                }

                if (Folder.Type == "music")
                {
                    Helpers.CreateStandaloneRecentItem(Folder, 1, 1, ShuffleMe.ToString());
                    // Music taps here open the play screen without the random parameter that
                    // _RadJList_ItemTap passes.
                    NavigationService.Navigate(new Uri("/Pages/MusicPlayscreen.xaml", UriKind.RelativeOrAbsolute));
                }

                if (Folder.Type == "streamingaudio")
                {
                    Folder.LargeImage = "/Images/PlaceHolders/streaming.png";
                    Helpers.CreateStandaloneRecentItem(Folder, 1, 4, string.Empty);
                    NavigationService.Navigate(new Uri("/Pages/MusicPlayscreen.xaml", UriKind.RelativeOrAbsolute));
                }

                if (Folder.Type == "video")
                {
                    Helpers.CreateStandaloneRecentItem(Folder, 1, 2, string.Empty);

                    //use custom player or native player....
                    if (settings.UseCustomVideoPortal == true)
                    {
                        NavigationService.Navigate(new Uri(string.Format("/Pages/VideoPlayer.xaml?uri={0}&name={1}", Uri.EscapeDataString(Folder.URL), Uri.EscapeDataString(Folder.Name)), UriKind.RelativeOrAbsolute));
                    }
                    else
                    {
                        MediaPlayerLauncher lchr = new MediaPlayerLauncher();
                        if (Folder.URL.Contains("http://") == false) { lchr.Media = new Uri(Helpers.RecombineURL(Folder.URL), UriKind.RelativeOrAbsolute); } else { lchr.Media = new Uri(Folder.URL, UriKind.RelativeOrAbsolute); }
                        lchr.Show();
                    }
                }

                if (Folder.Type == "photo")
                {
                    Helpers.CreateStandaloneRecentItem(Folder, 1, 3, string.Empty);

                    if (Helpers.AlbumStore == null)
                    {
                        Helpers.AlbumStore = new ObservableCollection<BramevelFolders>();
                    }

                    // The photo viewer indexes AlbumStore by the row's position in ResponseItems,
                    // so both must be the same instance.
                    Helpers.AlbumStore = ResponseItems;


                    NavigationService.Navigate((new Uri(string.Format("/Pages/pictures.xaml?uri={0}&name={1}", Uri.EscapeDataString(Helpers.AlbumStore[ResponseItems.IndexOf(Folder)].URL), Uri.EscapeDataString(Helpers.AlbumStore[ResponseItems.IndexOf(Folder)].Name)), UriKind.RelativeOrAbsolute)));
                }
            }
        }
    }
}
