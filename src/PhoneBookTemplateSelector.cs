using System.Windows;
using Telerik.Windows.Controls;

namespace Telerik.Examples.WP.JumpList
{
    /// <summary>
    /// Picks the jump list's item template: folders get the folder row, media items the item row.
    /// The templates are the application's resources "PhoneBookFolderTemplate" and "PhoneBookItemTemplate".
    /// </summary>
    public class PhoneBookTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            TeldeLor.Classes.BramevelFolders folder = item as TeldeLor.Classes.BramevelFolders;
            string key = folder != null && folder.Type == "folder" ? "PhoneBookFolderTemplate" : "PhoneBookItemTemplate";
            return Application.Current.Resources[key] as DataTemplate;
        }
    }
}
