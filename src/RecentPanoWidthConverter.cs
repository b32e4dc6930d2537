using System;
using System.Windows.Data;
using TeldeLor.Classes;

namespace TeldeLor
{
    //The purpose of this class is to return the panorama width based on the recent tile type setting
    public class RecentPanoWidthConverter : IValueConverter
    {
        /// <summary>
        /// The value is ignored; the width depends only on the recent tile type setting.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // True gives the narrower 780 width; false, or any failure reading the setting,
                // gives 900.
                if (settings.RecentTileType)
                    return 780;
                else
                    return 900;
            }
            catch
            {
                return 900; // default to portrait             
            }
        }

        /// <summary>
        /// Returns the same width as Convert, so binding back never changes the setting.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (settings.RecentTileType)
                    return 780;
                else 
                    return 900;
            }
            catch
            {
                return 900; // default to portrait               
            }
        }
    }
}
