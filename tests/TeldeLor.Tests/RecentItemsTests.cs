/*
 * Works the recent list without the UI. Each played item saves a one-entry queue under its GUID
 * and is then filed through Helpers.AddOrMoveItem. The test checks the order, how repeats are
 * merged, the limit of twelve, and reloading from the store.
 */
using System.Collections.ObjectModel;
using System.Linq;
using TeldeLor.Classes;
using Xunit;

namespace TeldeLor.Tests
{
    public class RecentItemsTests : NewPhone
    {
        private static RecentItem Played(string name, int type)
        {
            RecentItem item = new RecentItem { Name = name, TYPE = type, GUID = System.Guid.NewGuid().ToString() };
            // Saves the queue first, so the item's playlist file exists before it joins the list.
            RecentItemActions.SaveAlbumStore(item.GUID, new ObservableCollection<BramevelFolders> { new BramevelFolders { Name = name } });
            Helpers.AddOrMoveItem(item);
            return item;
        }

        [Fact]
        public void ReplayMovesToTopAndSavingKeepsTwelve()
        {
            DataStore.Recent = new ObservableCollection<RecentItem>();
            RecentItem first = Played("Blue Train", 1);
            Played("Kind of Blue", 1);
            // The same name with a different type counts as a separate entry.
            Played("Blue Train", 2);
            // The same name and type replace the older entry, which then leaves the list.
            RecentItem again = Played("Blue Train", 1);

            Assert.Equal(new[] { "Blue Train", "Blue Train", "Kind of Blue" }, DataStore.Recent.Select(r => r.Name));
            Assert.Same(again, DataStore.Recent[0]);
            Assert.DoesNotContain(first, DataStore.Recent);

            for (int i = 0; i < 12; i++)
            {
                Played("Album " + i, 1);
            }
            Assert.Equal(12, DataStore.Recent.Count);
            Assert.Equal("Album 11", DataStore.Recent[0].Name);
            // An entry pushed past twelve also has its playlist file deleted.
            Assert.False(StoreHas("playlists/" + again.GUID));
            Assert.True(StoreHas("playlists/" + DataStore.Recent[11].GUID));

            DataStore.Recent = null;
            // Clearing the list and loading again reads the saved twelve back.
            RecentItemActions.LoadRecent();
            Assert.Equal(12, DataStore.Recent.Count);
        }
    }
}
