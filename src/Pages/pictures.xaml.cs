/*
 * A page that shows one picture and saves it to the phone's picture library. The query string
 * supplies "uri" and "name". The uri is passed through Helpers.GetProperURL and loaded through
 * ImageCaching's cached source. Once the image is ready, the app bar is shown and the loading
 * indicator stops. This happens on navigation if the cached file already exists, otherwise when
 * ImageOpened or SizeChanged fires. Save converts ImageToSave to bytes and writes them with
 * MediaLibrary.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using Microsoft.Phone.Controls;
using System.Windows.Resources;
using TeldeLor.Classes;
using Microsoft.Phone.Tasks;
using Microsoft.Xna.Framework.Media;
using System.Windows.Media.Imaging;

namespace TeldeLor.Pages
{
    public partial class pictures : PhoneApplicationPage
    {
        public BitmapImage ImageToSave;
        public Microsoft.Phone.Shell.ApplicationBar ThisAppBar;
        public string picName;

        public pictures()
        {
            InitializeComponent();
            ImageToSave = new BitmapImage();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            ThisAppBar = ApplicationBar as Microsoft.Phone.Shell.ApplicationBar;

            // Both keys are read directly, so any query string must carry both "uri" and "name",
            // or the lookup throws.
            if (NavigationContext.QueryString.Count > 0)
            {
                string imageUrl = NavigationContext.QueryString["uri"];
                picName = NavigationContext.QueryString["name"];
                imageUrl = Helpers.GetProperURL(imageUrl);
                _picture.Source = ImageCaching.CachingImage.CachedImageURI(imageUrl);
                // ImageToSave is taken again on ImageOpened and SizeChanged, so it follows the
                // image's current source.
                ImageToSave = _picture.Source as BitmapImage;

                // The cache file is named by the URL's hash, so an existing file means the picture
                // needs no wait for ImageOpened.
                if(ImageCaching.CachingImage.ImageFileExists(ImageCaching.CachingImage.GetFileHash(imageUrl)))
                {
                    ThisAppBar.IsVisible = true;
                    _Loading.IsRunning = false;
                }
            }
        }

        private void _picture_ImageOpened(object sender, RoutedEventArgs e)
        {
            _Loading.IsRunning = false;
            ThisAppBar.IsVisible = true;
            ImageToSave = _picture.Source as BitmapImage;
        }

        private void _Zoomer_PinchCompleted(object sender, PinchGestureEventArgs e)
        {
            
        }

        private void _SavePicture_Click(object sender, EventArgs e)
        {
            _Loading.IsRunning = true;
            _SorryMessage.Text = "saving photo";
            _BottomMessage.Text = "please wait...";
            MediaLibrary medialib = new MediaLibrary();
            byte[] content = Classes.CollectionHelpers.ConvertToBytes(ImageToSave);
            // The page's Name is used when no picture name was passed.
            medialib.SavePicture(string.IsNullOrEmpty(picName) ? this.Name : picName, content);
            // The library is disposed right after the single save.
            medialib.Dispose();
            MessageBox.Show(string.Format("{0} saved to picture library", picName), "Photo saved", MessageBoxButton.OK);
            _Loading.IsRunning = false;
        }

        private void _picture_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _Loading.IsRunning = false;
            ThisAppBar.IsVisible = true;
            ImageToSave = _picture.Source as BitmapImage;
        }
    }
}
