/*
 * Holds the app's shared state in static fields of DataStore. DataStore also returns
 * theme-dependent icons, building a fresh Image control on every read. The file defines bindable
 * model classes for servers, recent items, folder or media entries and settings, which raise
 * PropertyChanged only when a stored value actually changes. CollectionHelpers sorts folder
 * entries into 27 alphabetical groups keyed by each entry's NameKey, and re-encodes a BitmapImage
 * as JPEG bytes. The icon getters read IsLightTheme at call time, so it should be set before any
 * icon is fetched.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using Microsoft.Devices;
using Microsoft.Phone.BackgroundTransfer;
using Microsoft.Phone.Net.NetworkInformation;
using Telerik.Windows.Data;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Tasks;
using System.Windows.Resources;
using System.Windows.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace TeldeLor.Classes
{
    /// <summary>
    /// Every member is static, so all pages read and write the same collections and flags. Nothing
    /// in this class assigns the collection fields, so they stay null until code elsewhere sets
    /// them.
    /// </summary>
    public class DataStore
    {
        public static ObservableCollection<BramevelFolders> AllFolders;
        public static bool PanoMoving = false;
        public static bool RecentItemButtonDown = false;
        /// <summary>
        /// A nested collection: each element is itself a collection of folder entries.
        /// </summary>
        public static SmarterObservableCollection<SmarterObservableCollection<BramevelFolders>> SmarterFolders;
        public static ObservableCollection<Servers> ConnectionDetails;
        public static ObservableCollection<RecentItem> Recent;
        public static ObservableCollection<BookMarkClass> Bookmarks;
        /// <summary>
        /// Holds a single server object. Nothing here keeps it in step with the SELECTED flag on
        /// the entries in ConnectionDetails, so the two can disagree.
        /// </summary>
        public static Servers SelectedServer;
        public static bool IsPinned = false;
        /// <summary>
        /// An int field that defaults to 0 until assigned.
        /// </summary>
        public static int TrialAmount;

        /// <summary>
        /// A static reference to a page object. It keeps that page reachable for as long as it
        /// stays assigned.
        /// </summary>
        public static System.Windows.Controls.Page thisPage { get; set; }
        public static string NavigatedPictureURI { get; set; }
        public static bool IsTrialVersion { get; set; }
        public static bool IsLightTheme { get; set; }

        /// <summary>
        /// Each read builds a new Image with a new BitmapImage, so two reads return two distinct
        /// controls. That matters because a UI element can have only one parent, and one instance
        /// could not be placed in two places. This getter loads the search artwork.
        /// </summary>
        public static System.Windows.Controls.Image AddImage   
        {
            get
            {
                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                // The _dark file is chosen when IsLightTheme is true, the plain file otherwise.
                // The flag is checked on each read, so a theme change affects icons fetched
                // afterwards but not ones already on screen.
                if (IsLightTheme == true)
                    image.Source = new BitmapImage(new Uri("/Images/search_dark.png", UriKind.Relative));
                else
                image.Source = new BitmapImage(new Uri("/Images/search.png", UriKind.Relative));
                return image;
            }
        }
        /// <summary>
        /// Same pattern as the other icon getters, using the settings artwork. The relative URI
        /// resolves against the app package.
        /// </summary>
        public static System.Windows.Controls.Image SettingsImage
        {
            get
            {
                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                if(IsLightTheme==true)
                image.Source = new BitmapImage(new Uri("/Images/settings_dark.png", UriKind.Relative));
                else
                image.Source = new BitmapImage(new Uri("/Images/settings.png", UriKind.Relative));
                return image;
            }
        }
        /// <summary>
        /// Returns the server artwork, picking the _dark variant for the light theme.
        /// </summary>
        public static System.Windows.Controls.Image ServerImage
        {
            get
            {
                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
               if(IsLightTheme==true)
                image.Source = new BitmapImage(new Uri("/Images/server_dark.png", UriKind.Relative));
                else
                   image.Source = new BitmapImage(new Uri("/Images/server.png", UriKind.Relative));
                return image;
            }
        }
        /// <summary>
        /// Returns the cart artwork, built fresh on each read.
        /// </summary>
        public static System.Windows.Controls.Image BuyImage
        {
            get
            {
                 System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                 if (IsLightTheme == true)
                     image.Source = new BitmapImage(new Uri("/Images/cart_dark.png", UriKind.Relative));
                 else
                     image.Source = new BitmapImage(new Uri("/Images/cart.png", UriKind.Relative));
                 return image;
            }
        }
        /// <summary>
        /// Returns the help artwork, choosing the variant by IsLightTheme.
        /// </summary>
        public static System.Windows.Controls.Image HelpImage
        {
            get
            {
                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                if (IsLightTheme == true)
                    image.Source = new BitmapImage(new Uri("/Images/help_Dark.png", UriKind.Relative));
                else
                    image.Source = new BitmapImage(new Uri("/Images/help.png", UriKind.Relative)); 
                return image;
            }
        }
        /// <summary>
        /// The playback icons come from the Images/Playback subfolder rather than Images.
        /// </summary>
        public static System.Windows.Controls.Image SkipBack
        {
            get
            {
                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                if (IsLightTheme == true)
                    image.Source = new BitmapImage(new Uri("/Images/Playback/skipback_dark.png", UriKind.Relative));
                else
                    image.Source = new BitmapImage(new Uri("/Images/Playback/skipback.png", UriKind.Relative)); 
                return image;
            }
        }
        /// <summary>
        /// Skip-forward playback icon, chosen by IsLightTheme on each read.
        /// </summary>
        public static System.Windows.Controls.Image SkipForward
        {
            get
            {
                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                if (IsLightTheme == true)
                    image.Source = new BitmapImage(new Uri("/Images/Playback/skipforward_dark.png", UriKind.Relative));
                else
                    image.Source = new BitmapImage(new Uri("/Images/Playback/skipforward.png", UriKind.Relative));
                return image;
            }
        }
        /// <summary>
        /// Pause playback icon, built as a new control on each call.
        /// </summary>
        public static System.Windows.Controls.Image Pause
        {
            get
            {
                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                if (IsLightTheme == true)
                    image.Source = new BitmapImage(new Uri("/Images/Playback/pause_dark.png", UriKind.Relative));
                else
                    image.Source = new BitmapImage(new Uri("/Images/Playback/pause.png", UriKind.Relative)); 
                return image;

            }
        }
        /// <summary>
        /// Uses the pin artwork in both themes. Only the theme decides which of the two pin files
        /// is loaded.
        /// </summary>
        public static System.Windows.Controls.Image UnpinImage
        {
            get
            {
                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                if (IsLightTheme == true)
                    image.Source = new BitmapImage(new Uri("/Images/pin_dark.png", UriKind.Relative));
                else
                    image.Source = new BitmapImage(new Uri("/Images/pin.png", UriKind.Relative));
                return image;
            }
        }
        /// <summary>
        /// Play icon from the Playback folder, with the _dark file for the light theme.
        /// </summary>
        public static System.Windows.Controls.Image PlaySmall
        {
            get
            {
                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                if (IsLightTheme == true)
                    image.Source = new BitmapImage(new Uri("/Images/Playback/play_dark.png", UriKind.Relative));
                else
                    image.Source = new BitmapImage(new Uri("/Images/Playback/play.png", UriKind.Relative));
                return image;
            }
        }
        /// <summary>
        /// Uses the appbar.inbox artwork.
        /// </summary>
        public static System.Windows.Controls.Image LocalFiles
        {
            get
            {
                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                if (IsLightTheme == true)
                    image.Source = new BitmapImage(new Uri("/Images/appbar.inbox_dark.png", UriKind.Relative));
                else
                    image.Source = new BitmapImage(new Uri("/Images/appbar.inbox.png", UriKind.Relative));
                return image;
            }
        }
        /// <summary>
        /// Uses the appbar.alert artwork, built new on each read like the others.
        /// </summary>
        public static System.Windows.Controls.Image AlertImage
        {
            get
            {
                System.Windows.Controls.Image image = new System.Windows.Controls.Image();
                if (IsLightTheme == true)
                    image.Source = new BitmapImage(new Uri("/Images/appbar.alert_dark.png", UriKind.Relative));
                else
                    image.Source = new BitmapImage(new Uri("/Images/appbar.alert.png", UriKind.Relative));
                return image;
            }
        }
    }

    /// <summary>
    /// Wraps one Image so that a binding updates when the Background reference is replaced.
    /// </summary>
    public class BackImages : System.ComponentModel.INotifyPropertyChanged
    {
        private Image m_Background;
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Checking for null first makes raising the event a no-op when no binding has subscribed.
        /// Every model class below repeats this helper.
        /// </summary>
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }
        public Image Background
        {
            get { return m_Background; }
            set
            {
                // Image is compared by reference, so assigning the same instance again raises no
                // notification, even if that instance's Source has changed.
                if (m_Background != value)
                {
                    m_Background = value;
                    NotifyPropertyChanged("Background");
                }
            }
        }
    }
    /// <summary>
    /// Connection details for one server: address, port, display name, credentials, an image path
    /// and a selection flag. Each property notifies only on a real change.
    /// </summary>
    public class Servers : System.ComponentModel.INotifyPropertyChanged
    {
        private String m_URI;
        private int m_PORT;
        private string m_Image;
        private bool m_Selected;
        private string m_LoginName;
        private string m_Password;
        private string m_NAME;
        private Guid m_GUID;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }
        public String URI
        {
            get { return m_URI; }
            set
            {
                // String != compares by value, so assigning an equal string raises nothing. Going
                // from null to an empty string counts as a change and does notify.
                if (m_URI != value)
                {
                    m_URI = value;
                    NotifyPropertyChanged("URI");
                }
            }
        }
        public String Name
        {
            get { return m_NAME; }
            set
            {
                if (m_NAME != value)
                {
                    m_NAME = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }
        /// <summary>
        /// The port is held as a plain int. The setter does no range check, so any int value is
        /// stored and announced.
        /// </summary>
        public int PORT
        {
            get { return m_PORT; }
            set
            {
                if (m_PORT != value)
                {
                    m_PORT = value;
                    NotifyPropertyChanged("PORT");
                }
            }
        }
        public String IMAGE
        {
            get { return m_Image; }
            set
            {
                if (m_Image != value)
                {
                    m_Image = value;
                    NotifyPropertyChanged("IMAGE");
                }
            }
        }
        /// <summary>
        /// A per-entry flag. Setting it on one server does not clear it on the others.
        /// </summary>
        public bool SELECTED
        {
            get { return m_Selected; }
            set
            {
                if (m_Selected != value)
                {
                    m_Selected = value;
                    NotifyPropertyChanged("SELECTED");
                }
            }
        }
        public String LOGINNAME
        {
            get { return m_LoginName; }
            set
            {
                if (m_LoginName != value)
                {
                    m_LoginName = value;
                    NotifyPropertyChanged("LOGINNAME");
                }
            }
        }
        /// <summary>
        /// The password is stored and returned as the string given. The change notification works
        /// like the other string properties.
        /// </summary>
        public String PASSWORD
        {
            get { return m_Password; }
            set
            {
                if (m_Password != value)
                {
                    m_Password = value;
                    NotifyPropertyChanged("PASSWORD");
                }
            }
        }
        /// <summary>
        /// An auto-property with no notification, so a binding does not refresh when ID is
        /// reassigned.
        /// </summary>
        public Guid ID { get; set; }
    }

    /// <summary>
    /// One entry in the recent list. GUID is a string here rather than a Guid, and TYPE is an int
    /// whose meaning is set by the code that fills it.
    /// </summary>
    public class RecentItem : System.ComponentModel.INotifyPropertyChanged
    {
        private int m_TYPE;
        private string m_NAME;
        private string m_ImageURI;
        private string m_GUID;
        private int m_Count;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }
        public string GUID
        {
            get { return m_GUID; }
            set
            {
                if (m_GUID != value)
                {
                    m_GUID = value;
                    NotifyPropertyChanged("GUID");
                }
            }
        }
        /// <summary>
        /// Tag has no change notification, unlike the other properties of this class.
        /// </summary>
        public string Tag { get; set; }
        public string Name
        {
            get { return m_NAME; }
            set
            {
                if (m_NAME != value)
                {
                    m_NAME = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }
        public int TYPE
        {
            get { return m_TYPE; }
            set
            {
                if (m_TYPE != value)
                {
                    m_TYPE = value;
                    NotifyPropertyChanged("TYPE");
                }
            }
        }
        /// <summary>
        /// Count raises PropertyChanged only when the new int differs. Setting it to its current
        /// value, such as 0 on a new item, is silent.
        /// </summary>
        public int Count
        {
            get { return m_Count; }
            set
            {
                if (m_Count != value)
                {
                    m_Count = value;
                    NotifyPropertyChanged("Count");
                }
            }
        }
        public string ImageURI
        {
            get { return m_ImageURI; }
            set
            {
                if (m_ImageURI != value)
                {
                    m_ImageURI = value;
                    NotifyPropertyChanged("ImageURI");
                }
            }
        }
    }
    /// <summary>
    /// Declares the event and its helper but no properties, so no instance ever raises
    /// PropertyChanged.
    /// </summary>
    public class FolderType : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }
    }
    /// <summary>
    /// NumberOfReturnedItems is kept as text. Nothing here parses or validates it as a number.
    /// </summary>
    public class Settings : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }
        private String m_NumberOfReturnedItems;
        public String NumberOfReturnedItems
        {
            get { return m_NumberOfReturnedItems; }
            set
            {
                if (m_NumberOfReturnedItems != value)
                {
                    m_NumberOfReturnedItems = value;
                    NotifyPropertyChanged("NumberOfReturnedItems");
                }
            }
        }
    }
    /// <summary>
    /// Plain data holder with no change notification, so bindings see only the values present when
    /// they are evaluated.
    /// </summary>
    public class LocalFile
    {
        public string PrettyName { get; set; }
        public string FileLocation { get; set; }
    }
    /// <summary>
    /// Pairs an int bookmark with a time held as text. There is no notification, so later edits do
    /// not reach bound controls.
    /// </summary>
    public class BookMarkClass
    {
        public int BookMark { get; set; }
        public string BookMarkTime { get; set; }
    }
    /// <summary>
    /// A folder or media entry. Most properties notify on change, while Duration, Size, Resolution
    /// and GUID are auto-properties that never notify.
    /// </summary>
    public class BramevelFolders : System.ComponentModel.INotifyPropertyChanged
    {
        private string m_ID;
        private string m_URL;
        private string m_type;
        private string m_name;
        private string m_tags;
        private string m_status;
        private string m_Icon;
        private string m_LargeImage;
        private string m_Album;
        private string m_Artist;
        private int m_TrackNumber;
        private int m_ItemCount;
        private int m_ItemType;
        private string m_Parent;
        private int m_ChildrenCount;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        private void NotifyPropertyChanged(String info)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(info));
            }
        }
        public string ICON
        {
            get { return m_Icon; }
            set
            {
                if (m_Icon != value)
                {
                    m_Icon = value;
                    NotifyPropertyChanged("ICON");
                }
            }
        }
        public string ID
        {
            get { return m_ID; }
            set
            {
                if (value != m_ID)
                {
                    m_ID = value;
                    NotifyPropertyChanged("ID");
                }
            }
        }
        public string URL
        {
            get { return m_URL; }
            set
            {
                if (value != m_URL)
                {
                    m_URL = value;
                    NotifyPropertyChanged("URL");
                }
            }
        }
        public string Type
        {
            get { return m_type; }
            set
            {
                if (value != m_type)
                {
                    m_type = value;
                    NotifyPropertyChanged("Type");
                }
            }
        }
        public string Name
        {
            get { return m_name; }
            set
            {
                if (value != m_name)
                {
                    m_name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }
        public string Tags
        {
            get { return m_tags; }
            set
            {
                if (value != m_tags)
                {
                    m_tags = value;
                    NotifyPropertyChanged("Tags");
                }
            }
        }
        public string Status
        {
            get { return m_status; }
            set
            {
                if (value != m_status)
                {
                    m_status = value;
                    NotifyPropertyChanged("Status");
                }
            }
        }
        public int TrackNumber
        {
            get { return m_TrackNumber; }
            set
            {
                if (value != m_TrackNumber)
                {
                    m_TrackNumber = value;
                    NotifyPropertyChanged("TrackNumber");
                }
            }
        }
        public string Artist
        {
            get { return m_Artist; }
            set
            {
                if (value != m_Artist)
                {
                    m_Artist = value;
                    NotifyPropertyChanged("Artist");
                }
            }
        }
        public string Album
        {
            get { return m_Album; }
            set
            {
                if (value != m_Album)
                {
                    m_Album = value;
                    NotifyPropertyChanged("Album");
                }
            }
        }
        public string LargeImage
        {
            get { return m_LargeImage; }
            set
            {
                if (value != m_LargeImage)
                {
                    m_LargeImage = value;
                    NotifyPropertyChanged("LargeImage");
                }
            }
        }
        /// <summary>
        /// Cache for NameKey. It stays null until the getter first runs.
        /// </summary>
        private string _NameKey;
        /// <summary>
        /// Computed once and cached. A later change to Name does not update the key, and Name's
        /// notification does not mention NameKey. Example: "The Beatles" is lowered to "the
        /// beatles", the Replace call removes "the " to give "beatles", and the key is "b". For
        /// "1984", '1' lies outside a–z, so the key is "#". A Name of "Theater" keeps its "t"
        /// because Replace needs the trailing space. A null Name throws in the Name.ToString call.
        /// An empty Name, or one that is only "the ", leaves s empty and s[0] throws.
        /// </summary>
        public string NameKey
        {
            get
            {
                if (_NameKey == null)
                {
                    // Replace removes every "the " in the string, not just a leading one. Only the
                    // first character is used afterwards, so later removals do not change the key.
                    string s = Name.ToString().ToLower().Replace("the ", "");
                    char c = char.ToLower(s[0]);

                    // Only ASCII a–z survive. Accented letters, digits and symbols all map to '#',
                    // which is the first bucket in CreateGroupedOC.
                    if (c < 'a' || c > 'z')
                        c = '#';

                    _NameKey = c.ToString();
                }
                return _NameKey;
            }
        }
        public string Duration { get; set; }
        public string Size { get; set; }
        public string Resolution { get; set; }
        public int ItemCount
        {
            get { return m_ItemCount; }
            set
            {
                if (value != m_ItemCount)
                {
                    m_ItemCount = value;
                    NotifyPropertyChanged("ItemCount");
                }
            }
        }
        public int ItemType
        {
            get { return m_ItemType; }
            set
            {
                if (value != m_ItemType)
                {
                    m_ItemType = value;
                    NotifyPropertyChanged("ItemType");
                }
            }
        }
        public string GUID { get; set; }
        public string Parent
        {
            get { return m_Parent; }
            set
            {
                if (value != m_Parent)
                {
                    m_Parent = value;
                    NotifyPropertyChanged("Parent");
                }
            }
        }

        public int ChildrenCount
        {
            get { return m_ChildrenCount; }
            set
            {
                if (value != m_ChildrenCount)
                {
                    m_ChildrenCount = value;
                    NotifyPropertyChanged("ChildrenCount");
                }
            }
        }
    }
    public class SettingsItems
    {
        public string Name { get; set; }
        public string Icon { get; set; }
        public string Action { get; set; }
        public string Link { get; set; }
    }
    /// <summary>
    /// An ObservableCollection with a Title, used as one group in a jump list.
    /// </summary>
    public class GroupedOC<T> : ObservableCollection<T>
    {
        public string Title { get; set; }

        public GroupedOC(string name)
        {
            Title = name;
        }

        /// <summary>
        /// Read from Count on each access, so it is always current when evaluated. It raises no
        /// PropertyChanged of its own, and the private setter discards anything assigned.
        /// </summary>
        public bool HasItems
        {
            get { return Count != 0; }
            private set { }
        }
    }
    public class AlbumImages
    {
        public string uri { get; set; }
        public int height { get; set; }
        public int width { get; set; }
        public string format { get; set; }
    }

    public static class CollectionHelpers
    {
        /// <summary>
        /// Sorts the entries by Name, then makes one pass per character of
        /// "#abcdefghijklmnopqrstuvwxyz". Each entry whose NameKey matches goes into that group, so
        /// the result always has 27 groups in that order. Because NameKey can only be '#' or a–z,
        /// each entry lands in exactly one group. Entries keep their sorted order within a group. A
        /// null input list makes OrderBy throw ArgumentNullException. An entry with an empty or
        /// null Name throws when its NameKey is first read. The 27 filter passes each scan the
        /// whole sorted list.
        /// </summary>
        public static ObservableCollection<GroupedOC<BramevelFolders>> CreateGroupedOC(ObservableCollection<BramevelFolders> InitialContactsList)
        {
            ObservableCollection<GroupedOC<BramevelFolders>> groupedContacts = new ObservableCollection<GroupedOC<BramevelFolders>>();
            // OrderBy is stable and uses the default string comparer, which follows culture rules.
            // Sorting happens before grouping so that each group comes out already ordered.
            List<BramevelFolders> SortedList = InitialContactsList.OrderBy(con => con.Name).ToList();
            // The '#' comes first so that non-letter names form the leading group, matching the
            // value NameKey gives them.
            var glist = "#abcdefghijklmnopqrstuvwxyz";
            GroupedOC<BramevelFolders> group;
            foreach (char c in glist)
            {
                group = new GroupedOC<BramevelFolders>(c.ToString());
                // Matching compares NameKey with the group's one-character title. For the first
                // character this is "#", which gathers every entry not starting with a–z.
                var filteredList = SortedList.Where(con => con.NameKey == c.ToString()).ToList();
                foreach (BramevelFolders contact in filteredList)
                {
                    group.Add(contact);
                }
                // Groups are added even when empty. Callers always get all 27 and can use HasItems
                // to tell the empty ones apart.
                groupedContacts.Add(group);

            }
            return groupedContacts;
        }

        /// <summary>
        /// An extension method that re-encodes the image as a JPEG at its own pixel size. Any
        /// transparency is lost because JPEG has no alpha channel.
        /// </summary>
        public static byte[] ConvertToBytes(this BitmapImage bitmapImage)
        {
            byte[] data = null;
            using (MemoryStream stream = new MemoryStream())
            {
                // WriteableBitmap copies the image's pixels, and its PixelWidth and PixelHeight
                // supply the output size. For a 480×800 source, the JPEG is also 480×800.
                WriteableBitmap wBitmap = new WriteableBitmap(bitmapImage);
                // Quality 100 is the top of SaveJpeg's 0–100 range. The 0 passed before it is the
                // orientation argument.
                wBitmap.SaveJpeg(stream, wBitmap.PixelWidth, wBitmap.PixelHeight, 0, 100);
                stream.Seek(0, SeekOrigin.Begin);
                // ToArray copies just the JPEG written. The array is still usable after the stream
                // is disposed, which is why it is returned from outside the using block.
                data = stream.ToArray();
            }
            // Returns null only if the using block is left by an exception, which then propagates
            // anyway. Otherwise it returns the encoded bytes.
            return data;
        }
    }
}
