/*
 * Builds a tile bitmap for a recent item from its URL text by painting the phone accent color as a
 * backdrop and rendering an image on top with uniform fill. Text containing streaming.png gets a
 * packaged streaming placeholder. Other non-empty text is expanded to a full URL and loaded
 * through the image cache. Empty text gets a packaged video placeholder on a wider canvas.
 * ConvertBack runs the text through two Helpers URL routines and returns the resulting string.
 */
using System;
using System.Windows.Data;
using TeldeLor.Classes;
using TeldeLor.Classes.ImageCaching;
using Microsoft.Phone.Controls;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;

namespace TeldeLor
{
    //The purpose of this class is to return a mathcing image based on the URL of the recent items
    public class LandscapeRecentImage : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value.ToString().Contains("streaming.png"))
                {
                    // The resource is cast directly to SolidColorBrush, so if it is missing or is
                    // another brush type the cast throws and the catch returns null.
                    SolidColorBrush brush = (SolidColorBrush)Application.Current.Resources["PhoneAccentBrush"];
                    WriteableBitmap composterImage = new WriteableBitmap(200, 200);
                    composterImage.FillRectangle(0, 0, 300, 200, brush.Color);

                    Image imageToComposite = new Image();
                    imageToComposite.Source = new BitmapImage(new Uri("/Images/PlaceHolders/streaming.png", UriKind.Relative));
                    imageToComposite.Width = 200; imageToComposite.Height = 200;
                    imageToComposite.Stretch = Stretch.UniformToFill;

                    // The Image element is rendered off-screen into its own bitmap, and Invalidate
                    // is needed before its pixels can be read by the Blit that follows.
                    WriteableBitmap image = new WriteableBitmap(200, 200);
                    image.Render(imageToComposite, null);
                    image.Invalidate();

                    // Copies the full 200 by 200 rendered image onto the backdrop at the origin.
                    composterImage.Blit(new Rect(0, 0, 200, 200), image, new Rect(0, 0, 200, 200));
                    return composterImage;
                }
                else if (value.ToString() != "")
                {
                    SolidColorBrush brush = (SolidColorBrush)Application.Current.Resources["PhoneAccentBrush"];
                    // GetProperURL expands the bound text into the address passed to the cache
                    // lookup.
                    string FullURL = Helpers.GetProperURL(value.ToString());

                    WriteableBitmap composterImage = new WriteableBitmap(200, 200);
                    composterImage.FillRectangle(0, 0, 300, 200, brush.Color);

                    Image imageToComposite = new Image();
                    imageToComposite.Source = CachingImage.CachedImageURI(FullURL);
                    imageToComposite.Width = 200; imageToComposite.Height = 200;
                    imageToComposite.Stretch = Stretch.UniformToFill;

                    WriteableBitmap image = new WriteableBitmap(200, 200);
                    image.Render(imageToComposite, null);
                    image.Invalidate();

                    composterImage.Blit(new Rect(0, 0, 200, 200), image, new Rect(0, 0, 200, 200));
                    return composterImage;
                }
                else
                {
                    // This canvas is 300 pixels wide, so after the 200-pixel image is copied at
                    // the left, the rightmost 100 pixels stay plain accent color.
                    WriteableBitmap composterImage = new WriteableBitmap(300, 200);
                    SolidColorBrush brush = (SolidColorBrush)Application.Current.Resources["PhoneAccentBrush"];
                    composterImage.FillRectangle(0, 0, 300, 200, brush.Color);

                    Image imageToComposite = new Image();
                    imageToComposite.Source = new BitmapImage(new Uri("/Images/PlaceHolders/Video.png", UriKind.Relative));
                    imageToComposite.Width = 200; imageToComposite.Height = 200;
                    imageToComposite.Stretch = Stretch.UniformToFill;
                    WriteableBitmap image = new WriteableBitmap(200, 200);
                    image.Render(imageToComposite, null);
                    image.Invalidate();
                    composterImage.Blit(new Rect(0, 0, 200, 200), image, new Rect(0, 0, 200, 200));
                    return composterImage;
                }
            }
            catch
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // No try block guards this method, so a null value or a failure in either Helpers call
            // propagates to the binding.
            string val = Helpers.CleanURL(value.ToString());
            val = Helpers.RecombineURL(val);
            return val;
        }
    }
}
