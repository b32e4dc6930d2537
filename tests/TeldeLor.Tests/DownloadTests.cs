/*
 * Exercises downloading server media into the app's isolated storage, either directly or through
 * the background transfer service, then playing, bookmarking and deleting the local files. A
 * stalling listener can take over the selected server's port so background transfers stay in
 * progress, letting tests check their transfer preferences, progress, the limit of five and
 * cancelling. Finished files live under Shared/videos, background transfers write under
 * Shared/Transfers first, and bookmarks are kept under bookmarks/ by file name. Dispose stops the
 * listener and closes every connection it accepted before the base cleanup runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.BackgroundTransfer;
using StandIn;
using TeldeLor.Classes;
using Xunit;

namespace TeldeLor.Tests
{
    public class DownloadTests : NewPhone
    {
        /// <summary>
        /// Accepts download connections and answers each with a partial body; null until
        /// StallDownloads runs.
        /// </summary>
        private TcpListener m_Stall;
        /// <summary>
        /// Accepted connections are held open so their transfers never finish before Dispose.
        /// </summary>
        private readonly List<TcpClient> m_Stalled = new List<TcpClient>();

        public override void Dispose()
        {
            // Stopping first ends new accepts before the held clients are closed; the null check
            // covers tests that never stall.
            m_Stall?.Stop();
            m_Stalled.ForEach(c => c.Dispose());
            base.Dispose();
        }

        /// <summary>
        /// Waits up to the given seconds for the text to appear on screen and returns false on
        /// timeout.
        /// </summary>
        private static bool Shows(string text, double seconds = 4) => Phone.WaitFor(() => Phone.Screen().Contains(text), seconds);

        // launches and opens the first top-level folder
        private void Browse()
        {
            Launch();
            // These tests seed Videos only, so it is the first top-level folder.
            Assert.True(Shows("#0 Videos"), Phone.Screen());
            Phone.Tap("_MenuList", 0);
            Assert.True(Phone.WaitFor(() => !Phone.Screen().Contains("Loading"), 4), Phone.Screen());
        }

        // From now on the server answers downloads with 10 bytes of 1000 and then nothing more.
        private void StallDownloads()
        {
            // Port 0 lets the system choose a free port, read back from LocalEndpoint.
            m_Stall = new TcpListener(IPAddress.Loopback, 0);
            m_Stall.Start();
            // Each accepted client re-arms the accept before it is served, so several transfers
            // can stall at once.
            m_Stall.BeginAcceptTcpClient(Stalled, null);
            // Later requests to the selected server reach this listener instead of the media
            // server.
            DataStore.SelectedServer.PORT = ((IPEndPoint)m_Stall.LocalEndpoint).Port;
        }

        private void Stalled(IAsyncResult accepted)
        {
            try
            {
                TcpClient client = m_Stall.EndAcceptTcpClient(accepted);
                m_Stalled.Add(client);
                m_Stall.BeginAcceptTcpClient(Stalled, null);
                // Reads one chunk to take in the request without parsing it.
                client.GetStream().Read(new byte[4096]);
                // Promising 1000 bytes and sending 10 leaves the transfer at 10 of 1000.
                client.GetStream().Write(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 1000\r\n\r\n0123456789"));
            }
            catch (Exception)
            {
                // the test is over
            }
        }

        private static void Download(int index)
        {
            // Starting a background download moves to the downloads pivot of LocalFiles; going
            // back returns to the folder for the next one.
            Phone.Menu("_DataBox", index, "download");
            Assert.Equal("/Pages/LocalFiles.xaml?pivot=1", Phone.PageUri.OriginalString);
            Phone.Back();
        }

        private static void LocalFile(string name, byte[] bytes)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Creating a directory that already exists does not fail, so repeated calls work.
                store.CreateDirectory("Shared/videos");
                using (Stream file = store.CreateFile("Shared/videos/" + name))
                {
                    file.Write(bytes);
                }
            }
        }

        [Fact]
        public void DownloadGoesToLocalFiles()
        {
            byte[] clip = new byte[200000];
            // A fixed seed gives the same 200000 bytes every run.
            new Random(7).NextBytes(clip);
            MediaFile("Videos/Clip.mp4", clip);
            StoreServer();
            Browse();

            Phone.Menu("_DataBox", 0, "download");

            Assert.Equal("/Pages/LocalFiles.xaml?pivot=1", Phone.PageUri.OriginalString);
            Assert.True(Shows("Nothing downloading..."), Phone.Screen());
            Assert.Contains("#0 [ ] Clip.mp4", Phone.Screen());
            // One media request and no queued transfer show a file this size is fetched by the app
            // directly.
            Assert.Single(Asked("/media/"));
            Assert.Empty(BackgroundTransferService.Requests);
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (Stream file = store.OpenFile("Shared/videos/Clip.mp4", FileMode.Open))
            {
                MemoryStream copy = new MemoryStream();
                file.CopyTo(copy);
                Assert.Equal(clip, copy.ToArray());
            }
            // No temporary transfer file is left behind.
            Assert.Empty(IsolatedStorageFile.GetUserStoreForApplication().GetFileNames("Shared/Transfers/*"));
        }

        [Fact]
        public void DownloadsReplaceTheLocalFileOfTheirName()
        {
            LocalFile("Clip.mp4", new byte[] { 1 });
            MediaFile("Videos/Clip.mp4", new byte[] { 2, 2 });
            StoreServer();
            Browse();

            Phone.Menu("_DataBox", 0, "download");
            Assert.True(Shows("Nothing downloading..."), Phone.Screen());
            Assert.Contains("#0 [ ] Clip.mp4", Phone.Screen());
            // No second row: the old file was replaced, not kept under another name.
            Assert.DoesNotContain("#1", Phone.Screen());
            // StoreText reads the file as text, so two bytes of value 2 appear as two U+0002
            // characters.
            Assert.Equal("\u0002\u0002", StoreText("Shared/videos/Clip.mp4"));

            // one done while the app was elsewhere, seen on the queue page
            MediaFile("Videos/Clip.mp4", new byte[] { 3, 3, 3 });
            // Queues a transfer straight into the service with the URL the app used and the final
            // file name as Tag, as if the app had queued it before leaving.
            BackgroundTransferService.Add(new BackgroundTransferRequest(new Uri("http://127.0.0.1:" + Server.Port + Asked("/media/").Single()))
                { DownloadLocation = new Uri("Shared/Transfers/Clip.mp4", UriKind.Relative), Tag = "Clip.mp4" });
            Assert.True(Phone.WaitFor(() => BackgroundTransferService.Requests.Single().TransferStatus == TransferStatus.Completed, 4));
            Phone.Open("/MainPage.xaml");
            // Opening the queue page moves completed transfers into Shared/videos and removes them
            // from the service.
            Phone.Tap("_Queued");
            Assert.Empty(BackgroundTransferService.Requests);
            Assert.Equal("\u0003\u0003\u0003", StoreText("Shared/videos/Clip.mp4"));
        }

        [Fact]
        public void PreferencesFollowSizeAndSettingsAndFiveAtMost()
        {
            for (int i = 0; i < 5; i++)
            {
                MediaFile("Videos/Clip " + i + ".mp4");
            }
            using (FileStream big = File.Create(Path.Combine(Media, "Videos/Big.mp4")))
            {
                // SetLength sizes the file without writing content.
                big.SetLength(95000000);
            }
            StoreServer();
            Browse();
            // Stalled transfers stay queued, so all five count toward the limit checked below.
            StallDownloads();

            // Big is 92 mb: Wi-Fi and power, whatever the settings
            settings.Download3g = settings.DownloadBattery = true;
            Download(0);
            Download(1);
            settings.DownloadBattery = false;
            Download(2);
            settings.Download3g = false;
            settings.DownloadBattery = true;
            Download(3);
            settings.DownloadBattery = false;
            Download(4);
            // Row 0 is Big and gets None despite both settings on; Clip 0 to Clip 3 follow the
            // four setting combinations in turn.
            Assert.Equal(new[] { TransferPreferences.None, TransferPreferences.AllowCellularAndBattery, TransferPreferences.AllowCellular, TransferPreferences.AllowBattery, TransferPreferences.None },
                BackgroundTransferService.Requests.Select(r => r.TransferPreferences));
            // ElementAt(1) is Clip 0, which confirms Big was row 0, and its transfer writes under
            // Shared/Transfers by file name.
            Assert.Equal("Shared/Transfers/Clip 0.mp4", BackgroundTransferService.Requests.ElementAt(1).DownloadLocation.OriginalString);

            // Presets the answer for the message box the next download raises.
            Phone.Answer(MessageBoxResult.OK);
            // A sixth request exceeds the service's limit of five, so the app shows the message
            // and stays on the browse page.
            Phone.Menu("_DataBox", 5, "download");
            Assert.Contains("maximum number of background file transfer", Phone.MessageBoxes.Last());
            Assert.Contains("/BrowsePage.xaml", Phone.PageUri.OriginalString);
            Assert.Equal(5, BackgroundTransferService.Requests.Count());
        }

        [Fact]
        public void WatchAndCancelDownloads()
        {
            for (int i = 0; i < 3; i++)
            {
                MediaFile("Videos/Clip " + i + ".mp4");
            }
            StoreServer();
            Browse();
            StallDownloads();
            Download(0);
            Download(1);
            // Without the Download helper the app stays on LocalFiles to watch the third transfer.
            Phone.Menu("_DataBox", 2, "download");
            Assert.True(Shows("#2 Clip 2.mp4 | Transferring"), Phone.Screen());

            Phone.Tap("TransferListBox", 0, "_CancelImage");
            // Cancelling row 0 removes Clip 0 from the list at once.
            Assert.DoesNotContain("Clip 0.mp4", Phone.Screen());

            Phone.Open("/MainPage.xaml");
            Phone.Tap("_Queued");
            Assert.Equal("/Pages/CurrentDownloads.xaml", Phone.PageUri.OriginalString);
            // Clip 2 is now row #1 behind Clip 1, showing the 10 of 1000 bytes the stalled reply
            // sent.
            Assert.True(Shows("#1 Clip 2.mp4 | Downloading | 10 | of | 1000"), Phone.Screen());
            Phone.Tap("TransferListBox", 0, "_CancelImage");
            Assert.Equal(new[] { "Clip 2.mp4" }, BackgroundTransferService.Requests.Select(r => r.Tag));
            Phone.AppBar("cancel all");
            Assert.Empty(BackgroundTransferService.Requests);
            Assert.Contains("Nothing downloading...", Phone.Screen());
            // Partial files of cancelled transfers are removed after a delay, hence the wait.
            Assert.True(Phone.WaitFor(() => IsolatedStorageFile.GetUserStoreForApplication().GetFileNames("Shared/Transfers/*").Length == 0, 2));
        }

        [Fact]
        public void LocalFilePlaysInThePhonesOrTheAppsPlayer()
        {
            LocalFile("Film.mp4", Mp4(95));
            StoreServer();
            Launch();
            Phone.Tap("_ServerImage");
            Phone.Tap("_LocalFileList", 0);
            // By default a local file opens in the phone's player, located in the app's data
            // store.
            Assert.Contains("launcher: MediaPlayerLauncher Media=Shared/videos/Film.mp4 Location=Data", Phone.Screen());

            settings.UseCustomVideoPortal = true;
            Phone.Tap("_LocalFileList", 0);
            Assert.Equal("/Pages/LocalVideoPlayer.xaml?uri=Film.mp4", Phone.PageUri.OriginalString);
            // Tapping the page brings up the player controls, including the 95-second duration as
            // 00:01:35.
            Phone.Tap("LayoutRoot");
            Assert.Contains("00:01:35", Phone.Screen());
            // The slider's range is the duration in ticks.
            Assert.Equal(TimeSpan.FromSeconds(95).Ticks, ((Slider)Phone.Find("_VideoProg")).Maximum);
            MediaElement video = (MediaElement)Phone.Find("CoreVideo");
            Assert.Equal(MediaElementState.Playing, video.CurrentState);

            Phone.Tap("_FWDButton");
            Phone.Tap("_FWDButton");
            Phone.Tap("_REWButton");
            // Forward jumps 30 seconds and rewind 10, so 30 + 30 - 10 = 50; the upper bound allows
            // for playback time.
            Assert.InRange(video.Position.TotalSeconds, 50, 51);
            Phone.Tap("_PlayButton");
            Assert.Equal(MediaElementState.Paused, video.CurrentState);
            Phone.Tap("_PlayButton");
            Assert.Equal(MediaElementState.Playing, video.CurrentState);

            // leaving the app and coming back plays the file again
            Phone.Deactivate();
            Phone.Activate();
            // Coming back reopens the player page with the same file and plays it again.
            Assert.Equal("/Pages/LocalVideoPlayer.xaml?uri=Film.mp4", Phone.PageUri.OriginalString);
            Assert.True(Phone.WaitFor(() => video.CurrentState == MediaElementState.Playing, 2));
        }

        [Fact]
        public void BookmarksAreKeptPerFile()
        {
            LocalFile("One.mp4", Mp4(300));
            LocalFile("Two.mp4", Mp4(300));
            StoreServer();
            Launch();
            settings.UseCustomVideoPortal = true;
            Phone.Open("/Pages/LocalFiles.xaml");
            Phone.Tap("_LocalFileList", 0);
            Phone.Tap("LayoutRoot");
            Phone.Tap("_FWDButton");
            Phone.Tap("_Bookmark");
            Phone.Tap("_AddBookmark");
            // The new bookmark records the position after one 30-second forward jump.
            Assert.Contains("#0 00:00:30", Phone.Screen());
            Phone.Tap("_FWDButton");
            // From about 60 seconds, tapping the bookmark seeks back to 30.
            Phone.Tap("_BookMarkList", 0, "_BookmarkValue");
            MediaElement video = (MediaElement)Phone.Find("CoreVideo");
            Assert.InRange(video.Position.TotalSeconds, 30, 31);
            Phone.Back();
            // Leaving the page stores the bookmarks as XML in a file named after the video.
            Assert.Contains("<BookMarkTime>00:00:30</BookMarkTime>", StoreText("bookmarks/One.mp4"));

            // the other file has none of them
            Phone.Tap("_LocalFileList", 1);
            Phone.Tap("LayoutRoot");
            Phone.Tap("_Bookmark");
            Assert.DoesNotContain("#0", Phone.Screen());
            Phone.Back();

            Phone.Tap("_LocalFileList", 0);
            Phone.Tap("LayoutRoot");
            Phone.Tap("_Bookmark");
            // Returning to the first file loads its bookmark from storage again.
            Assert.Contains("00:00:30", Phone.Screen());
        }

        [Fact]
        public void DeleteOneOrTheCheckedFiles()
        {
            foreach (string name in new[] { "A.mp4", "B.mp4", "C.mp4", "D.mp4" })
            {
                LocalFile(name, new byte[] { 1 });
            }
            StoreServer();
            Launch();
            Phone.Open("/Pages/LocalFiles.xaml");

            // the store lists files in its own order
            string[] shown = ((Telerik.Windows.Controls.RadDataBoundListBox)Phone.Find("_LocalFileList")).ItemsSource.Cast<LocalFile>().Select(f => f.PrettyName).ToArray();
            // Deleting row 1 removes that file at once, leaving shown[0], shown[2] and shown[3] as
            // rows 0 to 2.
            Phone.Menu("_LocalFileList", 1, "delete");
            Assert.False(StoreHas("Shared/videos/" + shown[1]));
            // Checking rows 0 and 2 selects shown[0] and shown[3].
            Phone.Check("_LocalFileList", 0);
            Phone.Check("_LocalFileList", 2);
            Assert.Contains("#2 [x] " + shown[3], Phone.Screen());
            // Deleting from the app bar removes every checked file, so only shown[2] remains,
            // unchecked at row #0.
            Phone.AppBar("delete");

            Assert.Equal(new[] { shown[2] }, IsolatedStorageFile.GetUserStoreForApplication().GetFileNames("Shared/videos/*"));
            Assert.Contains("#0 [ ] " + shown[2], Phone.Screen());
            Assert.DoesNotContain("#1", Phone.Screen());
        }
    }
}
