/*
 * Shows an artist's picture as the faded background of a page's LayoutRoot grid and, when tile art
 * is enabled, as the image on the first live tile. TheArtist stores the page and artist in static
 * fields, then either loads the picture from the isolated-storage cache or clears the background
 * and starts a thread that runs GetNewImage. GetNewImage queries a backdrop search service and
 * takes the first result. It then returns to the stored page's dispatcher to set a cached image
 * brush and, once that image opens, build the tile. The statics are shared by every call, so only
 * the most recent page and artist are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Xml.Serialization;
using System.Xml.Linq;
using System.IO;
using System.Windows.Resources;
using System.IO.IsolatedStorage;
using Microsoft.Phone.Shell;
using System.Windows.Threading;
using System.Threading;
using TeldeLor.Classes.ImageCaching;

namespace TeldeLor.Classes
{
    public class downloadartists
    {
        /// <summary>
        /// LastPage, LastGrid and CurrentArtist are overwritten on each TheArtist call. The
        /// download callback reads them later, so they point at whichever page and artist were
        /// requested last.
        /// </summary>
        private static string LastArtistName;
        private static Page LastPage;
        private static Grid LastGrid;
        public static string CurrentArtist;

        public static void TheArtist(string ArtistName,Page myPage)
        {
            // An empty name or a null page does nothing at all. Any exception inside is swallowed,
            // so a failing cache read or lookup leaves the background as it was.
            if (ArtistName != string.Empty && myPage != null)
            {
                try
                {
                    LastArtistName = ArtistName;
                    CurrentArtist = ArtistName;
                    LastPage = myPage;
                    LastGrid = LastPage.FindName("LayoutRoot") as Grid;
                    
                    // On a cache miss the old background is cleared at once, so the previous
                    // artist's picture does not stay up while the download runs.
                    if (!CachingImage.ImageFileExists(ArtistName))
                    {
                        ClearBackground(myPage);
                        // The artist name goes in as the thread's start argument, which is why
                        // GetNewImage takes an Object and calls ToString on it.
                        Thread t = new Thread(GetNewImage);
                        t.Start(ArtistName);
                    }
                    else
                    {
                        // Both this cached path and the downloaded path build the same brush: fill
                        // the grid, keep the top of the picture, at 30% opacity.
                        var myBrush = new ImageBrush();
                        myBrush.Stretch = Stretch.UniformToFill;
                        myBrush.AlignmentX = AlignmentX.Center;
                        myBrush.AlignmentY = AlignmentY.Top;
                        var bi = new BitmapImage();
                        myBrush.Opacity = 0.3;
                        // Cached files live under "cache/" and are named by the hash of the artist
                        // name. If the stream is null, the background and tile are left unchanged.
                        Stream sr = CachingImage.StreamFileFromIsoStore("cache/" + CachingImage.GetFileHash(LastArtistName));
                        if (sr != null)
                        {
                            try
                            {
                                bi.SetSource(sr);
                            }
                            finally
                            {
                                // The stream can be closed here because SetSource has already
                                // read it into the bitmap, or failed.
                                sr.Close();
                            }
                            myBrush.ImageSource = bi;
                            CreateTile(ArtistName, bi);
                            if (LastGrid != null)
                            {
                                LastGrid.Background = myBrush;
                            }
                        }
                    }
                }
                catch
                {
                }
            }
           
        }

        /// <summary>
        /// Starts an asynchronous download and returns. The work happens in the completion handler,
        /// and UI changes are marshalled to LastPage's dispatcher because the handler is not
        /// assumed to run on the UI thread.
        /// </summary>
        public static void GetNewImage(Object ArtistName)
        {
            WebClient wcXML = new WebClient();
            wcXML.DownloadStringCompleted += (sender, e) =>
                {
                    if (e.Error == null)
                    {
                        // Only the id of the first "image" element is used; the loop breaks after
                        // one. So AllImages holds zero or one entry, even though the search asks
                        // for up to three.
                        XDocument xml = XDocument.Parse(e.Result);
                        var query = xml.Descendants("image");
                        List<AlbumImages> AllImages = new List<AlbumImages>();
                        foreach (var row in query)
                        {
                            AlbumImages image = new AlbumImages();
                            image.uri = row.Element("id").Value;
                            AllImages.Add(image);
                            break;
                        }
                        if (AllImages.Count != 0)
                        {
                            LastPage.Dispatcher.BeginInvoke(() =>
                            {
                                var myBrush = new ImageBrush();
                                myBrush.Stretch = Stretch.UniformToFill;
                                myBrush.AlignmentX = AlignmentX.Center;
                                myBrush.AlignmentY = AlignmentY.Top;
                                myBrush.Opacity = 0.3;
                                // The download URL is built from the first result's id. The image
                                // is fetched through the cache under the artist's name, so the
                                // next TheArtist call for the same artist finds it in storage.
                                myBrush.ImageSource = CachingImage.CachedImageURIWithName(ArtistName.ToString(), string.Format(
                                        "http://htbackdrops.com/api/{0}/download/{1}/intermediate","YOUR_HTBACKDROPS_API_KEY"
                                        ,AllImages.ElementAt(0).uri));
                                // The name check drops a late response: if the user has moved to
                                // another artist since the request, the background and tile are
                                // left alone.
                                if (LastGrid != null && ArtistName.ToString() == CurrentArtist)
                                {
                                    LastGrid.Background = myBrush;
                                    // The tile is built only after the bitmap has actually opened,
                                    // because rendering it earlier would give an empty tile image.
                                    myBrush.ImageOpened += (asender, myarg) =>
                                    {
                                        CreateTile(ArtistName.ToString(), myBrush.ImageSource as BitmapImage);

                                    };
                                }
                            });
                            return;
                        }
                        // When the search finds no image the current artist's background is
                        // cleared. On a request error nothing changes.
                        if (LastGrid != null && ArtistName.ToString() == CurrentArtist)
                        {                                               
                            LastPage.Dispatcher.BeginInvoke(() =>
                            {
                                LastGrid.Background = null;
                            });                          
                        }
                    }
                };
            // The artist name is escaped into the keywords parameter, and the search asks for at
            // most three results.
            wcXML.DownloadStringAsync(new Uri(string.Format(
                    "http://htbackdrops.com/api/TESTKEY/searchXML?keywords={0}&default_operator=and&aid=1,5,26&fields=title,keywords,caption,mb_name,mb_alias&inc=keywords,caption,mb_name,mb_aliases&limit=3",
                    Uri.EscapeDataString(ArtistName.ToString())), UriKind.Absolute));
        }

        /// <summary>
        /// Errors are swallowed, including a null LastPage when this is called before any artist
        /// has been set.
        /// </summary>
        public static void ClearBackground(Page myPage)
        {
            try
            {
                // This looks up the stored page, not the myPage argument, so TheArtist has to set
                // LastPage before calling it.
                var MyGrid = LastPage.FindName("LayoutRoot") as Grid;
                if (MyGrid != null)
                {
                    MyGrid.Background = null;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Renders the given bitmap into a 173 by 173 image, saves it as a JPEG under
        /// Shared/ShellContent/Tiles, and points the first active tile at it through an isostore:
        /// URI.
        /// </summary>
        public static void CreateTile(string ArtistName, BitmapImage TileBackgroundImage)
        {
            // When tile art is switched off in settings, nothing is rendered and the tile is not
            // touched.
            if (settings.TileArt)
            {
                Image tileartistimage = new Image();
                tileartistimage.Height = 173;
                tileartistimage.Width = 173;
                tileartistimage.Source = TileBackgroundImage;
                tileartistimage.Stretch = Stretch.UniformToFill;

                var bitmap = new WriteableBitmap(173, 173);
                // Each call gets a new GUID file name, so the tile is always given a URI it has
                // not shown before.
                string filename = string.Format("/Shared/ShellContent/Tiles/{0}.jpg", Guid.NewGuid());
                string strUri = String.Format("isostore:{0}", filename);



                using (var isolatedStorage = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    if (!isolatedStorage.DirectoryExists("/Shared/ShellContent/Tiles"))
                    {
                        isolatedStorage.CreateDirectory("/Shared/ShellContent/Tiles");
                    }
                    // The old tile images are deleted before the new file is created, so only
                    // older ones are removed.
                    bitmap.Render(tileartistimage, null);

                    if (isolatedStorage.DirectoryExists("Shared/ShellContent/Tiles"))
                    {

                        string[] filePaths = isolatedStorage.GetFileNames("Shared/ShellContent/Tiles/*");
                        foreach (string filePath in filePaths)
                        {
                            try
                            {
                                isolatedStorage.DeleteFile("Shared/ShellContent/Tiles/" + filePath);
                            }
                            catch { }
                        }

                    }
                    IsolatedStorageFileStream fileStream = isolatedStorage.CreateFile(filename);
                    bitmap.Invalidate();
                    // The JPEG is written at 173 by 173 with orientation 0 and quality 100.
                    bitmap.SaveJpeg(fileStream, 173, 173, 0, 100);
                    fileStream.Close();
                }


                // The first entry of ActiveTiles is the one updated, with the fixed title and the
                // new image.
                ShellTile TileToFind = ShellTile.ActiveTiles.ElementAt(0);
                var TileData = new StandardTileData
                {
                    BackgroundImage = new Uri(strUri, UriKind.Absolute),
                    Title = "myMedia WP7"
                };
                if (TileToFind != null)
                {
                    TileToFind.Update(TileData);
                }
            }
        }

        /// <summary>
        /// Puts the first active tile back to the packaged Background.png and the fixed title,
        /// without deleting the saved tile images.
        /// </summary>
        public static void ClearTile()
        {
            ShellTile TileToFind = ShellTile.ActiveTiles.ElementAt(0);
            var TileData = new StandardTileData
            {
                BackgroundImage = new Uri("/Background.png", UriKind.Relative),
                Title = "myMedia WP7"
            };
            if (TileToFind != null)
            {
                TileToFind.Update(TileData);
            }
        }


    }
}
