/*
 * Persists the app's state as XML in per-user isolated storage, using XmlSerializer for track
 * listings, the server list, recent items, settings, per-item playlists under "playlists" and
 * bookmarks under "bookmarks". Each save deletes any existing file and writes a fresh one. Each
 * load reads only when the file exists and assigns the result straight into shared static state on
 * DataStore, Helpers or settings. Several loaders delete their file when reading fails, so a bad
 * file is discarded rather than retried. Recent items and playlists are linked: saving recents
 * first trims the list to twelve and deletes the playlist file of each dropped item, which is
 * named by that item's GUID.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Xml.Serialization;

namespace TeldeLor.Classes
{
    /// <summary>
    /// Stateless static helpers, so any page can call them; they share data only through isolated
    /// storage and the static collections they read and assign.
    /// </summary>
    public class RecentItemActions
    {
        /// <summary>
        /// Writes the given collection to audiotracks.xml. Unlike the other savers here, an error
        /// is shown to the user in a message box instead of being dropped.
        /// </summary>
        public static void SaveTrackListing(ObservableCollection<BramevelFolders> tracks)
        {
            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    // The old file is removed before a new one is created, so each save writes a
                    // whole new file rather than updating the old one.
                    if (isFile.FileExists("audiotracks.xml"))
                        isFile.DeleteFile("audiotracks.xml");

                    using (var isoFileStream = new IsolatedStorageFileStream("audiotracks.xml", FileMode.Create, isFile))
                    {
                        var ser = new XmlSerializer(typeof(ObservableCollection<BramevelFolders>));
                        ser.Serialize(isoFileStream, tracks);
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }
        }

        /// <summary>
        /// Serializes DataStore.ConnectionDetails to servers.xml. Any exception is caught and
        /// ignored, so the caller gets no sign that the save failed.
        /// </summary>
        public static void SaveServers()
        {
            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    if (isFile.FileExists("servers.xml"))
                        isFile.DeleteFile("servers.xml");

                    using (var isoFileStream = new IsolatedStorageFileStream("servers.xml", FileMode.Create, isFile))
                    {
                        var ser = new XmlSerializer(typeof(ObservableCollection<Servers>));
                        ser.Serialize(isoFileStream, DataStore.ConnectionDetails);
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Replaces DataStore.ConnectionDetails with the stored list. It then makes the first entry
        /// flagged SELECTED the current server. If servers.xml is absent, both values keep what
        /// they held before.
        /// </summary>
        public static void LoadServers()
        {
            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    if (isFile.FileExists("servers.xml"))
                    {
                        using (var isoFileStream = new IsolatedStorageFileStream("servers.xml", FileMode.Open, isFile))
                        {
                            var ser = new XmlSerializer(typeof(ObservableCollection<Servers>));
                            DataStore.ConnectionDetails = ser.Deserialize(isoFileStream) as ObservableCollection<Servers>;

                            // If no stored server has SELECTED set, SelectedServer is left as it
                            // was and the list is kept.
                            IEnumerable<Servers> col = from item in DataStore.ConnectionDetails where item.SELECTED == true select item;
                            DataStore.SelectedServer = col.FirstOrDefault() ?? DataStore.SelectedServer;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Removing the file means the next start has no stored servers and does not
                    // meet the same read error again.
                    isFile.DeleteFile("servers.xml");
                }
            }
        }

        /// <summary>
        /// Replaces DataStore.Recent with the contents of recent.xml when that file exists. If it
        /// is absent, the in-memory list is left as it is.
        /// </summary>
        public static void LoadRecent()
        {
            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    if (isFile.FileExists("recent.xml"))
                    {
                        using (var isoFileStream = new IsolatedStorageFileStream("recent.xml", FileMode.Open, isFile))
                        {
                            var ser = new XmlSerializer(typeof(ObservableCollection<RecentItem>));
                            DataStore.Recent = ser.Deserialize(isoFileStream) as ObservableCollection<RecentItem>;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A recent.xml that can't be read is discarded, and DataStore.Recent keeps
                    // whatever it held before.
                    isFile.DeleteFile("recent.xml");
                }
            }
        }

        /// <summary>
        /// Trims before writing, so recent.xml never holds more than twelve entries, and the
        /// playlists of dropped entries are deleted in the same step.
        /// </summary>
        public static void SaveRecentItems()
        {
            TrimRecentItems();

            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    if (isFile.FileExists("recent.xml"))
                        isFile.DeleteFile("recent.xml");

                    using (var isoFileStream = new IsolatedStorageFileStream("recent.xml", FileMode.Create, isFile))
                    {
                        var ser = new XmlSerializer(typeof(ObservableCollection<RecentItem>));
                        ser.Serialize(isoFileStream, DataStore.Recent);
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Keeps the first twelve recent items (indices 0–11) and drops the rest. For example, with
        /// 15 items, the playlist files for indices 12, 13 and 14 are deleted and those three items
        /// are removed, leaving 12. A list of twelve or fewer is left untouched.
        /// </summary>
        public static void TrimRecentItems()
        {
            // Twelve is both the number of entries kept and the first index to drop.
            int i = 12;
            var items = new List<RecentItem>();

            // Items are only collected in this loop. Removing them here would shift the later
            // items down under the rising index, and some would be skipped.
            for (; i < DataStore.Recent.Count; i++)
            {
                DeleteRecentPlaylist(DataStore.Recent.ElementAt(i).GUID);
                items.Add(DataStore.Recent.ElementAt(i));
            }

            foreach (RecentItem item in items)
            {
                // Remove works on the collection in place, so any binding to DataStore.Recent sees
                // each removal.
                DataStore.Recent.Remove(item);
            }
        }

        /// <summary>
        /// Deletes /playlists/&lt;filename&gt;, the same path SaveAlbumStore writes. A missing file
        /// is a no-op, and errors are ignored.
        /// </summary>
        public static void DeleteRecentPlaylist(string filename)
        {
            string path = string.Format("/playlists/{0}", filename);

            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    if (isFile.FileExists(path))
                        isFile.DeleteFile(path);
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Saves settings as a plain list of strings whose position, not any name, says which
        /// setting each entry is. LoadSettings reads them back by the same indices, so any
        /// reordering, insertion or removal here must be matched there.
        /// </summary>
        public static void SaveSettings()
        {
            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                // Index map: 0 UseCustomVideoPortal, 1 RunsUnderLock, 2 IsComingBack, 3–5 art
                // downloads (music, movie, TV), 6 IsBuffer, 7 ForceGUID, 8 ProfileGUID, 9
                // BufferTime, 10 BufferIndex, 11 RecentTileType, 12 AllowLandscape, 13
                // DownloadBattery, 14 Download3g, 15 TileArt, 16 AVibe.
                List<string> saved = new List<string>();

                saved.Add(settings.UseCustomVideoPortal.ToString());
                saved.Add(settings.RunsUnderLock.ToString());
                saved.Add(settings.IsComingBack.ToString());
                saved.Add(settings.DownloadMusicArt.ToString());
                saved.Add(settings.DownloadMovieArt.ToString());
                saved.Add(settings.DownloadTVArt.ToString());
                saved.Add(settings.IsBuffer.ToString());
                saved.Add(settings.ForceGUID.ToString());
                // Stored as the string itself with no ToString call. A null here becomes a null
                // entry, which LoadSettings replaces with its default.
                saved.Add(settings.ProfileGUID);
                // TimeSpan text round-trips through TimeSpan.Parse. For example, 90 seconds is
                // written as "00:01:30" and read back as 90 seconds.
                saved.Add(settings.BufferTime.ToString());
                saved.Add(settings.BufferIndex.ToString());
                saved.Add(settings.RecentTileType.ToString());
                saved.Add(settings.AllowLandscape.ToString());
                saved.Add(settings.DownloadBattery.ToString());
                saved.Add(settings.Download3g.ToString());
                saved.Add(settings.TileArt.ToString());
                saved.Add(settings.AVibe.ToString());

                try
                {
                    if (isFile.FileExists("settings.xml"))
                        isFile.DeleteFile("settings.xml");


                    using (var isoFileStream = new IsolatedStorageFileStream("settings.xml", FileMode.Create, isFile))
                    {
                        var ser = new XmlSerializer(typeof(List<string>));
                        ser.Serialize(isoFileStream, saved);                        
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Fills the static settings from settings.xml. Each entry is parsed in its own try, so a
        /// missing or unparsable entry falls back to its own default without affecting the others.
        /// For example, a file with only 12 entries gives ArgumentOutOfRangeException for indices
        /// 12–16, and only those five take defaults.
        /// </summary>
        public static void LoadSettings()
        {
            List<String> saved = new List<string>();
            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    if (isFile.FileExists("settings.xml"))
                    {
                        using (var isoFileStream = new IsolatedStorageFileStream("settings.xml", FileMode.Open, isFile))
                        {
                            var ser = new XmlSerializer(typeof(List<string>));
                            // If the cast yields null, every ElementAt call below throws. Each
                            // inner catch then applies its default, so every setting takes its
                            // default value.
                            saved = ser.Deserialize(isoFileStream) as List<string>;

                            try
                            {
                                settings.UseCustomVideoPortal = Boolean.Parse(saved.ElementAt(0).ToString());
                            }
                            catch
                            {
                                settings.UseCustomVideoPortal = false;
                            }

                            try
                            {
                                settings.RunsUnderLock = Boolean.Parse(saved.ElementAt(1).ToString());
                            }
                            catch
                            {
                                settings.RunsUnderLock = false;
                            }


                            try
                            {
                                settings.IsComingBack = Boolean.Parse(saved.ElementAt(2).ToString());
                            }

                            catch
                            {
                                settings.IsComingBack = false;
                            }

                            try
                            {
                                settings.DownloadMusicArt = Boolean.Parse(saved.ElementAt(3).ToString());
                            }

                            catch
                            {
                                settings.DownloadMusicArt = false;
                            }

                            try
                            {
                                settings.DownloadMovieArt = Boolean.Parse(saved.ElementAt(4).ToString());
                            }

                            catch
                            {
                                settings.DownloadMovieArt = false;
                            }

                            try
                            {
                                settings.DownloadTVArt = Boolean.Parse(saved.ElementAt(5).ToString());
                            }

                            catch
                            {
                                settings.DownloadTVArt = false;
                            }

                            try
                            {
                                // IsBuffer is saved via ToString and read back as an int,
                                // defaulting to 0.
                                settings.IsBuffer = int.Parse(saved.ElementAt(6).ToString());
                            }

                            catch
                            {
                                settings.IsBuffer = 0;
                            }

                            try
                            {
                                settings.ForceGUID = bool.Parse(saved.ElementAt(7).ToString());
                            }

                            catch
                            {
                                // ForceGUID defaults to true, not false like the boolean flags
                                // around it. This matches the case below where no settings file
                                // exists.
                                settings.ForceGUID = true;
                            }

                            try
                            {
                                settings.ProfileGUID = saved.ElementAt(8).ToString();
                                // Covers a null entry at index 8, which can come from saving a
                                // null ProfileGUID, as well as the exception path below.
                                if (settings.ProfileGUID == null)
                                    settings.ProfileGUID = "9ed627f2-267a-45d6-7be1-976ff26c5b61";
                            }

                            catch
                            {
                                settings.ProfileGUID = "9ed627f2-267a-45d6-7be1-976ff26c5b61";
                            }

                            try
                            {
                                settings.BufferTime = TimeSpan.Parse(saved.ElementAt(9).ToString());
                            }

                            catch
                            {
                                // Used when index 9 is missing or not valid TimeSpan text.
                                settings.BufferTime = TimeSpan.FromSeconds(90);
                            }

                            try
                            {
                                settings.BufferIndex = int.Parse(saved.ElementAt(10).ToString());
                            }

                            catch
                            {
                                // BufferIndex falls back to 1, not 0.
                                settings.BufferIndex = 1;
                            }

                            try
                            {
                                settings.RecentTileType = bool.Parse(saved.ElementAt(11).ToString());
                            }

                            catch
                            {
                                settings.RecentTileType = false;
                            }

                            try
                            {
                                settings.AllowLandscape = bool.Parse(saved.ElementAt(12).ToString());
                            }

                            catch
                            {
                                settings.AllowLandscape = false;
                            }
                            try
                            {
                                settings.DownloadBattery = bool.Parse(saved.ElementAt(13).ToString());
                            }

                            catch
                            {
                                settings.DownloadBattery = false;
                            }
                            try
                            {
                                settings.Download3g = bool.Parse(saved.ElementAt(14).ToString());
                            }

                            catch
                            {
                                settings.Download3g = false;
                            }
                            try
                            {
                                settings.TileArt = bool.Parse(saved.ElementAt(15).ToString());
                            }
                            catch
                            {
                                settings.TileArt = false;
                            }
                            try
                            {
                                settings.AVibe = bool.Parse(saved.ElementAt(16).ToString());
                            }

                            catch
                            {
                                settings.AVibe = false;
                            }

                        }
                    }
                    else
                    {
                        // With no settings file, only ForceGUID is set. Every other setting keeps
                        // whatever value it already held.
                        settings.ForceGUID = true;
                    }
                }
                catch (Exception ex)
                {
                    // Reached by errors outside the per-entry tries, such as malformed XML during
                    // Deserialize. The file is deleted, so the next load takes the no-file branch.
                    isFile.DeleteFile("settings.xml");
                }
            }
        }

        /// <summary>
        /// Writes a playlist to /playlists/&lt;filename&gt;, creating the folder on first use.
        /// RecentCollection, LoadAlbumStore and DeleteRecentPlaylist all build the same path from
        /// the same name. Errors are ignored.
        /// </summary>
        public static void SaveAlbumStore(string filename, ObservableCollection<BramevelFolders> playlist)
        {
            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    string path = string.Format("/playlists/{0}", filename);

                    if (!isFile.DirectoryExists("playlists"))
                        isFile.CreateDirectory("playlists");

                    if (isFile.FileExists(path))
                        isFile.DeleteFile(path);

                    using (var isoFileStream = new IsolatedStorageFileStream(path, FileMode.Create, isFile))
                    {
                        var ser = new XmlSerializer(typeof(ObservableCollection<BramevelFolders>));
                        ser.Serialize(isoFileStream, playlist);
                    }
                }
                catch (Exception e)
                {
                }
            }
        }

        /// <summary>
        /// Reads a stored playlist without touching shared state. It returns an empty collection
        /// when the file doesn't exist and null when reading fails, so callers can tell "none
        /// saved" from "unreadable".
        /// </summary>
        public static ObservableCollection<BramevelFolders> RecentCollection(string filename)
        {
            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                ObservableCollection<BramevelFolders> res = new ObservableCollection<BramevelFolders>();

                string path = string.Format("/playlists/{0}", filename);

                try
                {
                    if (isFile.FileExists(path))
                    {
                        using (var isoFileStream = new IsolatedStorageFileStream(path, FileMode.Open, isFile))
                        {
                            var ser = new XmlSerializer(typeof(ObservableCollection<BramevelFolders>));
                            res = ser.Deserialize(isoFileStream) as ObservableCollection<BramevelFolders>;
                        }
                    }

                    return res;
                }
                catch (Exception ex)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Loads a playlist into Helpers.AlbumStore, first making sure the store is non-null. If
        /// the file is missing or can't be read, the store keeps its earlier contents, or the new
        /// empty collection if it had none.
        /// </summary>
        public static void LoadAlbumStore(string filename)
        {
            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (Helpers.AlbumStore == null)
                    Helpers.AlbumStore = new ObservableCollection<BramevelFolders>();

                string path = string.Format("/playlists/{0}", filename);

                try
                {
                    if (isFile.FileExists(path))
                    {
                        using (var isoFileStream = new IsolatedStorageFileStream(path, FileMode.Open, isFile))
                        {
                            var ser = new XmlSerializer(typeof(ObservableCollection<BramevelFolders>));
                            Helpers.AlbumStore = ser.Deserialize(isoFileStream) as ObservableCollection<BramevelFolders>;
                        }
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }

        /// <summary>
        /// Loads bookmarks for one item from /bookmarks/&lt;filename&gt;. A missing file leaves
        /// DataStore.Bookmarks null, and a file that fails to load is deleted and also leaves it
        /// null.
        /// </summary>
        public static void LoadBookmarks(string filename)
        {
            string path = "/bookmarks/" + filename;
            // A file with no readable bookmarks gets none, not the previous file's list.
            DataStore.Bookmarks = null;

            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    if (isFile.FileExists(path))
                    {
                        using (var isoFileStream = new IsolatedStorageFileStream(path, FileMode.Open, isFile))
                        {
                            var ser = new XmlSerializer(typeof(ObservableCollection<BookMarkClass>));
                            DataStore.Bookmarks = ser.Deserialize(isoFileStream) as ObservableCollection<BookMarkClass>;
                        }
                    }
                }
                catch (Exception ex)
                {
                    isFile.DeleteFile(path);
                }
            }
        }

        /// <summary>
        /// Writes DataStore.Bookmarks to /bookmarks/&lt;filename&gt;, creating the folder on first
        /// use. Passing the same name to LoadBookmarks reads it back. Errors are ignored.
        /// </summary>
        public static void SaveBookmarks(string filename)
        {
            string path = "/bookmarks/" + filename;

            using (IsolatedStorageFile isFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                try
                {
                    if (!isFile.DirectoryExists("bookmarks"))
                        isFile.CreateDirectory("bookmarks");

                    if (isFile.FileExists(path))
                        isFile.DeleteFile(path);

                    using (var isoFileStream = new IsolatedStorageFileStream(path, FileMode.Create, isFile))
                    {
                        var ser = new XmlSerializer(typeof(ObservableCollection<BookMarkClass>));
                        ser.Serialize(isoFileStream, DataStore.Bookmarks);
                    }
                }
                catch (Exception ex)
                {
                }
            }
        }
    }
}
