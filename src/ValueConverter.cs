/*
 * Holds the value converters used by XAML bindings. Most of them map a value's text form to a
 * display string, an image path or a visibility: priority icons by theme, trial and video
 * visibility, Yes/No and Animated/Static labels. ImageIcon and RecentImage resolve image addresses
 * through Helpers and the image cache. RecentImage also draws 173 by 173 accent-coloured
 * placeholder bitmaps when there is no image. TrialVisibility, ToggleSwitchConvert and
 * TileSelectConvert give the same result in both directions.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Resources;
using TeldeLor.Classes;

namespace TeldeLor
{
    /// <summary>
    /// An empty group gets PhoneChromeBrush, a non-empty one PhoneAccentBrush. Any value that is
    /// not a SmarterObservableCollection&lt;BramevelFolders&gt;, including null, gives null.
    /// </summary>
    public class GroupToBrushValueConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            SmarterObservableCollection<BramevelFolders> folder = value as SmarterObservableCollection<BramevelFolders>;
            object retValue=null;
            if (folder != null)
            {                
                if (folder.Count == 0)
                {
                   // The cast throws InvalidCastException if the theme resource is not a
                   // SolidColorBrush.
                   retValue = (SolidColorBrush)Application.Current.Resources["PhoneChromeBrush"];
                }
                else
                {
                   retValue = (SolidColorBrush)Application.Current.Resources["PhoneAccentBrush"];
                }
            }
            return retValue;
        }
        
        /// <summary>
        /// Only one-way bindings can use this converter.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }


    }

    /// <summary>
    /// Picks an icon path by two things: whether the value's text contains /Images/accept.png, and
    /// whether the light theme is active.
    /// </summary>
    public class PriorityConvertor : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // Example: under the light theme, "/Images/accept.png" gives
                // "/Images/accept.dark.png" and any other value gives the dark base circle. Under
                // the dark theme the accept path comes back unchanged and any other value gives
                // the plain base circle.
                Visibility lightThemeVisibility=(Visibility)Application.Current.Resources["PhoneLightThemeVisibility"];
                string iconPath = value.ToString();
                if (!iconPath.Contains("/Images/accept.png") && lightThemeVisibility == Visibility.Visible)
                {
                    return "/Images/appbar.basecircle.rest.dark.png";
                }
                else
                {
                    if (!iconPath.Contains("/Images/accept.png"))
                    {
                        return "/Images/appbar.basecircle.rest.png";
                    }
                    else
                    {
                        if (lightThemeVisibility == Visibility.Visible)
                        {
                            return "/Images/accept.dark.png";
                        }
                        else
                            return iconPath;
                    }
                }
            }
            catch
            {
                // A null value makes ToString throw and ends here. So does a missing or
                // non-Visibility theme resource. Both give the text Unknown.
                return "Unknown";
            }
        }

        /// <summary>
        /// Removes every "Priority" from the text, and any result that still contains "Dont"
        /// becomes "Skip". Example: "PriorityHigh" gives "High". A null value gives "Unknown".
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                string processedValue = "Unknown";           
                processedValue = value.ToString().Replace("Priority", "");
               
                if (!processedValue.Contains("Dont"))
                {                   
                    
                    return processedValue;                  
                }
                else
                {                  
                    return "Skip";
                }
            }
            catch
            {
                return "Unknown";
            }
        }
        
    }

    /// <summary>
    /// Ignores the value and returns Visible when DataStore.IsTrialVersion is true, otherwise
    /// Collapsed. Any exception while reading the flag also gives Collapsed.
    /// </summary>
    public class TrialVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {


                if (DataStore.IsTrialVersion)
                {
                    return Visibility.Visible;
                }
                else
                    return Visibility.Collapsed;
            }
            catch
            {
                return Visibility.Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (DataStore.IsTrialVersion)
                {
                    return Visibility.Visible;
                }
                else
                    return Visibility.Collapsed;
            }
            catch
            {
                return Visibility.Collapsed;
            }
        }

    }

    /// <summary>
    /// Compares the lower-cased text with "true", so a bool true or the string "True" gives "Yes"
    /// and anything else gives "No". There is no try block, so a null value throws
    /// NullReferenceException.
    /// </summary>
    public class ToggleSwitchConvert : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value.ToString().ToLower() == "true")
            {
                return "Yes";
            }
            else
                return "No";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value.ToString().ToLower() == "true")
            {
                return "Yes";
            }
            else
                return "No";
        }
    
    }

    /// <summary>
    /// The same test as ToggleSwitchConvert, mapped to "Animated" or "Static"; a null value throws
    /// here too.
    /// </summary>
    public class TileSelectConvert : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value.ToString().ToLower() == "true")
            {
                return "Animated";
            }
            else
                return "Static";
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value.ToString().ToLower() == "true")
            {
                return "Animated";
            }
            else
                return "Static";
        }

    }
    
    /// <summary>
    /// Returns the strings "visible" and "collapsed", not Visibility values. Convert tests the text
    /// for "video", and ConvertBack parses it as a bool. A null or unparsable value gives
    /// "collapsed".
    /// </summary>
    public class VideoVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value.ToString().ToLower() == "video")
                {
                    return "visible";
                }
                else
                    return "collapsed";
            }
            
            catch
            {
                return "collapsed";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (Boolean.Parse(value.ToString()))
                {
                    return "visible";
                }
                else
                    return "collapsed";
            }

            catch
            {
                return "collapsed";
            }
        }
        
    }
    
    public class ImageIcon : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // The http test ignores case, but the ItemDescriptors test does not. A value that
                // is neither goes through Helpers.GetProperURL and then the image cache.
                if (!value.ToString().ToLower().Contains("http://") && !value.ToString().Contains("/Images/ItemDescriptors"))
                {                 
                        return Classes.ImageCaching.CachingImage.CachedImageURI(Helpers.GetProperURL(value.ToString()));                                 
                }
                else
                {
                    if (value.ToString().Contains("/Images/ItemDescriptors"))
                    {
                        // The value is used as a format string. Its {0} is filled with "Dark" on
                        // the light theme and "Light" on the dark one, so
                        // "/Images/ItemDescriptors/{0}/a.png" becomes
                        // "/Images/ItemDescriptors/Dark/a.png".
                        if (DataStore.IsLightTheme)
                        {
                            return String.Format(value.ToString(), "Dark");
                        }
                        else
                            return String.Format(value.ToString(), "Light");
                    }
                    else
                    {
                        if (value.ToString().ToLower().Contains("http://"))
                        {
                            // If the cache lookup fails, the plain address string is returned
                            // instead.
                            try
                            {
                                return Classes.ImageCaching.CachingImage.CachedImageURI(value.ToString());
                            }
                            catch
                            {
                                return value.ToString();
                            }
                        }
                        else
                            return value.ToString();
                    }
                }
            }           
            catch(Exception)
            {
                // Any other failure falls back to the raw value, and a null value gives null.
                return value == null ? null : value.ToString();
            }
        }

        /// <summary>
        /// Uses the same three cases as Convert but without the image cache and without a try
        /// block, so a null value throws. An http value comes back as the original object.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!value.ToString().ToLower().Contains("http://") && !value.ToString().Contains("/Images/ItemDescriptors"))
            {
                return Helpers.GetProperURL(value.ToString());
            }
            else
            {
                if (value.ToString().Contains("/Images/ItemDescriptors"))
                {
                    if (DataStore.IsLightTheme)
                    {
                        return String.Format(value.ToString(), "Dark");
                    }
                    else
                        return String.Format(value.ToString(), "Light");
                }
                else
                    return value;
            }
        }
        
    }

    /// <summary>
    /// Gives the image for a recent tile from its path: a drawn placeholder for a streaming or
    /// empty path, and otherwise a cached server image.
    /// </summary>
    public class RecentImage : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if(value.ToString().Contains("streaming.png"))
                {
                    // Fills a 173 by 173 bitmap with Helpers.SlightAccent, renders the streaming
                    // icon into a second bitmap of the same size, then blits that bitmap over the
                    // full area of the first.
                    WriteableBitmap bitmap = new WriteableBitmap(173, 173);
                    bitmap.FillRectangle(0, 0, 173, 173, Helpers.SlightAccent);

                    Image img = new Image();
                    img.Source = new BitmapImage(new Uri("/Images/PlaceHolders/streaming.png", UriKind.Relative));

                    WriteableBitmap imgBitmap = new WriteableBitmap(173, 173);
                    imgBitmap.Render(img, null);
                    imgBitmap.Invalidate();
                    bitmap.Blit(new Rect(0, 0, 173, 173), imgBitmap, new Rect(0, 0, 173, 173));

                    return bitmap;
                }
                else
                {
                    // Any non-empty path that is not a streaming one goes through GetProperURL and
                    // then the image cache.
                    if (value.ToString() != "")
                    {
                        return Classes.ImageCaching.CachingImage.CachedImageURI(Helpers.GetProperURL(value.ToString()));
                    }
                    else
                    {
                        WriteableBitmap bitmap = new WriteableBitmap(173, 173);
                        // When settings.RecentTileType is set, an empty path also gets the video
                        // icon drawn on the accent fill; otherwise the tile is plain accent
                        // colour.
                        if (settings.RecentTileType)
                        {
                            bitmap.FillRectangle(0, 0, 173, 173, Helpers.SlightAccent);

                            Image img = new Image();
                            img.Source = new BitmapImage(new Uri("/Images/PlaceHolders/Video.png", UriKind.Relative));

                            WriteableBitmap imgBitmap = new WriteableBitmap(173, 173);
                            imgBitmap.Render(img, null);
                            imgBitmap.Invalidate();
                            bitmap.Blit(new Rect(0, 0, 173, 173), imgBitmap, new Rect(0, 0, 173, 173));
                        }
                        else
                        {
                            bitmap.FillRectangle(0, 0, 173, 173, Helpers.SlightAccent);
                        }

                        return bitmap;
                    }
                }
                
            }
            catch
            {
                // A null value, or any failure while drawing or in the cache, gives null, so the
                // tile shows no image.
                return null;
            }
            
        }

        /// <summary>
        /// Applies Helpers.CleanURL first and RecombineURL second to the text. A null value throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            string Url = "";
            Url = Helpers.CleanURL(value.ToString());
            Url = Helpers.RecombineURL(Url);

            return Url;
        }
    }
}
