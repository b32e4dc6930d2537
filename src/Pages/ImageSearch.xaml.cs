/*
 * Searches a web image service for an artist and lets the user choose one of the returned pictures
 * as the main page's background. A search starts from an artist passed in the query string or from
 * Enter in the text box. DoSearch sends one request, parses the XML reply into ImageData items
 * sorted by artist, and binds them to the list. Selecting an item downloads that image into an
 * isolated-storage cache file named from a hash of SearchText, then refreshes the main page.
 * Tapping an image records its URI under that name instead. Image load events recolour each item's
 * text or hide items whose image fails.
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
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using TeldeLor.Classes;
using System.Xml.Linq;
using TeldeLor.Controls;
using TeldeLor.Classes.ImageCaching;
using System.Windows.Media.Imaging;
using System.IO;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Info;
using System.Security.Cryptography;
using Telerik.Windows.Controls;

namespace TeldeLor.Pages
{
    /// <summary>
    /// One search result bound to a list item; Artist and Dimensions fall back to empty strings
    /// when the reply lacks them.
    /// </summary>
    public class ImageData
    {
        public string Artist {get; set;}
        public string ImageURI { get; set; }
        public string Dimensions { get; set; }
    }


    public partial class ImageSearch : PhoneApplicationPage
    {
        /// <summary>
        /// A single client serves every search, and each call to DoSearch attaches its completion
        /// handler to it.
        /// </summary>
        WebClient SearchClient;
        ProgressIndicator TrayProgress;
        /// <summary>
        /// Set only from the query string in OnNavigatedTo, so text typed later does not change it;
        /// it keys the cache file and the cached URI.
        /// </summary>
        public string SearchText;
        /// <summary>
        /// Replaced by a new client on each selection.
        /// </summary>
        WebClient saveClient;

        public ImageSearch()
        {
            InitializeComponent();

            this.SearchClient = new WebClient();

            // Shown from the start because a search begins as soon as the page opens with an
            // artist.
            TrayProgress = new ProgressIndicator();
            TrayProgress.IsIndeterminate = true;
            TrayProgress.Text = "Searching";
            TrayProgress.IsVisible = true;
            SystemTray.SetProgressIndicator(this, TrayProgress);

            this.OrientationChanged += new EventHandler<OrientationChangedEventArgs>(ImageSearch_OrientationChanged);
        }

        void ImageSearch_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            // The system tray is hidden in both landscape orientations and shown again in
            // portrait.
            if (e.Orientation == PageOrientation.LandscapeLeft || e.Orientation == PageOrientation.LandscapeRight)
            {
                SystemTray.IsVisible = false;
            }
            else
            {
                SystemTray.IsVisible = true;
            }
        }


        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);

            // With no query, the page waits for the user to type a search.
            if (NavigationContext.QueryString.Count > 0)
            {
                try
                {
                    // A query without an "artist" key throws here; the empty catch leaves the page
                    // without a search.
                    _ArtistSearch.Text = HttpUtility.UrlDecode(NavigationContext.QueryString["artist"]);
                    SearchText = _ArtistSearch.Text;
                    // Clearing the query means a later OnNavigatedTo on this same page instance
                    // finds nothing and does not search again.
                    NavigationContext.QueryString.Clear();

                    DoSearch();

                }
                catch
                {
                }
            }


        }

        #region user interactions
        private void _ArtistSearch_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Only Enter starts a search. Moving focus to the list takes it off the text box, and
            // the old results are unbound until the new reply arrives.
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                DoSearch();
                _ImagesBox.Focus();
                TrayProgress.IsVisible = true;

                _ImagesBox.ItemsSource = null;
            }
        }

        #endregion

        #region Search Handling
        /// <summary>
        /// Attaches the reply handler, hides the "no images" message and starts the download. The
        /// handler parses the XML, builds one ImageData for each image element that has an id, and
        /// binds the sorted list.
        /// </summary>
        private void DoSearch()
        {
            try
            {
                this.SearchClient.DownloadStringCompleted += (sender, e) =>
                    {
                        // A network error shows the server message. The reply is parsed only when
                        // there is no error.
                        if (e.Error == null)
                        {
                            XDocument xdoc;
                            try
                            {
                                xdoc = XDocument.Parse(e.Result);
                            }
                            catch (System.Xml.XmlException)
                            {
                                // A reply that is not XML, such as a network's sign-in page, did
                                // not come from the service.
                                _NoImages.Text = "Unable to contact HTbackdrops server...";
                                _NoImages.Visibility = Visibility.Visible;
                                return;
                            }

                            var foundImages = new List<ImageData>();

                            // Descendants finds image elements at any depth in the reply, not only
                            // direct children of the root.
                            foreach (XElement c in xdoc.Descendants("image"))
                            {
                                // An entry without an id has no picture to fetch and is left out.
                                if (c.Element("id") == null)
                                {
                                    continue;
                                }

                                ImageData imageToAdd = new ImageData();

                                // The picture URI is built from the id and asks for the
                                // intermediate size rather than using a link from the reply.
                                imageToAdd.ImageURI = string.Format("http://htbackdrops.com/api/{0}/download/{1}/intermediate", "YOUR_HTBACKDROPS_API_KEY", c.Element("id").Value);

                                try
                                {
                                    // A missing mb_name element makes Element return null, and
                                    // reading Value then throws, so the catch stores an empty
                                    // string.
                                    imageToAdd.Artist = c.Element("mb_name").Value;
                                }
                                catch
                                {
                                    imageToAdd.Artist = string.Empty;
                                }

                                try
                                {
                                    imageToAdd.Dimensions = c.Element("dimensions").Value;
                                }
                                catch
                                {
                                    imageToAdd.Dimensions = string.Empty;
                                }

                                foundImages.Add(imageToAdd);
                            }


                            TrayProgress.IsVisible = false;

                            // Sorting is stable, so results with the same artist keep reply order,
                            // and empty artists sort first. For example, artists "b", "", "a"
                            // display as "", "a", "b".
                            var ListToDisplay = foundImages.OrderBy(n => n.Artist);


                            // Count enumerates the sorted sequence once here, and binding at 304
                            // enumerates it again.
                            if (ListToDisplay.Count() == 0)
                            {
                                this._NoImages.Text = "No matching artists found...";
                                this._NoImages.Visibility = Visibility.Visible;
                            }
                            else
                            {
                                _NoImages.Visibility = Visibility.Collapsed;
                            }

                            this._ImagesBox.ItemsSource = ListToDisplay;

                        }
                        else
                        {
                            _NoImages.Text = "Unable to contact HTbackdrops server...";
                            _NoImages.Visibility = Visibility.Visible;

                        }

                    };

                // Hides any message from a previous search before the new request goes out.
                _NoImages.Visibility = Visibility.Collapsed;

                // The search text is escaped for the query and the request asks for at most ten
                // results. Any exception while starting the request, such as WebClient refusing a
                // second concurrent download, is swallowed by the empty catch.
                this.SearchClient.DownloadStringAsync(new Uri(string.Format("http://htbackdrops.com/api/{0}/searchXML?keywords={1}&default_operator=and&aid=1,5,26&fields=title,keywords,caption,mb_name,mb_alias&inc=keywords,caption,mb_name,mb_aliases&limit=10", "YOUR_HTBACKDROPS_API_KEY", Uri.EscapeDataString(this._ArtistSearch.Text)), UriKind.Absolute));

            }
            catch { }
        }

        private void _ImagesBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Unbinding the list resets the selection to -1 and fires this handler again, which
            // this check ignores.
            if (_ImagesBox.SelectedIndex != -1)
            {

                // The main page background is cleared before the download so the new image
                // replaces it. Both outcomes below reload it through TheArtist.
                downloadartists.ClearBackground(Helpers.MainPage);

                ImageData selectedImage = this._ImagesBox.SelectedItem as ImageData;

                // The same SearchText always hashes to the same name, so a new choice for an
                // artist overwrites the earlier cached picture.
                string FileName = "cache/" + CachingImage.GetFileHash(SearchText);

                TrayProgress.Text = "Saving selected image...";
                TrayProgress.IsVisible = true;

                this.saveClient = new WebClient();
                this.saveClient.OpenReadCompleted += (asender, args) =>
                    {
                        if (args.Error == null)
                        {
                            using (IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication())
                            {
                                // The old file is deleted first so SaveImage writes a fresh file
                                // rather than meeting an existing one.
                                if (isf.FileExists(FileName))
                                {
                                    isf.DeleteFile(FileName);
                                }
                            }

                            CachingImage.SaveImage(args.Result, FileName);

                            downloadartists.TheArtist(SearchText, Helpers.MainPage);

                            

                            TrayProgress.IsVisible = false;

                            _ImagesBox.ItemsSource = null;
                        }
                        else
                        {
                            // The cleared background comes back as it was.
                            downloadartists.TheArtist(SearchText, Helpers.MainPage);
                            TrayProgress.IsVisible = false;
                        }

                    };

                this.saveClient.OpenReadAsync(new Uri(selectedImage.ImageURI.Replace("thumbnail", "intermediate"), UriKind.Absolute));

                // The page goes back at once. The download finishes later, after the page is gone,
                // and its handler still saves the file and refreshes the main page through
                // Helpers.MainPage.
                this.NavigationService.GoBack();
            }
        }

        private void _ImageHolder_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // The tapped Grid is one list item; FindName looks up the image inside that item's
            // template.
            Image backgroundImage = ((Grid)sender).FindName("BackgroundImage") as Image;
            if (backgroundImage != null)
            {
                BitmapImage bitmap = backgroundImage.Source as BitmapImage;

                // Stores the image's own URI under SearchText instead of downloading the file,
                // then opens the pivot page with home=true.
                CachingImage.CachedImageURIWithName(SearchText, bitmap.UriSource.ToString());



                this.NavigationService.Navigate(new Uri("/PivotPage1.xaml?home=true", UriKind.Relative));

            }



        }
        #endregion

        #region image resizing
        public Stream GetBytes(BitmapImage bi)
        {
            // Copies the bitmap's pixels into a WriteableBitmap and wraps the bytes from
            // ToByteArray in a new MemoryStream for the caller.
            var wb = new WriteableBitmap(bi);
            return new MemoryStream(wb.ToByteArray());
        }

        #endregion

        #region image handling

        private void BackgroundImage_ImageFailed(object sender, ExceptionRoutedEventArgs e)
        {
            // The failed image's item grid is collapsed so a broken picture takes no space in the
            // list.
            Grid parentGrid = ((Image)sender).Parent as Grid;
            parentGrid.Visibility = Visibility.Collapsed;

            //recheck the layout
            _ImagesBox.UpdateLayout();
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            base.OnNavigatedFrom(e);

            try
            {
                // Clearing the visual tree when leaving for good releases the loaded images; a
                // page left for another page or app is shown again when it is returned to.
                if (e.NavigationMode == NavigationMode.Back)
                {
                    LayoutRoot.Children.Clear();
                    // Clearing the search client also drops the completion handlers attached to
                    // it.
                    SearchClient = null;
                }
            }
            catch { }


        }

        private void BackgroundImage_ImageOpened(object sender, RoutedEventArgs e)
        {
            Grid parentGrid = ((Image)sender).Parent as Grid;
            // Each item template holds its own busy indicator and text blocks, found by name
            // within the image's parent grid.
            RadBusyIndicator busy = parentGrid.FindName("_Busy") as RadBusyIndicator;

            TextBlock _ResText = parentGrid.FindName("_ResText") as TextBlock;
            TextBlock _ArtistText = parentGrid.FindName("_ArtistText") as TextBlock;

            // Both text blocks are painted with the image's dominant colour.
            var DominantColor = ColorDetection.ColorMath.getDominantColor(((Image)sender));

            _ArtistText.Foreground = new SolidColorBrush(DominantColor);
            _ResText.Foreground = new SolidColorBrush(DominantColor);

            if (busy != null)
            {
                // The busy indicator stops only once its image has loaded; a failed image hides
                // the whole item instead.
                busy.IsRunning = false;
            }

            //recheck the layout
            _ImagesBox.UpdateLayout();
        }

        #endregion




    }
}
