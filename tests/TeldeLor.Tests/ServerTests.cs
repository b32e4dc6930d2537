/*
 * Exercises the app's server list and settings pages through the simulated phone: adding,
 * validating, selecting, editing and deleting servers. Each test checks both the in-memory
 * DataStore and the servers.xml or settings.xml the app writes to isolated storage. Tests needing
 * a second server start m_Other on the same media folder, so which server receives a browse
 * request shows which one is selected. Stored() flattens servers.xml so that one assertion covers
 * each entry's name, selection flag and list icon. Settings and selection are re-checked after the
 * app is closed or tombstoned, forgotten and launched again, proving they are read back from
 * storage.
 */
using System;
using System.Collections.ObjectModel;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using StandIn;
using TeldeLor.Classes;
using Xunit;

namespace TeldeLor.Tests
{
    public class ServerTests : NewPhone
    {
        /// <summary>
        /// Second media server on the same folder, created only by tests that need two servers; it
        /// stays null otherwise, which is why Dispose uses the null-conditional call.
        /// </summary>
        private MediaServer m_Other;

        /// <summary>
        /// The base phone and media server are torn down first, then the extra server if one was
        /// started.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            m_Other?.Dispose();
        }

        // Home (selected) is the test's media server; Work is a second server on the same folder.
        private void StoreTwoServers(bool workSelected)
        {
            // StoreServer saves the test's own server as the only entry. LoadServers reads it back
            // into DataStore so a second entry can be appended and the whole list saved again.
            StoreServer();
            m_Other = new MediaServer(Media, 0, null, null);
            m_Other.Start();
            RecentItemActions.LoadServers();
            // Entry 0 is Home. Its flag is always the opposite of Work's, so exactly one stored
            // server is selected.
            DataStore.ConnectionDetails[0].SELECTED = !workSelected;
            DataStore.ConnectionDetails.Add(new Servers { Name = "Work", URI = "http://127.0.0.1", PORT = m_Other.Port, SELECTED = workSelected, ID = Guid.NewGuid() });
            RecentItemActions.SaveServers();
            // Clearing the in-memory list and selection makes the next launch build them from
            // servers.xml rather than reuse what this helper set up.
            DataStore.ConnectionDetails = null;
            DataStore.SelectedServer = null;
        }

        /// <summary>
        /// Only the three fields checked on save are typed; login name and password are left as
        /// they are.
        /// </summary>
        private static void Fill(string name, string url, string port)
        {
            Phone.Type("_DisplayName", name);
            Phone.Type("_ServerURL", url);
            Phone.Type("_ServerPort", port);
        }

        // servers.xml as "name selected image", one per server
        private static string[] Stored() => XDocument.Parse(StoreText("servers.xml")).Root.Elements("Servers")
            .Select(s => s.Element("Name").Value + " " + s.Element("SELECTED").Value + " " + s.Element("IMAGE")?.Value).ToArray();

        // the home page listed the server's top level
        private static bool Connected(MediaServer server) => Phone.WaitFor(() => Helpers.ConnectionMade && server.Requests.Any(r => r.StartsWith("/medialib/browse")), 5);

        [Fact]
        public void AddingTheFirstServerSelectsItAndTheHomePageConnects()
        {
            // The server is stored only so that its port is known; the file is deleted before
            // launch so the app starts with no servers at all.
            StoreServer();
            int port = Server.Port;
            IsolatedStorageFile.GetUserStoreForApplication().DeleteFile("servers.xml");
            // The answer is queued before launch for the no-server message box shown at start.
            Phone.Answer(MessageBoxResult.OK);
            Launch();

            Fill("Home", "http://127.0.0.1", port.ToString());
            Phone.Type("_LoginName", "me");
            Phone.Type("_Password", "pw");
            Phone.AppBar("save");

            Assert.Contains("#0 Home", Phone.Screen());
            // The first server added is selected at once and gets the accept icon.
            Assert.Equal(new[] { "Home true /Images/accept.png" }, Stored());
            Assert.Contains("<LOGINNAME>me</LOGINNAME>", StoreText("servers.xml"));
            Assert.Equal("Home", DataStore.SelectedServer.Name);
            Phone.Back();
            Assert.True(Connected(Server));

            Phone.Tap("_SettingsImage");
            Phone.AppBar("New Server");
            Fill("Work", "https://work.example", "443");
            Phone.AppBar("save");
            Assert.Contains("#1 Work", Phone.Screen());
            // A later server is stored unselected with the plain icon, and the selection stays on
            // Home.
            Assert.Equal(new[] { "Home true /Images/accept.png", "Work false /Images/appbar.basecircle.rest.png" }, Stored());
            Assert.Equal("Home", DataStore.SelectedServer.Name);
        }

