/*
 * Drives the music screens end to end against a local media server. Each test writes files into
 * the server's library, stores the server and launches the app, in that order. It then reaches
 * rows by the text the screen shows and checks three things: the background audio player, the
 * queue the app saved to audiotracks.xml, and the visible text blocks and images. Reading the
 * queue and the recent list from the store means the checks see what the app persisted, not only
 * what a page shows.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.BackgroundAudio;
using StandIn;
using TeldeLor.Classes;
using Xunit;

namespace TeldeLor.Tests
{
    public class MusicTests : NewPhone
    {
        /// <summary>
        /// The player is one shared instance, so its track and state carry over from one tap to the
        /// next within a test.
        /// </summary>
        private static BackgroundAudioPlayer Player => BackgroundAudioPlayer.Instance;

        // the media server's id of a file (its path, base64url)
        private static string Id(string rel) => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(rel)).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        // silence as a RIFF/WAVE file (8 kHz, 8-bit mono), so the track has a length
        private static byte[] Wave(double seconds)
        {
            // With one byte per sample at 8000 samples a second, n is both the sample count and
            // the data length: 30 s gives 240000 bytes and 0.3 s gives 2400.
            int n = (int)(8000 * seconds);
            // A 44-byte header comes before the n sample bytes.
            byte[] wav = new byte[44 + n];
            // The four dots only hold the place of the RIFF size, which the next line writes over
            // at offset 4.
            System.Text.Encoding.ASCII.GetBytes("RIFF....WAVEfmt ").CopyTo(wav, 0);
            // The RIFF size counts everything after the first 8 bytes, which is 36 header bytes
            // plus the data. For 30 s that is 36 + 240000.
            BitConverter.GetBytes(36 + n).CopyTo(wav, 4);
            // These twenty bytes fill offsets 16 to 35, ending where the data chunk's tag begins
            // at 36.
            new byte[] { 16, 0, 0, 0, 1, 0, 1, 0, 0x40, 0x1f, 0, 0, 0x40, 0x1f, 0, 0, 1, 0, 8, 0 }.CopyTo(wav, 16);
            System.Text.Encoding.ASCII.GetBytes("data").CopyTo(wav, 36);
            // The data chunk length at offset 40 is the sample count, so the player can work out
            // the track's length from it.
            BitConverter.GetBytes(n).CopyTo(wav, 40);
            // 0x80 is the zero level of unsigned 8-bit PCM, so every sample is silent while the
            // file still has a real duration.
            Array.Fill(wav, (byte)0x80, 44, n);
            return wav;
        }

        /// <summary>
        /// Throws InvalidCastException if the named element is not a TextBlock.
        /// </summary>
        private static string Text(string name) => ((TextBlock)Phone.Find(name)).Text;

        /// <summary>
        /// Gives null when the source is not a BitmapImage or has no UriSource. OriginalString
        /// keeps a relative path such as "/Images/Playback/pause.png" exactly as it was set.
        /// </summary>
        private static string ImageUri(string name) => (((Image)Phone.Find(name)).Source as BitmapImage)?.UriSource?.OriginalString;

        // the play screen's "next three" list
        private static string[] Next3() => (((ListBox)Phone.Find("_Next3Songs")).ItemsSource as IEnumerable ?? new object[0]).Cast<BramevelFolders>().Select(f => f.Name).ToArray();

        /// <summary>
        /// Track names in the stored order, so the shuffle checks can compare orders and not just
        /// contents.
        /// </summary>
        private static string[] Queue() => XDocument.Parse(StoreText("audiotracks.xml")).Root.Elements().Select(e => (string)e.Element("Name")).ToArray();

        private static void Playing(string title, PlayState state = PlayState.Playing)
        {
            // Both the state and the title must match within 4 s; on failure the message shows the
            // state and title actually reached.
            Assert.True(Phone.WaitFor(() => Player.PlayerState == state && Player.Track?.Title == title, 4), Player.PlayerState + " " + Player.Track?.Title);
        }

        // taps the item of the list that shows the text, then lets the next page load
        private static void TapItem(string list, string text)
        {
            // The screen text lists rows as "#index text". Escaping the text lets names with regex
            // characters match literally.
            Assert.True(Phone.WaitFor(() => Regex.IsMatch(Phone.Screen(), "#\\d+ " + Regex.Escape(text)), 4), Phone.Screen());
            // The first row in the screen text that matches wins, so a name that is the start of
            // another row's name can pick that row instead.
            Phone.Tap(list, int.Parse(Regex.Match(Phone.Screen(), "#(\\d+) " + Regex.Escape(text)).Groups[1].Value));
            // Waits for "Loading" to go, so the next page's list is filled before the caller looks
            // at it.
            Assert.True(Phone.WaitFor(() => !Phone.Screen().Contains("Loading"), 4), Phone.Screen());
        }

        [Fact]
        public void TappingATrackPlaysIt()
        {
            // Only this track has real WAV content with a 30 s length, so its duration can be
            // checked; the other files are written with default content.
            MediaFile("Nina/Mixed/04 Lone Song.wav", Wave(30));
            MediaFile("Nina/Mixed/Live/01 Encore.mp3");
            MediaFile("Nina/Album/01 Opener.mp3");
            MediaFile("Nina/Album/02 Closer.mp3");
            StoreServer();
            Launch();
            // Menu row for the artist folder, then the album folder, then the track itself.
            TapItem("_MenuList", "Nina");
            TapItem("_DataBox", "Mixed");
            TapItem("_DataBox", "Lone Song");

            Assert.Equal("/Pages/MusicPlayscreen.xaml", Phone.PageUri.OriginalString);
            Playing("Lone Song");
            // The source is the server's /media/ route, with the base64url id of the file's path
            // and the file's own extension.
            Assert.Equal("http://127.0.0.1:" + Server.Port + "/media/" + Id("Nina/Mixed/04 Lone Song.wav") + ".wav", Player.Track.Source.AbsoluteUri);
            // The tag is the track's place in the queue as text: "0" for the first track here, and
            // "1" for the second track in the shuffle test.
            Assert.Equal(("Nina", "Mixed", "0"), (Player.Track.Artist, Player.Track.Album, Player.Track.Tag));
            // The page title shows the album, not the track.
            Assert.Equal(("Mixed", "Nina", "Lone Song"), (Text("PageTitle"), Text("_ArtistDisplay"), Text("_SongName")));
            Assert.Equal("/Images/Playback/pause.png", ImageUri("_PlayButton"));
            // the cover is the track's art, fetched from the server
            Assert.StartsWith("http://127.0.0.1:" + Server.Port + "/", Player.Track.AlbumArt.AbsoluteUri);
            // Waits until the server's log shows a request for the cover's path.
            Assert.True(Phone.WaitFor(() => Asked(Player.Track.AlbumArt.AbsolutePath).Length > 0, 4));
            Assert.NotNull(((Image)Phone.Find("_AlbumImage")).Source);
            // Waits over a second so the position clock has ticked at least once.
            Phone.Wait(1.1);
            // The duration is shown as hh:mm:ss, so 30 s appears as 00:00:30.
            Assert.Equal("00:00:30", Text("_SongDuration"));
            Assert.NotEqual("00:00:00", Text("_CurrentPosition"));
            // Tapping one track queues that track alone.
            Assert.Equal(new[] { "Lone Song" }, Queue());
            Assert.Contains("<Name>Lone Song</Name>", StoreText("recent.xml"));

            // the play icon of a track on the album page plays that track alone; the play screen's clock stops when it is left
            DispatcherTimer clock = (DispatcherTimer)Phone.CurrentPage.GetType().GetField("UpdatePosition", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Phone.CurrentPage);
            Phone.Back();
            Assert.False(clock.IsEnabled);
            // The first Back returned to the album folder; this second Back returns to the
            // artist's folder list.
            Phone.Back();
            TapItem("_DataBox", "Album");
            // Taps the play icon inside row 1. Track numbers give the order, so row 1 is "02
            // Closer".
            Phone.Tap("_MusicList", 1, "_PlayItem");
            Playing("Closer");
            Assert.Equal(new[] { "Closer" }, Queue());
        }

        [Fact]
        public void TheAlbumCoverPlaysTheAlbumAsAQueue()
        {
            // Files are created out of order, so track order has to come from the names and not
            // from when the files were written.
            foreach (int i in new[] { 3, 1, 7, 5, 2, 8, 6 })
            {
                MediaFile("Ella/Songs/0" + i + " Song " + i + ".mp3");
            }
            // Track 4 is a 0.3 s WAV, so later it can end on its own.
            MediaFile("Ella/Songs/04 Song 4.wav", Wave(0.3));
            StoreServer();
            Launch();
            TapItem("_MenuList", "Ella");
            TapItem("_DataBox", "Songs");
            string[] inOrder = Enumerable.Range(1, 8).Select(i => "Song " + i).ToArray();

            // with the album page's shuffle on, the queue is the album in another order
            Phone.Tap("_ShuffleRectangle");
            // With shuffle on, tapping the cover opens the play screen with random=True.
            Phone.Tap("_AlbumImage");
            Assert.Equal("/Pages/MusicPlayscreen.xaml?random=True", Phone.PageUri.OriginalString);
            Playing(Queue()[0]);
            // The sorted queue equals the album, so the shuffle lost or repeated no track.
            Assert.Equal(inOrder, Queue().OrderBy(n => n));
            // Eight tracks have 8! = 40320 orders, so a shuffle lands on track order by chance
            // once in 40320 runs.
            Assert.NotEqual(inOrder, Queue());

            // the play screen's toggle puts it back in track order and starts again
            Phone.Tap("_ShuffleRectangle");
            Assert.Equal(inOrder, Queue());
            Playing("Song 1");
            Assert.Equal(("0", "Song 1"), (Player.Track.Tag, Text("_SongName")));
            // The list shows the three tracks after the current one.
            Assert.Equal(new[] { "Song 2", "Song 3", "Song 4" }, Next3());

            Phone.Tap("_ForwardButton");
            Playing("Song 2");
            Assert.Equal(("1", "Song 2"), (Player.Track.Tag, Text("_SongName")));
            Assert.Equal(new[] { "Song 3", "Song 4", "Song 5" }, Next3());

            Phone.Tap("_PlayButton");
            Playing("Song 2", PlayState.Paused);
            Assert.Equal("/Images/Playback/play.png", ImageUri("_PlayButton"));
            TimeSpan at = Player.Position;
            Phone.Wait(0.3);
            // While paused, the position does not move across the 0.3 s wait.
            Assert.Equal(at, Player.Position);
            Phone.Tap("_PlayButton");
            Playing("Song 2");

            Phone.Tap("_PreviousTrackButton");
            Playing("Song 1");
            Phone.Tap("_PreviousTrackButton");
            // Previous from the first track wraps around to the last one.
            Playing("Song 8");
            // The next three also wrap, from Song 8 back to the start.
            Assert.Equal(new[] { "Song 1", "Song 2", "Song 3" }, Next3());

            // a track that ends gives way to the next: 4 is 0.3 s long
            Phone.Tap("_ForwardButton");
            // Forward from Song 8 wraps around to Song 1.
            Playing("Song 1");
            for (int i = 0; i < 3; i++)
            {
                Phone.Tap("_ForwardButton");
            }
            Playing("Song 4");
            Assert.Equal(TimeSpan.FromSeconds(0.3), Player.Track.Duration);
            // No tap comes between these two checks, so reaching Song 5 within 4 s shows the 0.3 s
            // track ended and gave way by itself.
            Playing("Song 5");

            // pressing the cover fast-forwards
            Phone.Tap("_AlbumImage");
            // Tapping the cover on the play screen fast-forwards and does not pause.
            Playing("Song 5", PlayState.FastForwarding);
        }

        [Fact]
        public void TheHomePageShowsAndControlsWhatIsPlaying()
        {
            MediaFile("Ray/Hits/01 First.mp3");
            MediaFile("Ray/Hits/02 Second.mp3");
            StoreServer();
            Launch();
            // Keeps the first home page's song label. The "home" button replaces that page, and
            // this label must then stop updating.
            TextBlock left = (TextBlock)Phone.Find("_SongName");
            TapItem("_MenuList", "Ray");
            TapItem("_DataBox", "Hits");
            Phone.Tap("_AlbumImage");
            Playing("First");
            Phone.AppBar("home");
            // The app bar's home opens a new home page with home=true.
            Assert.Equal("/PivotPage1.xaml?home=true", Phone.PageUri.OriginalString);
            // the home page that was left and replaced no longer follows the player
            Assert.NotEqual("First", left.Text);

            Assert.Equal(("Ray", "Hits", "First", "Playing"), (Text("_ArtistName"), Text("_AlbumName"), Text("_SongName"), Text("_PlayState")));
            // The position is shown as m:ss; about a second of play gives "0:01".
            Assert.True(Phone.WaitFor(() => Text("_PositionText") == "0:01", 3), Text("_PositionText"));

            // _Play toggles between playing and paused.
            Phone.Tap("_Play");
            Playing("First", PlayState.Paused);
            Assert.Equal("Paused", Text("_PlayState"));
            Phone.Tap("_Play");
            Playing("First");
            Assert.Equal("Playing", Text("_PlayState"));

            Phone.Tap("_SkipForward");
            Playing("Second");
            Assert.Equal(("Second", "Playing"), (Text("_SongName"), Text("_PlayState")));
            Phone.Tap("_Skipback");
            Playing("First");
            Assert.Equal("First", Text("_SongName"));
        }

        [Fact]
        public void InternetRadioPlaysItsStream()
        {
            MediaFile("Streams/live.mp3");
            StoreServer();
            // a stream elsewhere than the server keeps its own address
            string stream = "http://localhost:" + Server.Port + "/media/" + Id("Streams/live.mp3") + ".mp3";
            MediaFile("Radio/Jazz FM.m3u", System.Text.Encoding.UTF8.GetBytes(stream + "\n"));
            Launch();
            TapItem("_MenuList", "Radio");
            TapItem("_DataBox", "Jazz FM");

            Assert.Equal("/Pages/MusicPlayscreen.xaml", Phone.PageUri.OriginalString);
            Playing("Jazz FM");
            Assert.Equal(stream, Player.Track.Source.AbsoluteUri);
            // A stream gets a fixed album name and a placeholder image in place of cover art.
            Assert.Equal(("Streaming Audio", "/Images/PlaceHolders/streaming.png"), (Player.Track.Album, Player.Track.AlbumArt.OriginalString));
            Assert.Equal("/Images/PlaceHolders/streaming.png", ImageUri("_AlbumImage"));
            // The server's log shows the stream was actually fetched.
            Assert.Contains("/media/" + Id("Streams/live.mp3") + ".mp3", Server.Requests);
            Assert.Equal("Jazz FM", Text("_SongName"));
            Assert.Contains("<Name>Jazz FM</Name>", StoreText("recent.xml"));
        }

        [Fact]
        public void AStreamThatCannotBeOpenedIsReportedAndNotShownAsPlaying()
        {
            StoreServer();
            // The playlist points at a media path for which the server has no file.
            MediaFile("Radio/Gone FM.m3u", System.Text.Encoding.UTF8.GetBytes("http://localhost:" + Server.Port + "/media/gone.mp3\n"));
            Launch();
            TapItem("_MenuList", "Radio");
            // Gives OK as the answer to the message box the failing stream raises.
            Phone.Answer(System.Windows.MessageBoxResult.OK);
            TapItem("_DataBox", "Gone FM");

            // The player ends in the Error state with the station's name as the title.
            Playing("Gone FM", PlayState.Error);
            // Exactly one message box is shown, and it carries the server's 404.
            Assert.Contains("404", Phone.MessageBoxes.Single());
            Phone.AppBar("home");
            // After the error, the home page shows nothing as playing.
            Assert.Contains("nothing playing", Phone.Screen());
        }
    }
}
