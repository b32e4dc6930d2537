/*
 * Drives the video player, picture viewer, what's-new and SMF pages against the test media server.
 * MediaFile places files in the served folder, LaunchWithServer stores the server and waits for
 * the home list, and OpenItem walks from the first menu folder to an item. Field reads a private
 * timer of the current page by reflection, so timer intervals and states can be checked. Pictures
 * are built with ImageSharp, and the bytes handed to the picture library are decoded again to
 * confirm a JPEG of the same size and colour was saved.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Xna.Framework.Media;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using StandIn;
using TeldeLor.Classes;
using Xunit;

namespace TeldeLor.Tests
{
    public class VideoPictureTests : NewPhone
    {
        // opens the home page's first menu folder, then its item
        private void OpenItem(string folder, int item, string shown)
        {
            Phone.Tap("_MenuList", 0);
            // Waits until the folder list shows the expected row, with the current screen as the
            // failure message.
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains(shown)), Phone.Screen());
            Assert.Contains(folder, Phone.Screen());
            Phone.Tap("_DataBox", item);
        }

        private void LaunchWithServer()
        {
            StoreServer();
            Launch();
            // "#0 " marks the first row of a list, so its presence means the home page has loaded.
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("#0 ")), Phone.Screen());
        }

        /// <summary>
        /// Reflection on a non-public instance field of the current page; a wrong name makes
        /// GetField return null and the call throw.
        /// </summary>
        private static T Field<T>(string name) => (T)Phone.CurrentPage.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Phone.CurrentPage);

        [Fact]
        public void VideoPlaysInThePhonePlayerOrTheCustomPlayer()
        {
            // A 95-second clip, which the custom player later shows as 00:01:35.
            MediaFile("Videos/Clip.mp4", Mp4(95));
            LaunchWithServer();
            OpenItem("Videos", 0, "#0 Clip");
            string launched = Phone.Screen();
            // With the default settings the video goes to the phone's own player, given the
            // server's stream address.
            Assert.Matches("launcher: MediaPlayerLauncher Media=http://127.0.0.1:" + Server.Port + "/media/[^ ]+\\.mp4", launched);
            Assert.Equal(new[] { "Clip" }, DataStore.Recent.Where(r => r.TYPE == 2).Select(r => r.Name));

            Phone.Back();
            Phone.Tap("_SettingsImage");
            Phone.Tap("_CustomVideo");
            // Buffer index 2 becomes a 30-second BufferingTime on the player.
            Phone.Select("_bufferSelect", 2);
            Phone.Back();
            OpenItem("Videos", 0, "#0 Clip");
            Assert.StartsWith("/Pages/VideoPlayer.xaml", Phone.PageUri.OriginalString);
            MediaElement video = (MediaElement)Phone.Find("CoreVideo");
            // The custom player streams the same address the launcher was given.
            Assert.Equal(launched.Split("Media=")[1].Split(' ')[0], video.Source.AbsoluteUri);
            Assert.Equal(TimeSpan.FromSeconds(30), video.BufferingTime);
            Assert.True(Phone.WaitFor(() => video.CurrentState == MediaElementState.Playing, 2));
            Assert.Contains("Clip", Phone.Screen());
            Assert.Contains("00:01:35", Phone.Screen());

            Phone.Tap("_PausePlay");
            Assert.Equal(MediaElementState.Paused, video.CurrentState);
            TimeSpan at = video.Position;
            Phone.Tap("_SkipForward");
            Assert.Equal(at + TimeSpan.FromSeconds(30), video.Position);
            Phone.Tap("_SkipBack");
            // Forward adds 30 s; back then removes 10 s, leaving the position 20 s past where it
            // paused.
            Assert.Equal(at + TimeSpan.FromSeconds(20), video.Position);
            Phone.Tap("_PausePlay");
            Assert.Equal(MediaElementState.Playing, video.CurrentState);
            Phone.Tap("_Resize");
            Assert.Equal(Stretch.Fill, video.Stretch);
            Phone.Tap("_Resize");
            Assert.Equal(Stretch.Uniform, video.Stretch);

            // the controls hide 5 s after opening; a tap on the video hides them, the next shows them
            Assert.Equal(TimeSpan.FromSeconds(5), Field<DispatcherTimer>("PlaybackControls").Interval);
            Phone.Tap("ControlsTouch");
            Assert.Equal(Visibility.Collapsed, Phone.Find("PlaybackGrid").Visibility);
            Phone.Tap("ControlsTouch");
            Assert.Equal(Visibility.Visible, Phone.Find("PlaybackGrid").Visibility);
            Assert.True(Phone.IsRunning);

            // leaving the app stops the page's timers; coming back plays the video again
            DispatcherTimer position = Field<DispatcherTimer>("UpdatePosition");
            Phone.Deactivate();
            Assert.False(position.IsEnabled);
            Phone.Activate();
            Assert.StartsWith("/Pages/VideoPlayer.xaml", Phone.PageUri.OriginalString);
            Assert.True(Phone.WaitFor(() => video.CurrentState == MediaElementState.Playing, 2));

            // a video the server does not have
            string gone = "http://127.0.0.1:" + Server.Port + "/media/gone.mp4";
            Phone.Open("/Pages/VideoPlayer.xaml?uri=" + gone + "&name=Gone");
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("Error streaming " + gone), 4), Phone.Screen());

            // an address on another of the phone's servers plays from the selected one
            DataStore.ConnectionDetails.Add(new Servers { Name = "Old", URI = "http://127.0.0.1", PORT = 1 });
            Phone.Open("/Pages/VideoPlayer.xaml?uri=http://127.0.0.1:1/media/clip.mp4&name=Clip");
            Assert.Equal("http://127.0.0.1:" + Server.Port + "/media/clip.mp4", ((MediaElement)Phone.Find("CoreVideo")).Source.AbsoluteUri);
        }

        [Fact]
        public void VideoPlayerWithoutItsQueryOffersTheDebugMail()
        {
            MediaFile("Videos/Clip.mp4");
            LaunchWithServer();
            Phone.Answer(MessageBoxResult.OK);
            // The query lacks its uri value, so the page reports an error and offers a bug-report
            // mail.
            Phone.Open("/Pages/VideoPlayer.xaml?name=Clip");
            Assert.Contains("oops, something went wrong", Phone.MessageBoxes.Last());
            Assert.Matches("launcher: EmailComposeTask To=support@mediaclient.example Subject=.* bug report - error with querystring", Phone.Screen());
        }

        /// <summary>
        /// A 6 by 4 solid red PNG; both photos use it and differ only by file name.
        /// </summary>
        private static byte[] RedPng()
        {
            using (Image<Rgba32> red = new Image<Rgba32>(6, 4, new Rgba32(220, 20, 20)))
            using (MemoryStream png = new MemoryStream())
            {
                red.SaveAsPng(png);
                return png.ToArray();
            }
        }

        [Fact]
        public void PictureOpensFullScreenIsSavedAsJpegAndReopensFromRecent()
        {
            MediaFile("Photos/Red.png", RedPng());
            MediaFile("Photos/Blue.png", RedPng());
            LaunchWithServer();
            // Blue is listed before Red, so index 1 opens Red.
            OpenItem("Photos", 1, "#1 Red");
            Assert.StartsWith("/Pages/pictures.xaml?uri=", Phone.PageUri.OriginalString);
            Assert.EndsWith("&name=Red", Phone.PageUri.OriginalString);
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("appbar: [save]"), 3), Phone.Screen());

            Phone.Answer(MessageBoxResult.OK);
            Phone.AppBar("save");
            Assert.Equal("Photo saved: Red saved to picture library  [ok]", Phone.MessageBoxes.Last());
            // Reads the private static list where the library keeps saved pictures.
            IList saved = (IList)typeof(MediaLibrary).GetField("SavedPictures", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            Picture picture = Assert.IsType<Picture>(Assert.Single(saved.Cast<object>()));
            Assert.Equal("Red", picture.Name);
            byte[] bytes = (byte[])typeof(Picture).GetProperty("Data", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(picture);
            using (Image<Rgba32> jpeg = SixLabors.ImageSharp.Image.Load<Rgba32>(bytes, out SixLabors.ImageSharp.Formats.IImageFormat format))
            {
                Assert.Equal("JPEG", format.Name);
                // A complete JPEG ends with the FF D9 end-of-image marker.
                Assert.Equal(new byte[] { 0xFF, 0xD9 }, bytes[^2..]);
                Assert.Equal((6, 4), (jpeg.Width, jpeg.Height));
                // JPEG is lossy, so the centre pixel is checked against ranges around the source
                // red rather than exact values.
                Assert.InRange(jpeg[3, 2].R, 200, 240);
                Assert.InRange(jpeg[3, 2].B, 0, 40);
            }

            // the second photo of the folder is remembered, and the recent item opens it again
            Phone.Back();
            Phone.Back();
            Phone.Tap("_RecentLists", 0);
            Assert.EndsWith("&name=Red", Phone.PageUri.OriginalString);
        }

        [Fact]
        public void NamesWithAnAmpersandReachThePlayerAndThePictureWhole()
        {
            MediaFile("Media/Rock & Roll.png", RedPng());
            MediaFile("Media/Tom & Jerry.mp4", Mp4(5));
            LaunchWithServer();
            // Set directly so the video opens in the custom player, whose name field can be read.
            settings.UseCustomVideoPortal = true;
            OpenItem("Media", 1, "#1 Tom & Jerry");
            Assert.Equal("Tom & Jerry", ((TextBlock)Phone.Find("_FileName")).Text);

            Phone.Back();
            // Index 0 of the same folder is the ampersand picture.
            Phone.Tap("_DataBox", 0);
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("appbar: [save]"), 3), Phone.Screen());
            Phone.Answer(MessageBoxResult.OK);
            Phone.AppBar("save");
            Assert.Equal("Photo saved: Rock & Roll saved to picture library  [ok]", Phone.MessageBoxes.Last());
        }

        [Fact]
        public void WhatsNewShowsOnceAfterAnUpgradeAndOpensItsVideo()
        {
            // the video's web host, reached through the proxy
            MediaFile("video/new.mp4", Mp4(8));
            // Serves the media folder on the proxy port so the what's-new video can be fetched.
            using var web = new MediaServer(Media, ProxyPort, null, null, null, Media);
            web.Start();
            LaunchWithServer();
            // A second ordinary launch must not show the what's-new box again.
            Phone.Close();
            ForgetApp();
            Launch();
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("#0 ")), Phone.Screen());
            Assert.DoesNotContain(Phone.MessageBoxes, m => m.StartsWith("What's New"));

            Phone.Close();
            ForgetApp();
            // Deleting the stored version file makes the next launch behave as a first start after
            // an upgrade.
            IsolatedStorageFile.GetUserStoreForApplication().DeleteFile(AppDetails.AppVersion);
            Phone.Answer(MessageBoxResult.OK);
            Launch();
            Assert.Contains(Phone.MessageBoxes, m => m.StartsWith("What's New"));
            Assert.Equal("/Pages/VideoPages/WhatsNewVideo.xaml", Phone.PageUri.OriginalString);
            Assert.True(StoreHas(AppDetails.AppVersion));
            // The 8-second clip's duration appears first, then the position reaches 00:00:01,
            // proving it plays.
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("00:00:08"), 4), Phone.Screen());
            Assert.True(Phone.WaitFor(() => Phone.Screen().Contains("00:00:01"), 4), Phone.Screen());
            Assert.Contains("/video/new.mp4", web.Requests);
            Assert.True(Field<DispatcherTimer>("PlaybackControls").IsEnabled);

            // leaving the app and coming back plays the video again
            Phone.Deactivate();
            Phone.Activate();
            Assert.True(Phone.WaitFor(() => ((MediaElement)Phone.Find("CoreVideo")).CurrentState == MediaElementState.Playing, 4), Phone.Screen());

            Phone.Back();
            Phone.Tap("_SettingsImage");
            // Pivot index 4 is the page whose app bar carries the what's-new button.
            Phone.Select("_SettingsPivot", 4);
            Phone.AppBar("whats new");
            Assert.Equal("/Pages/VideoPages/WhatsNewVideo.xaml", Phone.PageUri.OriginalString);
        }

        [Fact]
        public void SmfPageHandsTheMediaToItsPlayer()
        {
            MediaFile("Videos/Clip.mp4");
            LaunchWithServer();
            // A relative uri is joined to the selected server's address before the player gets it.
            Phone.Open("/Pages/SMF.xaml?uri=/media/clip.mp4&name=Clip");
            Assert.Contains("(player _NewPlaylist: Clip http://127.0.0.1:" + Server.Port + "/media/clip.mp4)", Phone.Screen());
        }
    }
}