        [Fact]
        public void AServerWithoutNameNumericPortOrHttpUrlIsNotSaved()
        {
            // Queued answer for the no-server message box at launch, which opens the add page.
            Phone.Answer(MessageBoxResult.OK);
            Launch();

            foreach (var (name, url, port, message) in new[]
            {
                ("", "http://127.0.0.1", "80", "You must enter a name for this server"),
                ("Home", "http://127.0.0.1", "8o", "Please enter a valid port number"),
                ("Home", "ftp://127.0.0.1", "80", "Please enter a valid URL"),
            })
            {
                Fill(name, url, port);
                // Every rejected save shows a box, so an answer is queued before each tap.
                Phone.Answer(MessageBoxResult.OK);
                Phone.AppBar("save");
                // The phone records a box as its text followed by two spaces and the chosen
                // button.
                Assert.Equal(message + "  [ok]", Phone.MessageBoxes.Last());
                Assert.Equal("/Pages/AddNewServer.xaml", Phone.PageUri.OriginalString);
            }
            // None of the three rejected forms reached storage.
            Assert.False(StoreHas("servers.xml"));
        }

        [Fact]
        public void TappingAServerSelectsItAndTheHomePageConnectsToIt()
        {
            StoreTwoServers(false);
            Launch();
            Assert.True(Connected(Server));

            Phone.Tap("_SettingsImage");
            // Tapping list index 1 selects Work; the icons and flags of the two entries swap.
            Phone.Tap("_ConnectionSources", 1);

            Assert.Equal("Work", DataStore.SelectedServer.Name);
            Assert.Equal(new[] { "Home false /Images/appbar.basecircle.rest.png", "Work true /Images/accept.png" }, Stored());
            Phone.Back();
            Assert.True(Connected(m_Other));
        }

        [Fact]
        public void EditingTheSelectedServerIsUsedAtOnce()
        {
            StoreServer();
            // m_Other is started but never stored; editing the one stored entry to its port is the
            // only way the app can reach it.
            m_Other = new MediaServer(Media, 0, null, null);
            m_Other.Start();
            Launch();
            Assert.True(Connected(Server));

            Phone.Tap("_SettingsImage");
            Phone.Menu("_ConnectionSources", 0, "edit");
            string form = Phone.Screen();
            Assert.Contains("edit server", form);
            Assert.Contains("_DisplayName: Home", form);
            Assert.Contains("_ServerPort: " + Server.Port, form);
            Phone.Type("_DisplayName", "Den");
            Phone.Type("_ServerPort", m_Other.Port.ToString());
            // the help page and back keep the edits
            Phone.Tap("_Help");
            Phone.Back();
            Assert.Contains("_DisplayName: Den", Phone.Screen());
            Phone.AppBar("save");

            Assert.Contains("#0 Den", Phone.Screen());
            Assert.Single(DataStore.ConnectionDetails);
            // The edited entry is the very object held as SelectedServer, so the new port is used
            // without reloading the list.
            Assert.Same(DataStore.ConnectionDetails[0], DataStore.SelectedServer);
            Assert.Contains("<PORT>" + m_Other.Port + "</PORT>", StoreText("servers.xml"));
            Assert.Equal(new[] { "Den true /Images/accept.png" }, Stored());
            Phone.Back();
            Assert.True(Connected(m_Other));
        }

        [Fact]
        public void DeletingTheSelectedServerSelectsTheFirstLeft()
        {
            StoreTwoServers(true);
            Launch();
            Assert.True(Connected(m_Other));
            Phone.Tap("_SettingsImage");

            // Work is the selected one here, so deleting it leaves Home, the first remaining
            // entry, selected.
            Phone.Menu("_ConnectionSources", 1, "delete");

            Assert.DoesNotContain("Work", Phone.Screen());
            Assert.Equal(new[] { "Home true /Images/accept.png" }, Stored());
            Assert.Equal("Home", DataStore.SelectedServer.Name);
            Phone.Back();
            Assert.True(Connected(Server));
        }

