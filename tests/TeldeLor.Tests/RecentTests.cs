/*
 * Checks the home page's recent list through the UI. Playing an album and then a video records
 * both newest first in recent.xml, with a saved queue under playlists/ and the item's GUID.
 * Reopening, holding and emptying entries are then checked against that file, the store and the
 * screen. Other tests pin an album to Start through ShellTile and follow PivotPage1 deep links
 * built from pageURI, albumname and mediaType.
 */
using System;
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using StandIn;
using TeldeLor.Classes;
using Xunit;

namespace TeldeLor.Tests
{
    /// <summary>The home page's recent items (show, reopen, remove), pinning an album to Start and deep links.</summary>
    public class RecentTests : NewPhone
    {
        // the media server's id of a file or folder (its path, base64url)
        private static string Id(string rel) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(rel)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static void TapItem(string list, string text)
        {
            Assert.True(Phone.WaitFor(() => Regex.IsMatch(Phone.Screen(), "#\\d+ " + Regex.Escape(text)), 4), Phone.Screen());
            // Takes the row index from the first match in the screen text.
            Phone.Tap(list, int.Parse(Regex.Match(Phone.Screen(), "#(\\d+) " + Regex.Escape(text)).Groups[1].Value));
            Assert.True(Phone.WaitFor(() => !Phone.Screen().Contains("Loading"), 4), Phone.Screen());
        }

        /// <summary>
        /// Names in stored order, newest first.
        /// </summary>
        private static string[] Recent() => XDocument.Parse(StoreText("recent.xml")).Root.Elements().Select(e => (string)e.Element("Name")).ToArray();

        /// <summary>
        /// Returns the result of the wait rather than asserting, so callers assert it themselves.
        /// </summary>
        private static bool Playing(string title) => Phone.WaitFor(() => BackgroundAudioPlayer.Instance.Track?.Title == title && BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing, 4);

        // the album Nina/Album (three tracks) played from its cover, then, after leaving the app and coming back, the video Films/Holiday; back home
        private void PlayAlbumThenVideo()
        {
            MediaFile("Nina/Album/01 Song 1.mp3");
            MediaFile("Nina/Album/02 Song 2.mp3");
            MediaFile("Nina/Album/03 Song 3.mp3");
            MediaFile("Films/Holiday.mp4");
            StoreServer();
            Launch();
            // A fresh home page shows the empty-list text.
            Assert.Contains("no recent items", Phone.Screen());
            TapItem("_MenuList", "Nina");
            TapItem("_DataBox", "Album");
            // The cover plays the whole three-track album as one queue.
            Phone.Tap("_AlbumImage");
            Assert.True(Playing("Song 1"));
            Phone.AppBar("home");
            // Leaving the app and coming back must not lose the recent list.
            Phone.Deactivate();
            Phone.Activate();
            TapItem("_MenuList", "Films");
            TapItem("_DataBox", "Holiday");
            // Back returns from the video to the home page.
            Phone.Back();
        }

        [Fact]
        public void TheHomePageListsWhatWasPlayedLastFirstAsRowsOrHubTiles()
        {
            PlayAlbumThenVideo();
            string screen = Phone.Screen();
            // Rows read "name | kind | count". The video, played last, comes first, and the album
            // shows its 3 tracks.
            Assert.Matches("#0 Holiday \\| video \\| 1\\s+#1 Album \\| album \\| 3", screen);
            Assert.DoesNotContain("no recent items", screen);

            // the panorama's rows are RecentItemControls, each showing its own item
            Phone.Open("/MainPage.xaml");
            // The panorama's rows show "name | count".
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("#1 Album | 3"), 4), Phone.Screen());
            Assert.Contains("#0 Holiday", Phone.Screen());
            Phone.Back();

