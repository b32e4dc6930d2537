/*
 * Turns a transfer state, compared by its ToString text, into a short friendly status message for
 * display. Convert walks a fixed chain of exact, case-sensitive string matches and falls back to a
 * generic message for anything else. ConvertBack does not reverse this: it ignores its input and
 * returns the same faded background brush that BackgroundImageVisibility builds.
 */
using System;
using System.Windows.Data;
using TeldeLor.Classes;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace TeldeLor
{
    //The purpose of this class is to return the background state from TransferRequestState
    public class BackgroundStatusConvert : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // Each branch calls ToString again, and a null value throws here, which the catch
                // turns into null. Example: Transferring yields Downloading, while any text not
                // listed, including different casing such as completed, falls through to the final
                // else.
                if (value.ToString() == "None")
                    return "Waiting for queue";
                else if (value.ToString() == "Transferring")
                    return "Downloading";
                else if (value.ToString() == "Waiting")
                    return "Waiting";
                else if (value.ToString() == "WaitingForWiFi")
                    return "I need WiFi";
                else if (value.ToString() == "WaitingForExternalPower")
                    return "I need power";
                else if (value.ToString() == "WaitingForExternalPowerDueToBatterySaverMode")
                    return "Can't download in battery saver mode";
                else if (value.ToString() == "WaitingForNonVoiceBlockingNetwork")
                    return "I need a decent network";
                else if (value.ToString() == "Paused")
                    return "Paused";
                else if (value.ToString() == "Completed")
                    return "I'm done";
                else
                    return "To be honest, I'm not sure";
            }
            catch
            {
                return null;
            }
        }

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
