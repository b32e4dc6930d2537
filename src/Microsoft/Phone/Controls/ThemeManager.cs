/*
 * Declares light and dark theme values and the theme override scope options.
 */
namespace Microsoft.Phone.Controls
{
    public enum Theme
    {
        Light = 0,
        Dark = 1,
    }
    public enum ThemeManagerOverrideOptions
    {
        None = 0,
        SystemTrayColors = 1,
        SystemTrayAndApplicationBars = 2,
    }
}
