/*
 * Covers the remaining screens. These are the panorama and the landscape menu against a working
 * media server, a media server with no library and a plain web server, plus the crash report, help
 * links, trial purchase, rating and analytics counts, orientation, and the wake-on-LAN packet.
 * Checks read the launcher lines in Phone.Screen and the texts in Phone.MessageBoxes. Tests that
 * change shared state put it back in finally blocks, so later tests find it as before. That state
 * is the media folder, the server's port and an environment variable.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Controls;
using StandIn;
using TeldeLor.Classes;
using Xunit;

namespace TeldeLor.Tests
{
    /// <summary>The panorama home page, the landscape menu, help, buying and rating, landscape and wake-on-LAN.</summary>
    public class OtherTests : NewPhone
    {
        /// <summary>
        /// Opens the panorama on top of the launched home page.
        /// </summary>
        private void OpenPanorama()
        {
            Launch();
            // The result of the wait is not asserted, so a timeout lets the test go on and fail at
            // its own checks.
            Phone.Open("/MainPage.xaml");
            // the menu's first row, once it is not the placeholder (the home page may have signed in already)
            Phone.WaitFor(() => Phone.Screen() is string screen && screen.Contains("#0 ") && !screen.Contains("please wait..."), 5);
        }

        private static void Went(string page)
        {
            // Matches the start of the page URI, ignoring case. It then goes back and requires the
            // panorama again, so each step of the caller starts from the same page.
            Assert.StartsWith(page, Phone.PageUri.OriginalString, StringComparison.OrdinalIgnoreCase);
            Phone.Back();
            Assert.Equal("/MainPage.xaml", Phone.PageUri.OriginalString);
        }

        [Fact]
        public void PanoramaSignsInListsItsOneFolderAndOpensEverything()
        {
            MediaFile("Music/Artist/Album/01 Song.mp3");
            // The server is stored with a user name and password.
            StoreServer("ann", "secret");
            OpenPanorama();

            string screen = Phone.Screen();
            Assert.Contains("#0 Music", screen);
            Assert.DoesNotContain("(busy)", screen);
            // The server's log shows a request for its root.
            Assert.Contains("/", Server.Requests);
            // The landscape list behind the panorama holds the same single folder.
            Assert.Equal("Music", ((IEnumerable)((ListBox)Phone.Find("_LandscapeMainMenu")).ItemsSource).Cast<BramevelFolders>().Single().Name);

            // Counts the browse requests before refreshing, so the wait below can see that a new
            // one was made.
            int browsed = Asked("/medialib/browse").Length;
            Phone.AppBar("refresh");
            // A refresh must send a new browse request and then clear its busy mark.
            Assert.True(Phone.WaitFor(() => Asked("/medialib/browse").Length > browsed && !Phone.Screen().Contains("(busy)"), 5));
            Assert.Contains("#0 Music", Phone.Screen());

            Phone.Select("_MainMenu", 0);
            // The chosen folder opens with its name and the browse method as the last query
            // parameters.
            Assert.EndsWith("&name=Music&method=browse", Phone.PageUri.OriginalString);
            Went("/Pages/BrowsePage.xaml?id=");
            Phone.Tap("_SearchImage");
            Phone.Type("SearchField", "Song");
            // Pressing Enter in the search field opens a browse page with the typed text as the
            // search term.
            Phone.Key("SearchField", "Enter");
            Went("/Pages/BrowsePage.xaml?method=search&name=Search&search=Song");
            Phone.Tap("_Local");
            Went("/Pages/LocalFiles.xaml");
            Phone.Tap("QueuedLink");
            Went("/Pages/CurrentDownloads.xaml");
            Phone.Tap("SettingsLink");
            Went("/Pages/Settings.xaml");
            Phone.Tap("_Help");
            Went("/Pages/AddServerHelp.xaml");
        }

        [Fact]
        public void PanoramaWithAFailedMenuShowsNoConnectionAndNoSearch()
        {
            MediaFile("Music/a.mp3");
            StoreServer();
            Launch();
            // the server still answers its root, but its library is gone: the menu request fails
            Directory.Delete(Media, true);
            try
            {
                Phone.Open("/MainPage.xaml");
                // The wait is not asserted; the checks that follow report any failure.
                Phone.WaitFor(() => Phone.Screen().Contains("No connection"), 5);

                Assert.DoesNotContain("(busy)", Phone.Screen());
                // No connection is counted as made when the menu failed.
                Assert.False(Helpers.ConnectionMade);
                Phone.Tap("_SearchImage");
                // With no connection, the search tap opens no search window.
                Assert.DoesNotContain("SearchWindow", Phone.Screen());
            }
            finally
            {
                // Recreated so later tests find the library folder again.
                Directory.CreateDirectory(Media);
            }
        }

        [Fact]
        public void PanoramaAndLandscapeMenuTellOfAServerWhoseReplyIsNoFolderList()
        {
            StoreServer();
            // Keeps the media server's port, then frees it so a plain web server can listen on the
            // same address.
            int port = Server.Port;
            Server.Dispose();
            // the address is a web server's, whose every page is HTML
            HttpListener web = new HttpListener();
            web.Prefixes.Add("http://127.0.0.1:" + port + "/");
            web.Start();
            // The loop runs in the background and answers every request with the same HTML page.
            System.Threading.Tasks.Task.Run(() =>
            {
                while (true)
                {
                    // The HTML body is sent and the response closed without blocking.
                    web.GetContext().Response.Close("<html><body>It works!<br></body></html>"u8.ToArray(), false);
                }
            });
            try
            {
                Launch();
                Phone.Open("/MainPage.xaml");
                // The panorama shows "No connection" and no busy mark for a reply that is not a
                // folder list.
                Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("No connection") && !Phone.Screen().Contains("(busy)"), 5), Phone.Screen());
                // Dismisses the message box that the failed panorama raised.
                Phone.Answer(MessageBoxResult.OK);
                Phone.Open("/LandscapeMenu.xaml");
                // The landscape menu reports the same reply as an "error" box with an ok button.
                Assert.True(Phone.WaitFor(() => Phone.MessageBoxes.Contains("error  [ok]"), 5));
            }
            finally
            {
                // Stops the listener whether or not the checks passed.
                web.Stop();
            }
        }

        [Fact]
        public void PanoramaShowsNowPlayingAndTogglesIt()
        {
            MediaFile("Music/a.mp3");
            StoreServer();
            Launch();
            BackgroundAudioPlayer player = BackgroundAudioPlayer.Instance;
            string at = "http://127.0.0.1:" + Server.Port;
            // Sets the player's track directly. The source uses the same base64url path id the
            // server gives the file.
            player.Track = new AudioTrack(new Uri(at + "/media/" + System.Buffers.Text.Base64Url.EncodeToString("Music/a.mp3"u8) + ".mp3"), "Song", "Artist", "Album", new Uri(at + "/art.jpg"));
            player.Play();
            Assert.True(Phone.WaitFor(() => player.PlayerState == PlayState.Playing, 3));
            Phone.Open("/MainPage.xaml");

            Panorama panorama = (Panorama)Phone.Find("_Panorama");
            // With a track playing, the panorama has four items and the now-playing control is the
            // second.
            Assert.Equal(4, panorama.Items.Count);
            Assert.IsType<TeldeLor.Controls.NowPlaying>(panorama.Items[1]);
            Assert.Contains("Song", Phone.Screen());
            // Tapping the song name toggles between playing and paused.
            Phone.Tap("_SongName");
            Assert.True(Phone.WaitFor(() => player.PlayerState == PlayState.Paused, 3));
            Phone.Tap("_SongName");
            Assert.True(Phone.WaitFor(() => player.PlayerState == PlayState.Playing, 3));
        }

        [Fact]
        public void LandscapeMenuSignsInListsAndOpensAFolder()
        {
            MediaFile("Music/a.mp3");
            MediaFile("Video/b.mp4");
            StoreServer("ann", "secret");
            Launch();
            Phone.Open("/LandscapeMenu.xaml");
            // Waits for the second row, so both folders are listed before the checks.
            Phone.WaitFor(() => Phone.Screen().Contains("#1 Video"), 5);

            Assert.Contains("#0 Music", Phone.Screen());
            // The landscape menu's sign-in counts as a connection made.
            Assert.True(Helpers.ConnectionMade);
            Phone.Tap("_MainMenu", 1);
            // The id must be non-empty and contain no "&", so the name and method stay separate
            // query parameters.
            Assert.Matches("^/Pages/BrowsePage.xaml\\?id=[^&]+&name=Video&method=browse$", Phone.PageUri.OriginalString);
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("#0 b"), 4), Phone.Screen());
        }

        [Fact]
        public void ACrashOffersToEmailItsReport()
        {
            StoreServer();
            Launch();
            // Answers OK to the error report box, so the report goes on to the email step.
            Phone.Answer(MessageBoxResult.OK);
            // Opening the play screen with no query raises ArgumentNullException, and the
            // exception reaches the caller.
            Assert.Throws<ArgumentNullException>(() => Phone.Open("/Pages/MusicPlayscreen.xaml"));
            // The last message box is the error report.
            Assert.StartsWith("Error report: ", Phone.MessageBoxes.Last());
            // The launcher line shows an email compose task whose body starts with the exception's
            // type.
            Assert.Contains("launcher: EmailComposeTask To=support@mediafrontend.example Subject=Error report Body=System.ArgumentNullException", Phone.Screen());
        }

        [Fact]
        public void HelpOpensFromEachPlaceAndLaunchesItsLinks()
        {
            MediaFile("Music/a.mp3");
            StoreServer();
            Launch();
            Phone.Tap("_SettingsImage");
            // Help is reached from the settings page's pivot after flicking right.
            Phone.Flick("_ConnectionSources", "right");
            Phone.AppBar("help");
            Assert.Equal("/Pages/AddServerHelp.xaml", Phone.PageUri.OriginalString);
            Phone.Back();
            Phone.Flick("_ConnectionSources", "left");
            // Help is also reached from the new-server form.
            Phone.AppBar("New Server");
            Phone.Tap("_Help");
            Assert.Equal("/Pages/AddServerHelp.xaml", Phone.PageUri.OriginalString);

            Phone.Tap("_PortForward");
            // Each link opens the browser, or the email composer, with its own address.
            Assert.Contains("launcher: WebBrowserTask Uri=http://www.portforward.com/", Phone.Screen());
            Phone.Tap("_DynDNS");
            Assert.Contains("launcher: WebBrowserTask Uri=http://www.dyndns.com/", Phone.Screen());
            Phone.Tap("supportWebsite");
            Assert.Matches("launcher: WebBrowserTask Uri=http://www\\.[a-z]+\\.info/", Phone.Screen());
            Phone.Tap("emailSender");
            Assert.Matches("launcher: EmailComposeTask To=support@[a-z]+\\.info Subject=.+ support", Phone.Screen());
        }

        [Fact]
        public void TrialBuysAndRatesWithAnalyticsAndIsAskedToRateEveryTwentiethStart()
        {
            MediaFile("Music/a.mp3");
            StoreServer();
            // Nineteen launch-and-close cycles raise no message box.
            for (int start = 1; start < 20; start++)
            {
                Launch();
                Phone.Close();
            }
            Assert.Empty(Phone.MessageBoxes);
            Phone.Answer(MessageBoxResult.OK);
            // The twentieth launch asks for a rating; the OK set just before opens the review
            // task.
            Launch();
            Assert.StartsWith("Rate: ", Phone.MessageBoxes.Single());
            Assert.Contains("launcher: MarketplaceReviewTask", Phone.Screen());
            com.mtiks.winmobile.mtiks analytics = com.mtiks.winmobile.mtiks.Instance;

            // In trial, the cart opens the store's detail page and is counted as a purchase.
            Phone.Tap("_CartImage");
            Assert.Contains("launcher: MarketplaceDetailTask", Phone.Screen());
            Assert.Equal(new[] { "purchase" }, LocalyticsSession.Events);
            Phone.Open("/MainPage.xaml");
            Phone.Tap("_Purchase");
            Assert.Contains("launcher: MarketplaceDetailTask ContentIdentifier=00000000-0000-0000-0000-000000000000", Phone.Screen());
            Phone.Tap("RateLink");
            Assert.Contains("launcher: MarketplaceReviewTask", Phone.Screen());
            Phone.Tap("SettingsLink");
            Phone.Flick("_ConnectionSources", "right");
            Phone.AppBar("rate me");
            // The two analytics logs record different sets of the same taps: one has four events,
            // the other only one purchase and the review.
            Assert.Equal(new[] { "purchase", "purchase", "rating", "review" }, analytics.Events);
            Assert.Equal(new[] { "purchase", "review" }, LocalyticsSession.Events);
        }

        [Fact]
        public void PagesTurnToLandscapeOnlyWhenAllowed()
        {
            MediaFile("Music/a.mp3");
            StoreServer();
            Launch();
            Phone.WaitFor(() => Phone.Screen().Contains("#0 Music"), 5);
            // Rotating has no effect until landscape is allowed in settings.
            Phone.Rotate("landscape");
            Assert.DoesNotContain("(landscape)", Phone.Screen());

            Phone.Tap("_SettingsImage");
            Phone.Tap("_AllowLandscape");
            Phone.Back();
            Phone.Rotate("landscape");
            // In landscape, the home page shows a second cart image that portrait does not have.
            Assert.Contains("_CartImage2", Phone.Screen());
            Phone.Rotate("portrait");
            Assert.DoesNotContain("_CartImage2", Phone.Screen());

            Phone.Tap("_MenuList", 0);
            Phone.Rotate("landscape");
            // On a browse page in landscape, the music list moves to grid column 1; back in
            // portrait it returns to column 0.
            Assert.Equal(1, Grid.GetColumn((FrameworkElement)Phone.Find("_MusicList")));
            Phone.Rotate("portrait");
            Assert.Equal(0, Grid.GetColumn((FrameworkElement)Phone.Find("_MusicList")));

            Phone.Open("/MainPage.xaml");
            Phone.Rotate("landscape");
            // In landscape the panorama is hidden and a menu including Settings is shown in its
            // place.
            Assert.Equal(Visibility.Collapsed, Phone.Find("_Panorama").Visibility);
            Assert.Contains("Settings", Phone.Screen());
            Phone.Rotate("portrait");
            Assert.Equal(Visibility.Visible, Phone.Find("_Panorama").Visibility);
        }

        [Fact]
        public void WakeOnLanSendsTheMagicPacket()
        {
            // Port 0 lets the system pick a free port on loopback.
            using (UdpClient lan = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // The bound port is passed in PHONE_LAN_PORT before the packet is sent.
                Environment.SetEnvironmentVariable("PHONE_LAN_PORT", ((IPEndPoint)lan.Client.LocalEndPoint).Port.ToString());
                try
                {
                    // A 3 s timeout makes a missing packet end the receive with an exception, so
                    // the test does not hang.
                    lan.Client.ReceiveTimeout = 3000;
                    // The packet is expected at the loopback listener above, not at the address
                    // given here.
                    wol.CreateClient("192.168.1.5", 9, "00-1A-2B-3C-4D-5E");
                    IPEndPoint from = null;
                    byte[] packet = lan.Receive(ref from);

                    byte[] mac = { 0x00, 0x1A, 0x2B, 0x3C, 0x4D, 0x5E };
                    // A magic packet is 6 bytes of 0xFF followed by the MAC repeated 16 times: 6 +
                    // 16 × 6 = 102.
                    Assert.Equal(102, packet.Length);
                    Assert.All(packet.Take(6), b => Assert.Equal(0xFF, b));
                    Assert.Equal(Enumerable.Repeat(mac, 16).SelectMany(m => m), packet.Skip(6));
                }
                finally
                {
                    // Cleared so other tests see no leftover port.
                    Environment.SetEnvironmentVariable("PHONE_LAN_PORT", null);
                }
            }
        }
    }
}
