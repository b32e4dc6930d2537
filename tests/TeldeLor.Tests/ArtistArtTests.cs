/*
 * Drives the app on the simulated phone against a local backdrop service to check artist art:
 * fetched pictures are cached in isolated storage under CachingImage.GetFileHash of the artist,
 * reused on later visits, and followed as the playing track's artist changes; they can also be
 * searched for and picked on the image search page and turned into the app tile, and a cover's
 * dominant colour reaches the now-playing text. Each test first writes its backdrop pictures under
 * m_Folder and its music with MediaFile, then calls Serve and Launch, so everything exists before
 * the app starts. Picture and Wave build the files in memory, and Searched reads back which
 * keywords the app sent to the service's /searchXML path.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Phone.BackgroundAudio;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using StandIn;
using TeldeLor.Classes.ImageCaching;
using Xunit;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;

namespace TeldeLor.Tests
{
    public class ArtistArtTests : NewPhone
    {
        private static readonly Rgba32 Green = new Rgba32(30, 160, 60), Yellow = new Rgba32(240, 210, 40), Red = new Rgba32(200, 40, 20);
        /// <summary>
        /// A fresh temporary folder for each instance, which xUnit makes for every test; it holds
        /// the pictures the backdrop service hands out.
        /// </summary>
        private readonly string m_Folder = Directory.CreateTempSubdirectory("teldelor-backdrops-").FullName;
        private MediaServer m_Backdrops;

        /// <summary>
        /// The backdrop service is stopped before the base tear-down and before its folder is
        /// deleted with all its files; the null check covers a test that failed before Serve.
        /// </summary>
        public override void Dispose()
        {
            m_Backdrops?.Dispose();
            base.Dispose();
            Directory.Delete(m_Folder, true);
        }

        // a w×h picture of one colour, its bottom quarter of another when given
        private static byte[] Picture(int w, int h, Rgba32 colour, Rgba32? bottom = null, bool jpeg = false)
        {
            using (var image = new Image<Rgba32>(w, h, colour))
            using (var bytes = new MemoryStream())
            {
                // Rows from h * 3 / 4 to the last get the bottom colour, e.g. rows 30 to 39 of a
                // 40-pixel picture; with no bottom colour the loop condition fails at once and the
                // picture stays one colour.
                for (int y = h * 3 / 4; bottom != null && y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        image[x, y] = bottom.Value;
                    }
                }
                if (jpeg)
                {
                    image.SaveAsJpeg(bytes);
                }
                else
                {
                    image.SaveAsPng(bytes);
                }
                return bytes.ToArray();
            }
        }

        // an artist's picture on the backdrop service
        private byte[] Backdrop(string path, byte[] picture)
        {
            // The path's folders, such as "Nina Simone", are made first, since WriteAllBytes does
            // not create them; the same bytes are returned so a test can compare them with what
            // the app caches.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(m_Folder, path)));
            File.WriteAllBytes(Path.Combine(m_Folder, path), picture);
            return picture;
        }

        // thirty seconds of silence, its artist in the RIFF INFO tag when given
        private static byte[] Wave(string artist = null)
        {
            // The name ends in a zero byte and gets one more when the artist's length is even, so
            // its length is always even: "Bob" gives 4 bytes, "Nina" gives 6.
            byte[] name = artist == null ? new byte[0] : System.Text.Encoding.ASCII.GetBytes(artist + "\0" + (artist.Length % 2 == 0 ? "\0" : ""));
            // The LIST size counts the 12 bytes of INFO, IART and the IART size field plus the
            // padded name, while the IART size is the unpadded name with its terminator; for "Bob"
            // these are 16 and 4, and the whole LIST chunk is 24 bytes.
            byte[] info = artist == null ? new byte[0] : "LIST"u8.ToArray().Concat(BitConverter.GetBytes(12 + name.Length)).Concat("INFOIART"u8.ToArray())
                .Concat(BitConverter.GetBytes(artist.Length + 1)).Concat(name).ToArray();
            int n = 240000;
            var wav = new MemoryStream();
            wav.Write("RIFF"u8);
            // The 36 counts the 8 bytes of "WAVEfmt ", the 20-byte fmt size and body, and the
            // 8-byte data header; the INFO list and the n data bytes are added to it.
            wav.Write(BitConverter.GetBytes(36 + info.Length + n));
            wav.Write("WAVEfmt "u8);
            wav.Write(new byte[] { 16, 0, 0, 0, 1, 0, 1, 0, 0x40, 0x1f, 0, 0, 0x40, 0x1f, 0, 0, 1, 0, 8, 0 });
            wav.Write(info);
            wav.Write("data"u8);
            wav.Write(BitConverter.GetBytes(n));
            wav.Write(Enumerable.Repeat((byte)0x80, n).ToArray());
            return wav.ToArray();
        }

        /// <summary>
        /// StoreServer is started before the backdrop MediaServer, which is given the backdrop
        /// folder and ProxyPort; once that server is disposed, AnswerOnce can answer on the same
        /// port.
        /// </summary>
        private void Serve()
        {
            StoreServer();
            m_Backdrops = new MediaServer(Media, ProxyPort, null, null, m_Folder);
            m_Backdrops.Start();
        }

        /// <summary>
        /// Keeps the order of the requests and takes each keyword value as it appears in the
        /// request; requests to other paths are ignored.
        /// </summary>
        private string[] Searched() => m_Backdrops.Requests.Where(r => r.Contains("/searchXML?")).Select(r => Regex.Match(r, "keywords=([^&]*)").Groups[1].Value).ToArray();

        private static void Toggle(params string[] toggles)
        {
            // Each tap flips a setting, so calling Toggle twice with one name turns it off and on
            // again, as the tile test does.
            Phone.Tap("_SettingsImage");
            foreach (string toggle in toggles)
            {
                Phone.Tap(toggle);
            }
            Phone.Back();
        }

        private static void TapItem(string list, string text)
        {
            // The screen lists entries as "#index text"; the wait lets the list fill, then the
            // index in front of the text is the one tapped.
            Assert.True(Phone.WaitFor(() => Regex.IsMatch(Phone.Screen(), "#\\d+ " + Regex.Escape(text)), 4), Phone.Screen());
            Phone.Tap(list, int.Parse(Regex.Match(Phone.Screen(), "#(\\d+) " + Regex.Escape(text)).Groups[1].Value));
        }

        /// <summary>
        /// Counts the files in the store's cache folder, giving 0 before the app has made that
        /// folder.
        /// </summary>
        private static int Cached() => IsolatedStorageFile.GetUserStoreForApplication() is var store && store.DirectoryExists("cache") ? store.GetFileNames("cache/*").Length : 0;

        // plays the album's first track, its cover cached by then, and goes back home
        private static void PlayAndGoHome(string album)
        {
            // The count taken before the tap makes the wait hold until a new file, the album's
            // cover, has been cached.
            int cached = Cached();
            TapItem("_DataBox", album);
            Assert.True(Phone.WaitFor(() => Cached() > cached, 4));
            Phone.Tap("_MusicList", 0, "_PlayItem");
            Assert.True(Phone.WaitFor(() => BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing, 4));
            // Back is pressed until the home pivot page shows, however many pages playing took.
            while (Phone.PageUri.OriginalString != "/PivotPage1.xaml")
            {
                Phone.Back();
            }
        }

        // the picture of the page's backdrop: the LayoutRoot brush, else the play screen's scrolling image
        private static BitmapSource Shown() => (((Grid)Phone.Find("LayoutRoot")).Background as ImageBrush)?.ImageSource as BitmapSource
            ?? (Phone.CurrentPage.FindName("_BackImage") is Image back && back.Visibility == Visibility.Visible ? back.Source as BitmapSource : null);

        /// <summary>
        /// Each channel may differ by up to 7, which lets a JPEG's small colour shifts still match.
        /// </summary>
        private static bool Near(Rgba32 a, Rgba32 b) => Math.Abs(a.R - b.R) < 8 && Math.Abs(a.G - b.G) < 8 && Math.Abs(a.B - b.B) < 8;

        // the middle pixel of the backdrop shown is near the colour
        private static bool Shows(Rgba32 colour) => Shown() is BitmapSource b && b.PixelWidth > 0
            && new WriteableBitmap(b).Pixels[b.PixelWidth * b.PixelHeight / 2] is int p && Near(new Rgba32((byte)(p >> 16), (byte)(p >> 8), (byte)p), colour);

        private static byte[] StoreBytes(string path)
        {
            // Reads a whole isolated storage file so that cached and tile pictures can be compared
            // byte for byte.
            using (var file = IsolatedStorageFile.GetUserStoreForApplication().OpenFile(path, FileMode.Open))
            using (var bytes = new MemoryStream())
            {
                file.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        [Fact]
        public void BackdropIsFetchedOnceThenCachedAndFollowsThePlayingArtist()
        {
            // Nina's backdrop is a JPEG, so the cached copy is compared by its bytes and the shown
            // colour only with Near; the second track is tagged Bob, though it lies in Nina's
            // folder.
            byte[] nina = Backdrop("Nina/one.jpg", Picture(320, 200, Green, jpeg: true));
            Backdrop("Bob/b.png", Picture(300, 300, Yellow));
            MediaFile("Nina/Album/01 Opener.wav", Wave());
            MediaFile("Nina/Album/02 Tune.wav", Wave("Bob"));
            Serve();
            Launch();
            Toggle("_MusicArt");

            TapItem("_MenuList", "Nina");
            TapItem("_DataBox", "Album");
            Assert.True(Phone.WaitFor(() => Shows(Green), 4));
            Assert.Equal(0.3, ((Grid)Phone.Find("LayoutRoot")).Background.Opacity);
            Assert.True(Phone.WaitFor(() => StoreHas("cache/" + CachingImage.GetFileHash("Nina")), 4));
            Assert.Equal(nina, StoreBytes("cache/" + CachingImage.GetFileHash("Nina")));
            Phone.Back();
            TapItem("_DataBox", "Album");
            Assert.True(Phone.WaitFor(() => Shows(Green), 4));
            // One search, for Nina only, shows the second visit took the backdrop from the cache.
            Assert.Equal(new[] { "Nina" }, Searched());

            // the play screen, then the next track's artist
            Phone.Tap("_AlbumImage");
            Assert.True(Phone.WaitFor(() => BackgroundAudioPlayer.Instance.PlayerState == PlayState.Playing && Shows(Green), 4));
            Phone.Tap("_ForwardButton");
            // Track 02 carries Bob in its INFO tag, so skipping forward switches the backdrop to
            // Bob's yellow picture.
            Assert.True(Phone.WaitFor(() => BackgroundAudioPlayer.Instance.Track?.Artist == "Bob" && Shows(Yellow), 4));
            Phone.Back();
            Phone.Back();
            Phone.Back();
            Assert.Equal("/PivotPage1.xaml", Phone.PageUri.OriginalString);
            Assert.True(Phone.WaitFor(() => Shows(Yellow), 4));
            // Distinct lets Bob be searched more than once, while the order shows Nina was
            // searched first.
            Assert.Equal(new[] { "Nina", "Bob" }, Searched().Distinct());
        }

        [Fact]
        public void ImageSearchListsSearchesAgainAndStoresThePickedPicture()
        {
            Backdrop("Nina Simone/two.png", Picture(640, 400, Red));
            Backdrop("Nina/one.jpg", Picture(320, 200, Green, jpeg: true));
            byte[] bob = Backdrop("Bob/b.png", Picture(300, 300, Yellow));
            MediaFile("Nina Simone/Album/folder.jpg", Picture(8, 8, Red));
            MediaFile("Nina Simone/Album/01 Opener.wav", Wave());
            Serve();
            Launch();
            Toggle("_MusicArt");
            TapItem("_MenuList", "Nina Simone");
            PlayAndGoHome("Album");
            Assert.True(Phone.WaitFor(() => Shows(Red), 4));

            // the playing artist's name of two words is searched as it is
            Phone.DoubleTap("_ArtistName");
            Assert.Equal("/Pages/ImageSearch.xaml?artist=Nina+Simone", Phone.PageUri.OriginalString);
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("#0 Nina Simone | 640x400"), 4), Phone.Screen());
            // No 320x200 entry means Nina's picture did not match, so the two-word name was not
            // split into words.
            Assert.DoesNotContain("320x200", Phone.Screen());
            // the page left for another app and come back to still searches
            Phone.Deactivate();
            Phone.Activate();
            Phone.Type("_ArtistSearch", "bob");
            Phone.Key("_ArtistSearch", "Enter");
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("#0 Bob | 300x300"), 4), Phone.Screen());
            // Only Bob's one picture is listed after the new search, so the earlier results were
            // replaced.
            Assert.Single(((ListBox)Phone.Find("_ImagesBox")).ItemsSource.Cast<object>());
            // the caption takes the picture's colour
            Assert.True(Phone.WaitFor(() => ((TextBlock)((FrameworkElement)Phone.Item("_ImagesBox", 0)).FindName("_ArtistText")).Foreground is SolidColorBrush b
                && b.Color.Equals(Color.FromArgb(255, Yellow.R, Yellow.G, Yellow.B)), 4));

            Phone.Tap("_ImagesBox", 0);
            Assert.StartsWith("/PivotPage1.xaml", Phone.PageUri.OriginalString);
            Assert.True(Phone.WaitFor(() => Shows(Yellow), 4));
            // The picked picture, Bob's, is stored under the playing artist Nina Simone's hash, in
            // place of the earlier backdrop.
            Assert.Equal(bob, StoreBytes("cache/" + CachingImage.GetFileHash("Nina Simone")));
        }

        [Fact]
        public void ImageSearchTellsOfNoMatchesAndOfAnUnreachableService()
        {
            Backdrop("Nina/one.png", Picture(32, 32, Green));
            MediaFile("Nina/Album/folder.jpg", Picture(8, 8, Red));
            MediaFile("Nina/Album/01 Opener.wav", Wave());
            Serve();
            Launch();
            TapItem("_MenuList", "Nina");
            PlayAndGoHome("Album");
            Phone.DoubleTap("_ArtistName");
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("#0 Nina"), 4));

            Phone.Type("_ArtistSearch", "Nobody");
            Phone.Key("_ArtistSearch", "Enter");
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("No matching artists found..."), 4), Phone.Screen());
            Assert.DoesNotContain("#0", Phone.Screen());
            // With the service disposed the search cannot reach it; AnswerOnce later serves one
            // reply of its own on the same port.
            m_Backdrops.Dispose();
            Phone.Key("_ArtistSearch", "Enter");
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("Unable to contact HTbackdrops server..."), 4), Phone.Screen());

            // an entry without its id is left out; a reply that is not XML is not the service's
            AnswerOnce(ProxyPort, "<search><images><image><mb_name>Nina</mb_name></image></images></search>");
            Phone.Key("_ArtistSearch", "Enter");
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("No matching artists found..."), 4), Phone.Screen());
            AnswerOnce(ProxyPort, "Service unavailable");
            Phone.Key("_ArtistSearch", "Enter");
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("Unable to contact HTbackdrops server..."), 4), Phone.Screen());
        }

        [Fact]
        public void NowPlayingPositionTakesTheCoversDominantColour()
        {
            Rgba32 light = new Rgba32(230, 220, 150), dark = new Rgba32(20, 30, 90);
            // Three quarters light over a dark bottom quarter, so light is the dominant colour;
            // the Dark album's cover is the reverse.
            MediaFile("Nina/Light/folder.jpg", Picture(40, 40, light, dark));
            MediaFile("Nina/Light/01 Day.wav", Wave());
            MediaFile("Nina/Dark/folder.jpg", Picture(40, 40, dark, light));
            MediaFile("Nina/Dark/01 Night.wav", Wave());
            Serve();
            Launch();

            TapItem("_MenuList", "Nina");
            PlayAndGoHome("Light");
            Assert.Equal(Color.FromArgb(255, light.R, light.G, light.B), ((SolidColorBrush)((TextBlock)Phone.Find("_PositionText")).Foreground).Color);
            // A light cover goes with the dark tower icon, and a dark cover with the plain one.
            Assert.Equal("/Images/appbar.tower_dark.png", ((BitmapImage)((Image)Phone.Find("_StreamIamge")).Source).UriSource.OriginalString);

            TapItem("_MenuList", "Nina");
            PlayAndGoHome("Dark");
            Assert.Equal(Color.FromArgb(255, dark.R, dark.G, dark.B), ((SolidColorBrush)((TextBlock)Phone.Find("_PositionText")).Foreground).Color);
            Assert.Equal("/Images/appbar.tower.png", ((BitmapImage)((Image)Phone.Find("_StreamIamge")).Source).UriSource.OriginalString);
        }

        [Fact]
        public void BackdropPutsArtistArtOnTheAppTileUntilTheSettingGoesOff()
        {
            Backdrop("Nina/one.jpg", Picture(320, 200, Green, jpeg: true));
            MediaFile("Nina/Album/01 Opener.wav", Wave());
            Serve();
            Launch();
            Toggle("_MusicArt", "_TileArt");
            Assert.DoesNotContain("app tile:", Phone.Screen());

            TapItem("_MenuList", "Nina");
            TapItem("_DataBox", "Album");
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("app tile: isostore:/Shared/ShellContent/Tiles/"), 4), Phone.Screen());
            Phone.Back();
            TapItem("_DataBox", "Album");
            // the cached backdrop makes a new tile picture, the old one is deleted
            string[] tiles = IsolatedStorageFile.GetUserStoreForApplication().GetFileNames("Shared/ShellContent/Tiles/*");
            Assert.Contains("app tile: isostore:/Shared/ShellContent/Tiles/" + Assert.Single(tiles) + " | ", Phone.Screen());
            using (Image<Rgba32> tile = SixLabors.ImageSharp.Image.Load<Rgba32>(StoreBytes("Shared/ShellContent/Tiles/" + tiles[0]), out var format))
            {
                // The tile is a 173 by 173 JPEG although the backdrop is 320 by 200; pixel 86,86
                // is its centre.
                Assert.Equal(("JPEG", 173, 173), (format.Name, tile.Width, tile.Height));
                Assert.True(Near(tile[86, 86], Green), tile[86, 86].ToString());
            }

            Phone.Back();
            Phone.Back();
            // Turning tile art off restores /Background.png at once; turned on again, the art
            // returns only once an album's backdrop is shown.
            Toggle("_TileArt");
            Assert.Contains("app tile: /Background.png | ", Phone.Screen());
            Toggle("_TileArt");
            TapItem("_MenuList", "Nina");
            TapItem("_DataBox", "Album");
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("app tile: isostore:"), 4));
            Phone.Back();
            Phone.Back();
            // Turning music art off also takes the tile back to /Background.png, though tile art
            // is still on.
            Toggle("_MusicArt");
            Assert.Contains("app tile: /Background.png | ", Phone.Screen());
        }
    }
}