        [Fact]
        public void AStoredListWithNoServerSelectedIsKept()
        {
            StoreTwoServers(false);
            RecentItemActions.LoadServers();
            // Both entries are now unselected; reloading must keep the list as it is and select
            // nothing.
            DataStore.ConnectionDetails[0].SELECTED = false;
            RecentItemActions.SaveServers();

            RecentItemActions.LoadServers();
            Assert.Equal(2, DataStore.ConnectionDetails.Count);
            // Each line ends in a space because no IMAGE value is stored for either entry.
            Assert.Equal(new[] { "Home false ", "Work false " }, Stored());
        }

        [Fact]
        public void SettingsAreShownStoredAndReadBackAtTheNextLaunch()
        {
            StoreServer();
            Launch();
            Phone.Tap("_SettingsImage");
            // Force profile starts on, so the toggle loop below turns it off.
            Assert.Contains("Force profile: on", Phone.Screen());
            Phone.Type("_ProfileGUID", "my-profile");
            Phone.Select("_bufferSelect", 3);
            // Each toggle is tapped once, flipping it from its starting value.
            string[] toggles = { "_ForcedProfile", "_CustomVideo", "_AllowLandscape", "_Rununderlock", "_MusicArt", "_TileArt", "_VibrateTouch", "_MovieArt", "__TVArt", "_DownloadBattery", "_Download3G" };
            foreach (string toggle in toggles)
            {
                Phone.Tap(toggle);
            }
            Assert.True(settings.UseCustomVideoPortal && settings.RecentTileType && settings.DownloadMusicArt && settings.TileArt && settings.AVibe);
            Assert.False(settings.ForceGUID);
            Phone.Back();
            // Carriage returns are stripped so the check does not depend on line endings. Buffer
            // index 3 is stored as 00:01:00 and shown later as 60 seconds.
            Assert.Contains("<string>my-profile</string>\n  <string>00:01:00</string>\n  <string>3</string>", StoreText("settings.xml").Replace("\r", ""));

            Phone.Close();
            // Forgetting the app after closing makes the next launch read every value back from
            // settings.xml.
            ForgetApp();
            Launch();
            Assert.True(settings.AllowLandscape && settings.DownloadMovieArt && settings.DownloadTVArt && settings.DownloadBattery && settings.Download3g);
            Phone.Tap("_SettingsImage");
            string screen = Phone.Screen();
            Assert.Contains("Force profile: off", screen);
            foreach (string header in new[] { "Custom video player", "Allow landscape", "Now playing", "Download music art", "Artist art on tile", "Vibrate on touch", "Download movie art", "Download TV art", "Download on battery", "Download over cellular" })
            {
                Assert.Contains(header + ": on", screen);
            }
            Assert.Contains("Buffer time: 60 seconds", screen);
            Assert.Contains("_ProfileGUID: my-profile", screen);

            // music art off takes tile art off with it
            Phone.Tap("_MusicArt");
            Assert.False(settings.TileArt);
            Assert.Contains("Artist art on tile: off", Phone.Screen());
            // With music art off, tapping the tile-art toggle makes the phone throw
            // InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => Phone.Tap("_TileArt"));
        }

        [Fact]
        public void ClearImageCacheEmptiesTheCache()
        {
            StoreServer();
            Launch();
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                store.CreateDirectory("cache");
                // Each created file is disposed at once so no open handle keeps the app from
                // deleting it.
                store.CreateFile("cache/a").Dispose();
                store.CreateFile("cache/b").Dispose();
            }
            Phone.Tap("_SettingsImage");
            Phone.Tap("_ClearCache");
            // The cache may be emptied after the tap returns, so the check polls for up to 3
            // seconds.
            Assert.True(Phone.WaitFor(() => !StoreHas("cache/a") && !StoreHas("cache/b"), 3));
        }

        [Fact]
        public void ServersSelectionAndSettingsSurviveTombstoningAndRestart()
        {
            StoreTwoServers(false);
            Launch();
            Phone.Tap("_SettingsImage");
            Phone.Tap("_ConnectionSources", 1);
            Phone.Tap("_VibrateTouch");

            Phone.Deactivate();
            ForgetApp();
            // Activating with preserved set to false is a tombstone: the app must rebuild the
            // server list, selection and settings from storage.
            Phone.Activate(preserved: false);
            Assert.Equal(2, DataStore.ConnectionDetails.Count);
            Assert.Equal("Work", DataStore.SelectedServer.Name);
            Assert.True(settings.AVibe);
            Assert.Contains("Vibrate on touch: on", Phone.Screen());

            Phone.Close();
            ForgetApp();
            Launch();
            Assert.Equal("Work", DataStore.SelectedServer.Name);
            Assert.True(settings.AVibe);
            Assert.True(Connected(m_Other));
        }
    }
}
