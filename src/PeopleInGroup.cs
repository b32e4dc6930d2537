/*
 * Holds a named group of BramevelFolders items, keyed by its title. HasItems reports whether the
 * group has any items.
 */
namespace TeldeLor
{
    public class PeopleInGroup : SmarterObservableCollection<TeldeLor.Classes.BramevelFolders>
    {
        public PeopleInGroup(string Title)
        {
            this.Key = Title;
        }

        public string Key { get; set; }
        public bool HasItems { get { return this.Count > 0; } }
    }
}
