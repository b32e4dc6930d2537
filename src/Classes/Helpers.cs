/*
 * Shared static state and helpers for a media client: the current album store, the page used for
 * navigation, and the recent-items list. Creating a recent item fills or reads AlbumStore, puts
 * the item at the top of DataStore.Recent through AddOrMoveItem, then saves the list and the store
 * under the item's new GUID. Tapping a recent item reloads that store by GUID and opens a page
 * through myParent, so myParent must be set first. URLs are stored without server address and port
 * and rebased onto the selected server when used. It also derives a dimmed accent colour and
 * detects first run or upgrade.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Media;
using TeldeLor;
using TeldeLor.Classes;
using TeldeLor.Pages;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Navigation;
using Microsoft.Phone.Tasks;
using System.IO.IsolatedStorage;

namespace TeldeLor.Classes
{
    public class Helpers
    {
        /// <summary>
        /// Values returned as ints by NewOrUpgrade.
        /// </summary>
        public enum AmINeworUpgrade
        {
            New = 1, Upgrade = 2,  Neither =3
        }
        /// <summary>
        /// Stored as ints in RecentItem.TYPE and compared against it to pick the page or player in
        /// OnRecentTap.
        /// </summary>
        public enum FolderType
        {
            TV = 1, Movie = 2, Picture = 3, Music = 4, Unknown = 5, StreamingAudio = 6, Playlist = 7
        }
        public enum FileSaveType
        {
            Hashing = 1, Standar = 2
        }

        /// <summary>
        /// Page whose NavigationService OnRecentTap uses; it must be assigned before any recent
        /// item is tapped.
        /// </summary>
        public static Page myParent { get; set; }

        public static Page MainPage { get; set; }

        public static bool ConnectionMade { get; set; }

        public static bool ErrorMessageClicked { get; set; }

        public static RecentItem temprecent { get; set; }

        /// <summary>
        /// This holds the current album store for the application
        /// </summary>
        public static ObservableCollection<BramevelFolders> AlbumStore { get; set; }




      /// <summary>
      /// A new list is built on every read, so changes to it are not kept. Buy is listed first, and
      /// only in the trial version, followed by Rate, Settings and Help.
      /// </summary>
      public static List<SettingsItems> OtherItems
      {
         get
         {
            List<SettingsItems> OtherItems = new List<SettingsItems>();

            if (DataStore.IsTrialVersion)
            {
               OtherItems.Add(new SettingsItems() { Name = "Buy", Icon = "/Images/search.png", Action = "Buy", Link = string.Empty });
            }


            OtherItems.Add(new SettingsItems() { Name = "Rate", Icon = "/Images/mess.png", Action = "Rate", Link = string.Empty });
            OtherItems.Add(new SettingsItems() { Name = "Settings", Icon = "/Images/Landscape/settings.png", Action = "Navigate", Link = "/Pages/settings.xaml" });
            OtherItems.Add(new SettingsItems() { Name = "Help", Icon = "/Images/Landscape/help.png", Action = "Navigate", Link = "/Pages/AddServerHelp.xaml" });

            return OtherItems;
         }

      }


        public static string CleanURL(string URL)
        {
            try
            {
                string ToReturn = URL;

                foreach (Servers item in DataStore.ConnectionDetails)
                {
                    ToReturn = ToReturn.Replace(string.Format("{0}:{1}", item.URI, item.PORT), "");
                }

                return ToReturn;
            }
            catch
            {
                // Any exception during the replacement yields an empty string instead of
                // propagating.
                return string.Empty;
            }
        }




        public static string RecombineURL(string URL)
        {
            return string.Format("{0}:{1}{2}",DataStore.SelectedServer.URI,DataStore.SelectedServer.PORT,URL);
        }




        /// <summary>
        /// Replaces the album store with the single item, adds it as a recent item and saves the album store under the new recent item.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="count"></param>
        /// <param name="type"></param>
        /// <param name="tag"></param>
        public static void CreateStandaloneRecentItem(BramevelFolders item, int count, int type, string tag)
        {
            // AlbumStore is created lazily because nothing else here initialises it.
            if(AlbumStore==null)
            {
                AlbumStore = new ObservableCollection<BramevelFolders>();
            }

            AlbumStore.Clear();
            AlbumStore.Add(item);

            RecentItem recentItem = new RecentItem();
            recentItem.Count = count;
            recentItem.Tag = tag;
            // A fresh GUID is the key under which SaveAlbumStore writes the store, and later loads
            // and deletes use it too.
            recentItem.GUID = Guid.NewGuid().ToString();
            
            // Non-picture items keep a server-relative image path, preferring LargeImage and
            // falling back to ICON. Pictures keep ICON as it is.
            if (type != (int)FolderType.Picture)
            {
                if(!string.IsNullOrEmpty(item.LargeImage))
                {
                    recentItem.ImageURI = CleanURL(item.LargeImage);
                }
                else
                {
                    recentItem.ImageURI = CleanURL(item.ICON);
                }

            }
            else if (type == (int)FolderType.Music)
            {
                item.LargeImage = item.LargeImage;
            }
            else if(type==(int)FolderType.Picture)
            {
                recentItem.ImageURI = item.ICON;
            }
            else
            {
                recentItem.ImageURI = item.ICON;
            }

            recentItem.Name = item.Name;
            recentItem.TYPE = type;
            // Recent list first, then album store, both saved under the same GUID.
            AddOrMoveItem(recentItem);
            RecentItemActions.SaveAlbumStore(recentItem.GUID, AlbumStore);
        }

        /// <summary>
        /// Builds a Movie-typed recent item with no image and count zero. It is not added to the
        /// recent list.
        /// </summary>
        public static RecentItem ARecentItem(BramevelFolders item)
        {
            return new RecentItem
                {
                    Count = 0,
                    GUID = Guid.NewGuid().ToString(),
                    ImageURI = null,
                    Name = item.Name,
                    TYPE = (int)FolderType.Movie
                };

                
        }



        /// <summary>
        /// Records the album store already in memory as a recent playlist; its thumbnail is the
        /// first entry's LargeImage with the server address removed.
        /// </summary>
        public static void CreatePlaylistRecentItem(int count, int type, string name,string tag)
        {
            RecentItem recentItem = new RecentItem();
            recentItem.Count = count;
            recentItem.GUID = Guid.NewGuid().ToString();
            recentItem.Tag = tag;

            string URI = string.Empty;

            // A null or empty AlbumStore throws here, and the item is then saved with an empty
            // image URI.
            try
            {
                URI = CleanURL(AlbumStore.ElementAt(0).LargeImage);
            }
            catch
            {

            }


            recentItem.ImageURI = URI;
            recentItem.Name = name;
            recentItem.TYPE = type;
            AddOrMoveItem(recentItem);
            RecentItemActions.SaveAlbumStore(recentItem.GUID, AlbumStore);
            
        }
            



        /// <summary>
        /// An item matching on both Name and TYPE counts as a duplicate. The first match is removed
        /// and the new item, with its new GUID, goes to the top. Otherwise the item is just
        /// inserted at the top. The list is saved either way.
        /// </summary>
        public static void AddOrMoveItem(RecentItem item)
        {
           
            IEnumerable<RecentItem> duplicate;

            try
            {
                // The Where query is lazy, so its predicate first runs at Count() below.
                duplicate = DataStore.Recent.Where(AllRecent => item.Name == AllRecent.Name && item.TYPE == AllRecent.TYPE);
            }
            catch
            {
                duplicate = null;
            }



            if (duplicate.Count() > 0)
            {
                DataStore.Recent.Remove(duplicate.ElementAt(0));
                DataStore.Recent.Insert(0, item);
            }
            else
            {
                DataStore.Recent.Insert(0, item);
            }

            RecentItemActions.SaveRecentItems();

        }



        /// <summary>
        /// Removes the item from the list, deletes its stored album store by GUID, then saves the
        /// list.
        /// </summary>
        public static void RemoveItem(RecentItem item)
        {
            DataStore.Recent.Remove(item);
            RecentItemActions.DeleteRecentPlaylist(item.GUID);
            RecentItemActions.SaveRecentItems();
        }

        /// <summary>
        /// Moves an existing item to the top of the list and saves it.
        /// </summary>
        public static void MoveItem(RecentItem item)
        {
            DataStore.Recent.Remove(item);
            DataStore.Recent.Insert(0, item);
            RecentItemActions.SaveRecentItems();
        }

        /// <summary>
        /// Rebases a URL from any known server onto the selected one: CleanURL strips the old
        /// address and port, then RecombineURL prefixes the selected server's.
        /// </summary>
        public static string GetProperURL(string URI)
        {
            string Result;
            Result = CleanURL(URI);
            Result = RecombineURL(Result);
            return Result;
        }

        /// <summary>
        /// Returns a random number between 80 and 199.
        /// </summary>
        /// <returns></returns>
        public static int RandomInt()
        {
            // Next's upper bound is exclusive, so 200 is never returned.
            Random r = new Random();
            return r.Next(80, 200);

        }


        /// <summary>
        /// Reloads the saved album store for the tapped item, opens the matching player, then moves
        /// the item to the top of the recent list. TV items go to the music play screen. Empty
        /// music, playlist and video stores remove the item instead.
        /// </summary>
        public static void OnRecentTap(RecentItem item)
        {
            //music
            if (item.TYPE == (int)TeldeLor.Classes.Helpers.FolderType.TV)
            {
                if (AlbumStore == null)
                {
                    AlbumStore = new ObservableCollection<BramevelFolders>();
                }

                // Empties the old collection before the reference is replaced, so anything still
                // holding the old instance sees it empty.
                AlbumStore.Clear();

                AlbumStore = RecentItemActions.RecentCollection(item.GUID);
                Helpers.myParent.NavigationService.Navigate(new Uri(string.Format("/Pages/MusicPlayscreen.xaml?random={0}", item.Tag), UriKind.RelativeOrAbsolute));
            }
            else if (item.TYPE == (int)FolderType.Playlist || item.TYPE == (int)TeldeLor.Classes.Helpers.FolderType.Music)
            {
                if (AlbumStore == null)
                {
                    AlbumStore = new ObservableCollection<BramevelFolders>();
                }

                AlbumStore.Clear();

                AlbumStore = RecentItemActions.RecentCollection(item.GUID);
                // An empty saved store removes the item from the recent list and returns early, so
                // MoveItem at the end is skipped.
                if (AlbumStore.Count > 0)
                {
                    Helpers.myParent.NavigationService.Navigate(new Uri(string.Format("/Pages/MusicPlayscreen.xaml?random={0}", item.Tag), UriKind.RelativeOrAbsolute));
                }
                else
                {
                    RemoveItem(item);
                    return;
                }


            }

            else if (item.TYPE == (int)TeldeLor.Classes.Helpers.FolderType.Movie) //Or Video
            {
                if (AlbumStore == null)
                {
                    AlbumStore = new ObservableCollection<BramevelFolders>();
                }

                AlbumStore.Clear();

                AlbumStore = RecentItemActions.RecentCollection(item.GUID);
                if (AlbumStore.Count == 0)
                {
                    RemoveItem(item);
                    return;
                }
                // Only the first stored entry is played. Its URL is stripped of any server
                // address, and RecombineURL runs only when no scheme ("://") is left.
                string URI = Helpers.CleanURL(AlbumStore.ElementAt(0).URL);
                string name = AlbumStore.ElementAt(0).Name;

                if (settings.UseCustomVideoPortal)
                {
                    if (!URI.Contains("://"))
                    {
                        URI = Helpers.RecombineURL(URI);
                    }
                    // Both values are escaped so slashes, ampersands and the like survive as
                    // query-string values.
                    Helpers.myParent.NavigationService.Navigate(new Uri(string.Format("/Pages/VideoPlayer.xaml?uri={0}&name={1}", Uri.EscapeDataString(URI), Uri.EscapeDataString(name)), UriKind.RelativeOrAbsolute));
                }
                else
                {
                    // With the custom video portal off, playback goes to the system media player
                    // instead of a page.
                    MediaPlayerLauncher mediaPlayerLauncher = new MediaPlayerLauncher();
                    if (!URI.Contains("://"))
                    {
                        mediaPlayerLauncher.Media = new Uri(Helpers.RecombineURL(URI), UriKind.RelativeOrAbsolute);
                    }
                    else
                    {
                        mediaPlayerLauncher.Media = new Uri(URI, UriKind.RelativeOrAbsolute);
                    }

                    mediaPlayerLauncher.Show();
                }
            }
            else if (item.TYPE == (int)TeldeLor.Classes.Helpers.FolderType.Picture) //Picture...
            {
                if (AlbumStore == null)
                {
                    AlbumStore = new ObservableCollection<BramevelFolders>();
                }

                AlbumStore.Clear();

                AlbumStore = RecentItemActions.RecentCollection(item.GUID);
                // Tag holds the index of the picture to open; an empty tag means the first
                // picture.
                if (item.Tag == string.Empty)
                {
                    item.Tag = "0";
                }
                // A tag that does not parse or an index out of range is swallowed. The page stays
                // put, but the item is still moved to the top.
                try
                {
                    Helpers.myParent.NavigationService.Navigate(new Uri(string.Format("/Pages/pictures.xaml?uri={0}&name={1}", Uri.EscapeDataString(AlbumStore[int.Parse(item.Tag)].URL), Uri.EscapeDataString(AlbumStore[int.Parse(item.Tag)].Name)), UriKind.RelativeOrAbsolute));
                }
                catch
                {

                }

            }

            // Reached by every branch except the early returns, so tapped items rise to the top.
            MoveItem(item);
            

        }





        //this goes into the very slight fades
        public static Color SlightAccent
        {
            get
            { 
                // Each RGB channel of the phone accent is divided by 1.15 and rounded, and alpha
                // is kept. A channel of 230 gives 200, and 27 gives 23.48, rounded to 23.
                // Math.Round rounds exact .5 values to the nearest even number.
                SolidColorBrush Accent = (SolidColorBrush)Application.Current.Resources["PhoneAccentBrush"];

                Color SlightAccent = new Color();
                double Temp;
                SlightAccent.A = Accent.Color.A;
                Temp = double.Parse(Accent.Color.B.ToString());
                Temp = Temp / 1.15;
                Temp = System.Math.Round(Temp, 0);
                SlightAccent.B = byte.Parse(Temp.ToString());
                Temp = double.Parse(Accent.Color.G.ToString());
                Temp = Temp / 1.15;
                Temp = System.Math.Round(Temp, 0);
                SlightAccent.G = byte.Parse(Temp.ToString());
                Temp = double.Parse(Accent.Color.R.ToString());
                Temp = Temp / 1.15;
                Temp = System.Math.Round(Temp, 0);
                SlightAccent.R = byte.Parse(Temp.ToString());


                return SlightAccent;
               
            }
        }

        /// <summary>
        /// Same dimmed colour as SlightAccent, wrapped in a fully opaque brush.
        /// </summary>
        public static SolidColorBrush SlightAccentBrush
        {
            get
            {
                SolidColorBrush Accent = (SolidColorBrush)Application.Current.Resources["PhoneAccentBrush"];

                Color NewColor=new Color();
                double Temp;
                NewColor.A = Accent.Color.A;
                Temp = double.Parse(Accent.Color.B.ToString());
                Temp = Temp / 1.15;
                Temp = System.Math.Round(Temp, 0);
                NewColor.B = byte.Parse(Temp.ToString());
                Temp = double.Parse(Accent.Color.G.ToString());
                Temp = Temp / 1.15;
                Temp = System.Math.Round(Temp, 0);
                NewColor.G = byte.Parse(Temp.ToString());
                Temp = double.Parse(Accent.Color.R.ToString());
                Temp = Temp / 1.15;
                Temp = System.Math.Round(Temp, 0);
                NewColor.R = byte.Parse(Temp.ToString());

                SolidColorBrush NewBrush = new SolidColorBrush();

                NewBrush.Color = NewColor;
                NewBrush.Opacity = 1;
                

                return NewBrush;

            }
        }

        /// <summary>
        /// Vibrates only when the vibration setting is on.
        /// </summary>
        public static void VibrateMe(double Milliseconds)
        {
            if (settings.AVibe)
            {
                Microsoft.Devices.VibrateController.Default.Start(TimeSpan.FromMilliseconds(Milliseconds));
            }
        }


        /// <summary>
        /// Tells whether the settings are brand new, upgraded from an older version, or neither
        /// </summary>
        public static int NewOrUpgrade
        {
            get
            {
                int Check;
                IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication();

                using (isoFile)
                {
                    if ((isoFile.FileExists("settings.xml")) && (isoFile.FileExists(AppDetails.AppVersion)))
                    {
                        Check = (int)AmINeworUpgrade.Neither;
                    }
                    else if ((isoFile.FileExists("settings.xml")) && (!isoFile.FileExists(AppDetails.AppVersion)))
                    {
                        Check = (int)AmINeworUpgrade.Upgrade;
                    }
                    else
                    {
                        Check = (int)AmINeworUpgrade.New;
                    }

                }

                return Check;
            }
        }

        /// <summary>
        /// Creates the marker file for the current version so later NewOrUpgrade calls return
        /// Neither. CreateFile's stream is disposed at once because only the file's existence
        /// matters.
        /// </summary>
        public static void DoneNewVersion()
        {
            IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication();

            using (isoFile)
            {
                if (!isoFile.FileExists(AppDetails.AppVersion))
                {
                    isoFile.CreateFile(AppDetails.AppVersion).Dispose();
                }
            }
        }

    }
}
