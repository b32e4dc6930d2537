/*
 * Supplies a data-binding converter that ignores its input and returns a fixed background image
 * brush at 30% opacity, in both binding directions. Any failure while building the brush yields
 * null instead of an exception.
 */
using System;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace TeldeLor
{
    //The purpose of this class is to return a faded background image brush
    public class BackgroundImageVisibility : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // A new brush is built on every call, so bound elements never share one instance.
                var brush = new ImageBrush();
                brush.ImageSource = new BitmapImage(new Uri("/Images/Backgrounds/background_dt.jpg", UriKind.Relative));
                brush.Opacity = 0.3;
                return brush;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Mirrors Convert exactly; value and parameter are never read.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                var brush = new ImageBrush();
                brush.ImageSource = new BitmapImage(new Uri("/Images/Backgrounds/background_dt.jpg", UriKind.Relative));
                brush.Opacity = 0.3;
                return brush;
            }
            catch
            {
                return null;
            }
        }
    }
}
