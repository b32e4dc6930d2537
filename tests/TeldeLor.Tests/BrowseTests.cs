/*
 * Drives the app end to end against a local media server seeded with files, and checks the home
 * menu, folder pages, the jump list, search and error banners, along with the requests that reach
 * the server. Each test seeds media with MediaFile, stores the server with StoreServer, launches,
 * then taps controls by name and reads Phone.Screen, where list rows appear as "#index text".
 * Asked gives the request paths received with a given prefix, so tests can check query strings
 * such as the item count sent in trial and paid modes. Connected and Open hold the waits every
 * test needs before it reads the screen.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows;
using StandIn;
using TeldeLor.Classes;
using Telerik.Windows.Controls;
using Xunit;

namespace TeldeLor.Tests
{
    public class BrowseTests : NewPhone
    {
        /// <summary>
        /// Builds the id the app puts into browse and media URLs from a path relative to the media
        /// folder: the UTF-8 bytes in base64 with padding trimmed and '+' and '/' replaced by '-'
        /// and '_', so the value needs no escaping in a query string.
        /// </summary>
        private static string Id(string rel) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(rel)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// Polls the screen text for up to the given seconds, 4 by default, and returns false on
        /// timeout, so callers pass Phone.Screen() as the assertion message to see what was shown
        /// instead.
        /// </summary>
        private static bool Shows(string text, double seconds = 4) => Phone.WaitFor(() => Phone.Screen().Contains(text), seconds);

        // launches against the stored server and waits for the home page's menu
        private void Connected()
        {
            Launch();
            // "#0 Music" as the first home row only holds when no top-level folder sorts before
            // Music; tests seeding one call Launch and wait themselves.
            Assert.True(Shows("#0 Music"), Phone.Screen());
        }

        // taps a home-menu folder and waits for its page to finish loading
        private static void Open(string list, int index)
        {
            Phone.Tap(list, index);
            // The page shows "Loading" while its browse request is pending, so waiting for it to
            // vanish ensures the list is filled before the caller reads it; a request that never
            // finishes fails here after 4 seconds.
            Assert.True(Phone.WaitFor(() => !Phone.Screen().Contains("Loading"), 4), Phone.Screen());
        }

        [Fact]
        public void ConnectListsTheTopLevelFolders()
        {
            MediaFile("Music/Artist/Album/01 Song.mp3");
            MediaFile("Videos/clip.mp4");
            // The stored server requires a login, so the connect step must answer a challenge
            // before the menu appears.
            StoreServer("ann", "secret");

            Connected();

            string screen = Phone.Screen();
            Assert.Contains("#1 Videos", screen);
            Assert.DoesNotContain("connecting", screen);
            // asked once, challenged for the login, then again with it
            Assert.Equal(new[] { "/medialib/browse?format=didlite", "/medialib/browse?format=didlite" }, Asked("/medialib/browse"));
            Assert.True(Helpers.ConnectionMade);
        }

        [Fact]
        public void IconConvertersGiveNoPictureForAFolderWithoutIcon()
        {
            // A null value yields null rather than a broken image, for both the menu and the list
            // icon converters.
            Assert.Null(new MenuImage().Convert(null, typeof(object), null, null));
            Assert.Null(new ImageIcon().Convert(null, typeof(object), null, null));
        }

        [Fact]
        public void BrowseShowsListAlbumAndEmptyFolder()
        {
            for (int i = 0; i < 12; i++)
            {
                // ('L' - i) gives L, K, ..., A for i = 0..11, so the twelve artists are created in
                // reverse order and the page must sort them; only A to J fit the trial count of
                // 10.
                MediaFile("Music/Artist " + (char)('L' - i) + "/x.mp4");
            }
            MediaFile("Albums/Kind of Blue/03 Blue in Green.mp3");
            MediaFile("Albums/Kind of Blue/01 So What.mp3");
            MediaFile("Albums/Kind of Blue/02 Freddie Freeloader.mp3");
            MediaFile("Albums/Kind of Blue/folder.jpg");
            MediaFile("Albums/Mixed/01 All Blues.mp3");
            MediaFile("Albums/Mixed/clip.mp4");
            // MediaFile always creates a file, so an empty folder needs the directory alone.
            System.IO.Directory.CreateDirectory(System.IO.Path.Combine(Media, "Albums/Nothing"));
            StoreServer();
            Launch();
            // With Albums present, Music is the second top-level row because folders sort by name.
            Assert.True(Shows("#1 Music"), Phone.Screen());

            // trial: the server is asked for 10 and the plain list shows them by name
            Open("_MenuList", 1);
            Assert.Equal("Music", ((System.Windows.Controls.TextBlock)Phone.Find("PageTitle")).Text);
            // Single proves the page made exactly one browse-by-id request, carrying the trial
            // count of 10 and a pfid parameter.
            Assert.StartsWith("/medialib/browse?id=" + Id("Music") + "&format=didlite&count=10&pfid=", Asked("/medialib/browse?id=").Single());
            string list = Phone.Screen();
            Assert.Contains("#0 Artist A", list);
            Assert.Contains("#9 Artist J", list);
            // The eleventh and twelfth artists are not shown, so no row #10 exists.
            Assert.DoesNotContain("#10", list);

            // a folder of music only: the album page, tracks by number, its cover fetched
            Phone.Back();
            Open("_MenuList", 0);
            // Albums lists its folders by name: the all-music album at row 0, Mixed at 1 and
            // Nothing at 2.
            Open("_DataBox", 0);
            Assert.StartsWith("/Pages/BrowsePage.xaml?id=" + Id("Albums/Kind of Blue") + "&", Phone.PageUri.OriginalString);
            string album = Phone.Screen();
            Assert.Contains("Kind of Blue", album);
            // The files were created as 03, 01, 02; the pattern requires rows in track-number
            // order, each shown as "number | title" with the leading digits and extension dropped.
            Assert.Matches("#0 1 \\| So What.*\\n.*#1 2 \\| Freddie Freeloader.*\\n.*#2 3 \\| Blue in Green", album);
            // The cover is fetched after the page shows, hence the wait of up to 3 seconds for a
            // request to its /media/ id.
            Assert.True(Phone.WaitFor(() => Asked("/media/" + Id("Albums/Kind of Blue/folder.jpg")).Length > 0, 3));

            // an empty folder
            Phone.Back();
            Open("_DataBox", 2);
            // An empty folder shows one placeholder row rather than an empty list.
            Assert.Contains("#0 No items found", Phone.Screen());

            // a track in a mixed folder (a plain list) keeps its album when tapped
            Phone.Back();
            Open("_DataBox", 1);
            // A folder mixing audio and video falls back to the plain list, where the video shows
            // by name without its extension.
            Assert.Contains("#1 clip", Phone.Screen());
            Phone.Tap("_DataBox", 0);
            // Tapping a track from the plain list still records its folder name as the album.
            Assert.Equal("Mixed", Helpers.AlbumStore.Single().Album);
        }

        [Fact]
        public void PaidBrowseGroupsManyEntriesInTheJumpList()
        {
            // Clears the private static trial flag of the marketplace license through reflection
            // so the app runs as paid for the rest of this test.
            typeof(Microsoft.Phone.Marketplace.LicenseInformation).GetField("m_IsTrial", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
            // 44 "Band NN" names plus six whose first letters test grouping: a leading "The " is
            // skipped, case is folded and a digit goes to "#".
            string[] names = Enumerable.Range(0, 44).Select(i => "Band " + i.ToString("00")).Concat(new[] { "The Alarm", "apple", "Cream", "The Who", "2Pac", "Zappa" }).ToArray();
            foreach (string name in names)
            {
                MediaFile("Music/" + name + "/01 Song.mp3");
            }
            StoreServer();
            Connected();

            Open("_MenuList", 0);
            // Paid mode asks for all entries in one request instead of 10.
            Assert.Contains("count=10000000", Asked("/medialib/browse?id=").Single());
            RadJumpList jump = (RadJumpList)Phone.Find("_RadJList");
            Assert.Equal(Visibility.Visible, jump.Visibility);
            // "#" holds 2Pac, "a" holds The Alarm and apple, "b" the 44 bands, "c" Cream, "w" The
            // Who and "z" Zappa.
            Assert.Equal(new object[] { "#", "a", "b", "c", "w", "z" }, jump.Groups.Select(g => g.Key));
            // The Alarm comes before apple, as sorting "Alarm" and "apple" without case would.
            Assert.Equal(new[] { "The Alarm", "apple" }, jump.Groups.ElementAt(1).Items.Cast<BramevelFolders>().Select(f => f.Name));
            string screen = Phone.Screen();
            // The screen flattens the groups: row #0 is the "#" header, #1 its item, #2 the "a"
            // header.
            Assert.Contains("#0 #", screen);
            Assert.Contains("#1 2Pac", screen);
            Assert.Contains("#2 a", screen);

            // Row 3 is The Alarm, the first item after the "a" header.
            Open("_RadJList", 3);
            Assert.Equal("The Alarm", ((System.Windows.Controls.TextBlock)Phone.Find("PageTitle")).Text);
            Assert.Contains("#0 1 | Song", Phone.Screen());
        }

        [Fact]
        public void SearchOpensTheServersMatches()
        {
            MediaFile("Music/Miles/Kind of Blue/01 So What.mp3");
            MediaFile("Music/Miles/02 Blue World.mp3");
            MediaFile("Music/Coltrane/Blue Train/01 Locomotion.mp3");
            MediaFile("Videos/Red.mp4");
            StoreServer();
            Connected();

            Phone.Tap("_SearchButton");
            Assert.Contains("(SearchWindow)", Phone.Screen());
            Phone.Type("SearchField", "blue");
            Phone.Key("SearchField", "Enter");
            // Waiting for row #2 means all three matches have loaded.
            Assert.True(Shows("#2 Kind of Blue"), Phone.Screen());

            // A search opens the browse page with method=search and the query in the page URI
            // instead of a folder id.
            Assert.Equal("/Pages/BrowsePage.xaml?method=search&name=Search&search=blue&id=1", Phone.PageUri.OriginalString);
            string screen = Phone.Screen();
            Assert.Contains("Search", screen);
            // Matches are folder and track names containing "blue" regardless of case; the video
            // named Red is left out.
            Assert.Contains("#0 Blue Train", screen);
            Assert.Contains("#1 Blue World", screen);
            Assert.DoesNotContain("Red", screen);
            // Search uses its own endpoint with the same trial count of 10.
            Assert.StartsWith("/medialib/search?q=blue&count=10&format=didlite&pfid=", Asked("/medialib/search").Single());

            // a search of more than one word, or with an ampersand, reaches the server whole
            MediaFile("Music/Tom & Jerry/01 Cat.mp3");
            Phone.Back();
            Phone.Tap("_SearchButton");
            Phone.Type("SearchField", "tom & jerry");
            Phone.Key("SearchField", "Enter");
            Assert.True(Shows("#0 Tom & Jerry"), Phone.Screen());
            // The query is percent-encoded, a space as %20 and the ampersand as %26, so it is not
            // split into another parameter; Last picks this second search.
            Assert.StartsWith("/medialib/search?q=tom%20%26%20jerry&count=10", Asked("/medialib/search").Last());
        }

        [Fact]
        public void AReplyThatIsNotDidlShowsTheBannerAndAnItemWithoutIconKeepsItsType()
        {
            MediaFile("Music/Artist/01 Song.mp3");
            StoreServer();
            Connected();

            // Points the selected server at a port whose one reply is plain text rather than
            // DIDL-Lite XML.
            DataStore.SelectedServer.PORT = AnswerOnce(0, "Service unavailable");
            Phone.Tap("_MenuList", 0);
            // An unreadable reply gets this banner, distinct from the one for a failed connection.
            Assert.True(Shows("Can't read the server's reply. / Click to choose new one"), Phone.Screen());
            Phone.Back();

            // A one-item DIDL-Lite reply with no album art; its upnp:class alone must make a tap
            // play it as video, and the port is kept to build the expected URL.
            int port = DataStore.SelectedServer.PORT = AnswerOnce(0, "<DIDL-Lite xmlns=\"urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/\" xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:upnp=\"urn:schemas-upnp-org:metadata-1-0/upnp/\">"
                + "<item id=\"v1\" parentID=\"0\"><dc:title>Clip</dc:title><upnp:class>object.item.videoItem</upnp:class><res>/media/clip.mp4</res></item></DIDL-Lite>");
            Phone.Tap("_MenuList", 0);
            Assert.True(Shows("#0 Clip"), Phone.Screen());
            Phone.Tap("_DataBox", 0);
            // The res path is relative, so the app joins it with the server's host and port.
            Assert.Contains("launcher: MediaPlayerLauncher Media=http://127.0.0.1:" + port + "/media/clip.mp4", Phone.Screen());
        }

        [Fact]
        public void FailuresAtConnectAndDuringBrowse()
        {
            MediaFile("Music/Artist/01 Song.mp3");
            StoreServer("ann", "secret");
            int port = Server.Port;
            // Frees the port so a bare listener can take it.
            Server.Dispose();

            // a server that takes the request and never answers, then goes away
            TcpListener silent = new TcpListener(IPAddress.Loopback, port);
            silent.Start();
            Launch();
            Phone.Wait(0.3);
            // The request is pending with no reply yet, so the home page still shows the
            // connecting state.
            Assert.Contains("connecting to home", Phone.Screen());
            // Closing the accepted connection at once drops the request without any reply, which
            // the app must report as a failure.
            silent.AcceptTcpClient().Close();
            silent.Stop();
            Assert.True(Shows("unable to connect to home"), Phone.Screen());
            Assert.Contains("tap to retry", Phone.Screen());
            // The recent list ignores taps until a connection succeeds, and takes them again once
            // the menu loads.
            Assert.False(Phone.Find("_RecentLists").IsHitTestVisible);

            // wrong credentials: still unable; the right ones: the menu
            Server = new MediaServer(Media, port, "ann", "other");
            Server.Start();
            Phone.Tap("_connect");
            // Requiring a received request proves the failure came from rejected credentials and
            // not from a closed port.
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("unable to connect") && Server.Requests.Count > 0, 4), Phone.Screen());
            Server.Dispose();
            Server = new MediaServer(Media, port, "ann", "secret");
            Server.Start();
            Phone.Tap("_connect");
            Assert.True(Shows("#0 Music"), Phone.Screen());
            Assert.True(Phone.Find("_RecentLists").IsHitTestVisible);

            // the server fails mid-browse: the banner, whose tap opens Settings
            Server.Dispose();
            Phone.Tap("_MenuList", 0);
            Assert.True(Shows("Can't connect to server. / Click to choose new one"), Phone.Screen());
            // _Action is the banner; tapping it opens Settings.
            Phone.Tap("_Action");
            Assert.Equal("/Pages/Settings.xaml", Phone.PageUri.OriginalString);
        }
    }
}
