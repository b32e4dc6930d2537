/*
 * Maps a numeric item type, compared as text, to a media type name. Unlisted numbers give unknown,
 * and a null value gives an empty string through the catch. ConvertBack returns the number 14 or
 * 24 depending on whether the text is empty.
 */
using System;
using System.Windows.Data;
using TeldeLor.Classes;

namespace TeldeLor
{
    //The purpose of this class is to return the media type name for a numeric item type
    public class TypeConvert : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                if (value.ToString() == "1")
                    return "audio";
                else if (value.ToString() == "2")
                    return "video";
                else if (value.ToString() == "3")
                    return "photo";
                else if (value.ToString() == "4")
                    return "internet";
                else if (value.ToString() == "7")
                    return "album";
                else
                    return "unknown";
            }
            catch
            {
                return string.Empty;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // Any non-empty string passes the second test, so only an empty string gives 24,
                // and a null value throws and the catch gives 14.
                if (value.ToString().Contains("streaming.png") || value.ToString() != "")
                    return 14;
                else return 24;
            }
            catch
            {
                return 14;
            }
        }
    }
}
