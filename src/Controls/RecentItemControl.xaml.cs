/*
 * Shows one recently used item as a tile and opens it when tapped. On load the control takes its
 * RecentItem from DataContext, shows the name, and picks the picture by the item's TYPE: a cached
 * server image for most types, a packaged streaming placeholder for type 4, and for type 2 a
 * coloured rectangle with restyled text. On tap it first passes the item to Helpers.MoveItem. It
 * then refills the shared Helpers.AlbumStore from RecentItemActions.RecentCollection for the
 * item's GUID. Last, it either navigates through Helpers.myParent or starts the system media
 * player, depending on TYPE. Pressing down on the tile sets DataStore.RecentItemButtonDown.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using TeldeLor.Classes;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using Microsoft.Phone.Tasks;
using System.IO.IsolatedStorage;
using TeldeLor.Classes.ImageCaching;

namespace TeldeLor.Controls
{
    public partial class RecentItemControl : UserControl
    {
        public List<ColorARGB> RandomColor;
        /// <summary>
        /// Set from DataContext in the Loaded handler. The image and tap handlers read it, so they
        /// need Loaded to have run with a RecentItem as DataContext; otherwise item.TYPE throws
        /// NullReferenceException.
        /// </summary>
        public RecentItem item;
        /// <summary>
        /// The item is the control's DataContext (the recent template's item), known once it is
        /// loaded.
        /// </summary>
        public RecentItemControl()
        {
            InitializeComponent();
            RandomColor = new List<ColorARGB>();
            Loaded += RecentItemControl_Loaded;
        }

        private void RecentItemControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The as cast gives null for any other DataContext type, and the read of item.Name
            // below then throws.
            item = DataContext as RecentItem;

            ColorARGB color = new ColorARGB();
            color.A = Helpers.RandomInt();
            color.B = Helpers.RandomInt();
            color.G = Helpers.RandomInt();
            color.R = Helpers.RandomInt();

            _RecentItemName.Text = item.Name;

            // Type 7 also shows a count badge with item.Count.
            if (item.TYPE == 7)
            {
                _SongCount.Count.Text = item.Count.ToString();
                _SongCount.Visibility = System.Windows.Visibility.Visible;
                _RecentItemName.Text = item.Name;
            }

            if (item.TYPE != 2 && item.TYPE != 4) // not video
            {
                 // ImageURI goes through Helpers.RecombineURL before CachingImage.CachedImageURI
                 // supplies the source. The rectangle that type 2 tiles colour is collapsed for
                 // these types.
                 _RecentItemImage.Source = CachingImage.CachedImageURI(Helpers.RecombineURL(item.ImageURI));
                _SpaceRectangle.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                if (item.TYPE == 4)
                {
                    // Type 4 takes a placeholder from the app package instead of a server image,
                    // and also collapses the rectangle.
                    _RecentItemImage.Source = new BitmapImage(new Uri("/Images/PlaceHolders/streaming.png", UriKind.RelativeOrAbsolute));
                    _SpaceRectangle.Visibility = System.Windows.Visibility.Collapsed;
                }
                else
                {
                    // Type 2 has no picture. Once the source is cleared, no image will open to
                    // raise ImageOpened, so the handler is called directly with null arguments to
                    // apply the coloured layout now.
                    _RecentItemImage.Source = null;
                    _RecentItemImage_ImageOpened(null, null);
                }
            }
        }

        /// <summary>
        /// Used both as the image's ImageOpened handler and as a direct call from Loaded. It
        /// changes the layout only for type 2, so an image opening for any other type leaves the
        /// tile unchanged.
        /// </summary>
        private void _RecentItemImage_ImageOpened(object sender, RoutedEventArgs e)
        {
            if (item.TYPE == 2) // is video
            {
                
                // Alpha is fixed at 255, and red, green and blue each come from Helpers.RandomInt,
                // turned into text and parsed back into a byte, so each video tile gets its own
                // colour. byte.Parse throws OverflowException for any value outside 0 to 255.
                _SpaceRectangle.Fill = new SolidColorBrush(
                        System.Windows.Media.Color.FromArgb(
                            byte.Parse("255"),
                            byte.Parse(
                            Helpers.RandomInt().ToString()
                            ),
                            byte.Parse(
                            Helpers.RandomInt().ToString()
                            ),
                            byte.Parse(
                            Helpers.RandomInt().ToString()
                            )));
               
                // The rectangle is drawn at 0.8 opacity. With no picture on the tile, the name
                // moves to the bottom left in 33-point wrapping text, capped at 170 pixels high
                // with a 20-pixel margin.
                _SpaceRectangle.Opacity = .8;
                _RecentItemName.FontSize = 33;
                _RecentItemName.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
                _RecentItemName.Margin = new Thickness(20,0,0,20);
                _RecentItemName.MaxHeight = 170;
                _RecentItemName.TextWrapping = System.Windows.TextWrapping.Wrap;
               
            }
        }
        
        /// <summary>
        /// Runs when a tap is released. Helpers.MoveItem gets the item first, whatever its type.
        /// Each branch below then loads the entries for item.GUID and opens them. Types other than
        /// 1, 2, 3, 4 and 7 do nothing beyond the MoveItem call.
        /// </summary>
        private void LayoutRoot_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Helpers.MoveItem(item);

            if (item.TYPE == 1) // music
            {
                // The store is created if missing and then cleared. Clear empties the old
                // collection object, so anything still bound to it sees it empty before the
                // assignment below replaces it with the collection returned for this GUID.
                if(Helpers.AlbumStore == null)
                {
                    Helpers.AlbumStore=new ObservableCollection<BramevelFolders>();
                }
                Helpers.AlbumStore.Clear();
               
                Helpers.AlbumStore = RecentItemActions.RecentCollection(item.GUID);
                // A UserControl has no NavigationService of its own, so navigation goes through
                // Helpers.myParent, the page that last registered itself there (LandscapeMenu does
                // so in its constructor).
                Helpers.myParent.NavigationService.Navigate(new Uri("/Pages/MusicPlayscreen.xaml", UriKind.RelativeOrAbsolute));
            }
            else
            {
                // Types 7 and 4 take the same steps as music: refill the store, then open the
                // music play screen.
                if (item.TYPE == 7)
                {
                    if (Helpers.AlbumStore == null)
                    {
                        Helpers.AlbumStore = new ObservableCollection<BramevelFolders>();
                    }
                    Helpers.AlbumStore.Clear();

                    Helpers.AlbumStore = RecentItemActions.RecentCollection(item.GUID);
                    Helpers.myParent.NavigationService.Navigate(new Uri("/Pages/MusicPlayscreen.xaml", UriKind.RelativeOrAbsolute));
                }
                else
                {
                    if (item.TYPE == 4)
                    {
                        if (Helpers.AlbumStore == null)
                        {
                            Helpers.AlbumStore = new ObservableCollection<BramevelFolders>();
                        }
                        Helpers.AlbumStore.Clear();

                        Helpers.AlbumStore = RecentItemActions.RecentCollection(item.GUID);
                        Helpers.myParent.NavigationService.Navigate(new Uri("/Pages/MusicPlayscreen.xaml", UriKind.RelativeOrAbsolute));
                    }
                    else
                    {
                        if (item.TYPE == 2) // is video
                        {

                            if (Helpers.AlbumStore == null)
                            {
                                Helpers.AlbumStore = new ObservableCollection<BramevelFolders>();
                            }
                            Helpers.AlbumStore.Clear();

                            Helpers.AlbumStore = RecentItemActions.RecentCollection(item.GUID);


                            // Only the first entry is used. An empty collection removes the item,
                            // as Helpers.OnRecentTap does.
                            if (Helpers.AlbumStore.Count == 0)
                            {
                                Helpers.RemoveItem(item);
                                return;
                            }
                            // The first entry's URL goes through Helpers.CleanURL, and that
                            // entry's Name becomes the title given to the player page.
                            string VideoUrl = Helpers.CleanURL(Helpers.AlbumStore.ElementAt(0).URL);
                            string VideoName = Helpers.AlbumStore.ElementAt(0).Name;



                            // settings.UseCustomVideoPortal chooses between the app's VideoPlayer
                            // page and the system MediaPlayerLauncher.
                            if (settings.UseCustomVideoPortal)
                            {
                                // A URL without "://" is passed through Helpers.RecombineURL, and
                                // one that has it is kept as it is. Both values are escaped with
                                // Uri.EscapeDataString so that characters such as & or ? inside
                                // them don't break the query string.
                                if (!VideoUrl.Contains("://"))
                                {
                                    VideoUrl = Helpers.RecombineURL(VideoUrl);
                                }
                                Helpers.myParent.NavigationService.Navigate(new Uri(String.Format("/Pages/VideoPlayer.xaml?uri={0}&name={1}", Uri.EscapeDataString(VideoUrl), Uri.EscapeDataString(VideoName)), UriKind.RelativeOrAbsolute));
                            }
                            else
                            {
                                // MediaPlayerLauncher takes a Uri directly, so the value is not
                                // escaped here. The same "://" test picks between the recombined
                                // and the raw URL before Show hands playback to the phone's
                                // player.
                                MediaPlayerLauncher media = new MediaPlayerLauncher();

                                if (!VideoUrl.Contains("://"))
                                {
                                    media.Media = new Uri(Helpers.RecombineURL(VideoUrl), UriKind.RelativeOrAbsolute);
                                }
                                else
                                {
                                    media.Media = new Uri(VideoUrl, UriKind.RelativeOrAbsolute);
                                }
                                media.Show();
                            }
                        }
                        else
                        {
                            if (item.TYPE == 3) // is pic
                            {

                                if (Helpers.AlbumStore == null)
                                {
                                    Helpers.AlbumStore = new ObservableCollection<BramevelFolders>();
                                }
                                Helpers.AlbumStore.Clear();

                                Helpers.AlbumStore = RecentItemActions.RecentCollection(item.GUID);

                                // The picture page gets the first entry's URL, but the tile's own
                                // name. An empty collection opens nothing.
                                if (Helpers.AlbumStore.Count == 0)
                                {
                                    return;
                                }
                                // The photo URL always goes through RecombineURL, without the
                                // "://" check that the video path makes.
                                string PhotoURL = Helpers.CleanURL(Helpers.AlbumStore.ElementAt(0).URL);
                             
                                Helpers.myParent.NavigationService.Navigate(new Uri(String.Format("/Pages/pictures.xaml?uri={0}&name={1}", Uri.EscapeDataString(Helpers.RecombineURL(PhotoURL)), Uri.EscapeDataString(item.Name)), UriKind.RelativeOrAbsolute));

                            }
                        }
                    }
                }

            }

          
        }

        private void LayoutRoot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only sets the shared flag to true; nothing in this control resets it.
            DataStore.RecentItemButtonDown = true;
        }
    }

    /// <summary>
    /// Holds four channel values as ints. Nothing here limits them to the 0 to 255 range a Color
    /// needs.
    /// </summary>
    public class ColorARGB
    {
        public int A { get; set; }
        public int R { get; set; }
        public int G { get; set; }
        public int B { get; set; }
    }
}
