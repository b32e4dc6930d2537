using System;
using System.Windows.Data;
using TeldeLor.Classes;
using TeldeLor.Classes.ImageCaching;

namespace TeldeLor
{
    //The purpose of this class is to return a matching image based on the URL of the MainMenu items
    public class MenuImage : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                value.ToString().Split(char.Parse("|"));
                //Determine the type
                if (value.ToString().ToLower().Contains("audio") || value.ToString().ToLower().Contains("music"))
                {
                    return "/Images/Tiles/appbar.music.png";
                }
                // Video or movie text that also mentions youtube skips this icon and, unless it
                // matches photo or tag, reaches the YouTube check. Example: youtube videos gives
                // tube.png.
                if (value.ToString().ToLower().Contains("video") || value.ToString().ToLower().Contains("movie"))
                {
                    if (!value.ToString().ToLower().Contains("youtube"))
                        return "/Images/Tiles/appbar.film.png";
                }
                if (value.ToString().ToLower().Contains("photo") || value.ToString().ToLower().Contains("picture"))
                {
                    return "/Images/Tiles/appbar.image.png";
                }
                if (value.ToString().ToLower().Contains("tag"))
                {
                    return "/Images/Tiles/appbar.tag.png";
                }
                if (value.ToString().ToLower().Contains("youtube"))
                {
                    return "/Images/Tiles/tube.png";
                }
                if (value.ToString().ToLower().Contains("internet") || value.ToString().ToLower().Contains("web"))
                {
                    return "/Images/Tiles/appbar.cloud.png";
                }
                return "/Images/ItemDescriptors/Light/folder.png";

            }
            catch
            {
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // File system return value, no need to cache it.
            if (value.ToString().Contains("file://"))
            {
                // Local file paths go back unchanged, so they never reach the cache.
                return value;
            }
            string FullURL = Helpers.GetProperURL(value.ToString());
            return CachingImage.CachedImageURI(FullURL);
        }
    }
}