            // the "Now playing" setting shows them as hub tiles
            Phone.Tap("_SettingsImage");
            // _Rununderlock switches the recent list to hub tiles.
            Phone.Tap("_Rununderlock");
            Assert.True(settings.RecentTileType);
            Phone.Back();
            // The row may come wrapped in a ContentControl; either way its content must be a
            // HubTile titled with the item's name.
            Assert.Equal("Album", Assert.IsType<HubTile>(Phone.Item("_RecentLists", 1) is ContentControl item ? item.Content : Phone.Item("_RecentLists", 1)).Title);
            Assert.Matches("#0 Holiday\\s+#1 Album\\s", Phone.Screen());
        }

        [Fact]
        public void ReopeningPlaysTheSavedQueueAgainAndMovesItToTheTop()
        {
            PlayAlbumThenVideo();
            // Stops the player, so the wait below sees the reopened album start fresh.
            BackgroundAudioPlayer.Instance.Stop();
            string album = DataStore.Recent[1].GUID;

            Phone.Tap("_RecentLists", 1);
            // Reopening passes random=False, and the saved queue plays in track order.
            Assert.Equal("/Pages/MusicPlayscreen.xaml?random=False", Phone.PageUri.OriginalString);
            Assert.True(Playing("Song 1"));
            Assert.Equal(new[] { "Song 1", "Song 2", "Song 3" }, XDocument.Parse(StoreText("audiotracks.xml")).Root.Elements().Select(e => (string)e.Element("Name")));
            // Reopening the album moves it to the top.
            Assert.Equal(new[] { "Album", "Holiday" }, Recent());

            Phone.AppBar("home");
            Phone.Tap("_RecentLists", 1);
            // With default settings, the video reopens through the media player launcher at its
            // server address.
            Assert.Matches("launcher: MediaPlayerLauncher Media=http://127.0.0.1:" + Server.Port + "/media/" + Id("Films/Holiday.mp4") + ".mp4", Phone.Screen());
            Assert.Equal(new[] { "Holiday", "Album" }, Recent());

            // a remembered queue that is empty is dropped, and stays dropped
            RecentItemActions.SaveAlbumStore(album, new ObservableCollection<BramevelFolders>());
            Phone.Tap("_RecentLists", 1);
            // Tapping the emptied entry leaves the app on the home page.
            Assert.Equal("/PivotPage1.xaml?home=true", Phone.PageUri.OriginalString);
            Assert.Equal(new[] { "Holiday" }, Recent());
            Assert.False(StoreHas("playlists/" + album));
            // The "== playing" section follows the one remaining row.
            Assert.Matches("#0 Holiday \\| video \\| 1\\s+== playing", Phone.Screen());

            // so is a remembered video that is empty
            RecentItemActions.SaveAlbumStore(DataStore.Recent[0].GUID, new ObservableCollection<BramevelFolders>());
            Phone.Tap("_RecentLists", 0);
            Assert.Empty(Recent());
        }

        // the name in the page's query, as the page reads it
        private static string QueryName(Uri uri) => Uri.UnescapeDataString(uri.OriginalString.Split('&').Single(p => p.StartsWith("name=")).Substring(5));

        [Fact]
        public void ReopeningAVideoOrPhotoKeepsAnAmpersandOrHashInItsName()
        {
            MediaFile("Films/Tom & Jerry #1.mp4", Mp4(5));
            MediaFile("Photos/Sun & Sea.png");
            StoreServer();
            Launch();
            Phone.Tap("_SettingsImage");
            // With _CustomVideo set, a video opens in the app's own page, whose CoreVideo element
            // is checked below.
            Phone.Tap("_CustomVideo");
            Phone.Back();
            TapItem("_MenuList", "Films");
            TapItem("_DataBox", "Tom & Jerry #1");
            Phone.Back();
            Phone.Back();
            TapItem("_MenuList", "Photos");
            TapItem("_DataBox", "Sun & Sea");
            Phone.Back();
            Phone.Back();

            // Row 1 is the video, since the photo was opened after it.
            Phone.Tap("_RecentLists", 1);
            // The name read back from the query keeps its "&" and "#", so it was escaped when the
            // URI was built.
            Assert.Equal("Tom & Jerry #1", QueryName(Phone.PageUri));
            Assert.Equal("http://127.0.0.1:" + Server.Port + "/media/" + Id("Films/Tom & Jerry #1.mp4") + ".mp4", ((MediaElement)Phone.Find("CoreVideo")).Source.AbsoluteUri);

            // the panorama's rows open the item themselves as well as through the home page's handler
            Phone.Open("/MainPage.xaml");
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("#1 Sun & Sea"), 4), Phone.Screen());
            // Taps the name inside the row's own control rather than the row.
            Phone.Tap("_RecentLists", 1, "_RecentItemName");
            Assert.StartsWith("/Pages/pictures.xaml", Phone.PageUri.OriginalString);
            // Both the current page and the page under it in the back stack carry the name, so
            // both navigations escaped it.
            Assert.All(new[] { Phone.PageUri, Phone.CurrentPage.NavigationService.BackStack.First().Source }, u => Assert.Equal("Sun & Sea", QueryName(u)));
            Phone.Open("/MainPage.xaml");
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("#1 Tom & Jerry #1"), 4), Phone.Screen());
            Phone.Tap("_RecentLists", 1, "_RecentItemName");
            Assert.All(new[] { Phone.PageUri, Phone.CurrentPage.NavigationService.BackStack.First().Source }, u => Assert.Equal("Tom & Jerry #1", QueryName(u)));
        }

        [Fact]
        public void HoldingARecentItemRemovesItAndItsQueue()
        {
            PlayAlbumThenVideo();
            // Keeps both GUIDs to check their playlist files after the removal.
            string video = DataStore.Recent[0].GUID, album = DataStore.Recent[1].GUID;
            Assert.True(StoreHas("playlists/" + video));

            // The row's hold menu removes only that entry.
            Phone.Menu("_RecentLists", 0, "remove");
            Assert.Equal(new[] { "Album" }, Recent());
            Assert.False(StoreHas("playlists/" + video));
            // The other entry's saved queue stays.
            Assert.True(StoreHas("playlists/" + album));
            Assert.Matches("#0 Album \\| album \\| 3\\s+== playing", Phone.Screen());
        }

        [Fact]
        public void PinningAnAlbumMakesAStartTileThatOpensIt()
        {
            MediaFile("Nina/Album/01 Song 1.mp3");
            MediaFile("Nina/Album/02 Song 2.mp3");
            StoreServer();
            Launch();
            TapItem("_MenuList", "Nina");
            TapItem("_DataBox", "Album");
            // The tile's URI is the album's browse page, with its path id and name.
            string tile = "/Pages/BrowsePage.xaml?id=" + Id("Nina/Album") + "&name=Album&method=browse";

            // Pinning adds a tile with the album and artist names.
            Phone.Tap("_PinRectangle");
            Assert.Contains("start tile: " + tile + " | Album | Nina", Phone.Screen());
            // Two images are written under Shared/ShellContent for the tile.
            Assert.Equal(2, IsolatedStorageFile.GetUserStoreForApplication().GetFileNames("Shared/ShellContent/*.jpg").Length);

            // the tile opens the album, which knows it is pinned: the pin now unpins it
            Phone.AppBar("home");
            // Opens the newest tile's URI, as tapping it on Start would.
            Phone.Open(ShellTile.ActiveTiles.Last().NavigationUri.OriginalString);
            Assert.Equal(tile, Phone.PageUri.OriginalString);
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("#1 2 | Song 2"), 4), Phone.Screen());
            Assert.Contains("Album", Phone.Screen());
            // Opened from its tile, the album knows it is pinned, so the pin removes the tile and
            // leaves only the app's own tile.
            Phone.Tap("_PinRectangle");
            Assert.Single(ShellTile.ActiveTiles);
            Assert.DoesNotContain("start tile:", Phone.Screen());

            // the cover's menu pins it again, once however often it is chosen
            Phone.Menu("_AlbumImage", -1, "pin to start");
            Phone.Menu("_AlbumImage", -1, "pin to start");
            // However often "pin to start" is chosen, exactly one tile other than the app's "/"
            // tile exists.
            Assert.Equal(tile, ShellTile.ActiveTiles.Single(t => t.NavigationUri.OriginalString != "/").NavigationUri.OriginalString);
            Phone.Tap("_PinRectangle");
            Assert.Single(ShellTile.ActiveTiles);
        }

        [Fact]
        public void DeepLinkOpensTheFolderOrPlaysTheVideo()
        {
            MediaFile("Nina/Album/01 Song 1.mp3");
            MediaFile("Films/Holiday.mp4");
            StoreServer();
            Launch();

            // mediaType=1 sends the link on to the folder's browse page; the name "Nina%20Album"
            // arrives there as "Nina+Album".
            Phone.Open("/PivotPage1.xaml?pageURI=" + Id("Nina/Album") + "&albumname=Nina%20Album&mediaType=1");
            Assert.Equal("/Pages/BrowsePage.xaml?id=" + Id("Nina/Album") + "&name=Nina+Album&method=browse", Phone.PageUri.OriginalString);
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("Song 1"), 4), Phone.Screen());
            Assert.Contains("Nina Album", Phone.Screen());
            // back on the linked home page, the link is not followed again
            Phone.Back();
            // Back returns to the linked home page, which does not follow the link a second time.
            Assert.StartsWith("/PivotPage1.xaml?pageURI=", Phone.PageUri.OriginalString);

            string media = "http://127.0.0.1:" + Server.Port + "/media/" + Id("Films/Holiday.mp4") + ".mp4";
            // mediaType=2 treats pageURI as a media address and opens the video page with that
            // address escaped.
            Phone.Open("/PivotPage1.xaml?pageURI=" + media + "&albumname=Holiday&mediaType=2");
            Assert.Equal("/Pages/VideoPlayer.xaml?uri=" + Uri.EscapeDataString(media) + "&name=Holiday", Phone.PageUri.OriginalString);
            Assert.Equal(media, ((MediaElement)Phone.Find("CoreVideo")).Source.AbsoluteUri);
        }
    }
}
