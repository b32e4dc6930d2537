/*
 * Returns a BitmapImage for a remote image. When a file named by a hash of the key already exists
 * in the "cache" folder of the application's isolated storage, the image is read from that file.
 * Otherwise the image points at the network address while a background thread downloads the file
 * and stores it, going through cacheAnImage, then wc_OpenReadCompleted, then SaveImage. All of
 * these steps use the same "cache/" plus GetFileHash path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Media.Imaging;

namespace TeldeLor.Classes.ImageCaching
{
    public class CachingImage
    {
        /// <summary>
        /// Keyed by the URI itself. If a stored file exists but cannot be opened, the image falls
        /// back to the network address or the placeholder, the same way as a cache miss.
        /// </summary>
        public static BitmapImage CachedImageURI(string URI)
        {
            string FileName = "cache/" + GetFileHash(URI);

            if (ImageFileExists(FileName))
            {
                var BitArt = new BitmapImage();
                Stream File = StreamFileFromIsoStore(FileName);
                if (File != null)
                {
                    BitArt.SetSource(File);
                }
                else
                {
                    if (PortCount(URI) < 4)
                    {
                        BitArt.UriSource = new Uri(URI, UriKind.Absolute);
                    }
                    else
                    {
                        BitArt.UriSource = new Uri("/Images/PlaceHolders/Music.png", UriKind.Relative);
                    }
                   
                    
                }
                try
                {
                    File.Close();
                }
                catch { }
                return BitArt;
            }
            else
            {
                //Cache the image and return the URI
                KeyValuePair<string, string> FileInfo = new KeyValuePair<string, string>(URI, FileName);
                // This call returns at once without waiting for the download, so the image it
                // returns always uses the network or placeholder source. Only later lookups read
                // the stored file.
                Thread backgroundThread = new Thread(new ParameterizedThreadStart(cacheAnImage));
                backgroundThread.Start(FileInfo);

                BitmapImage BitArt = new BitmapImage();
                if (PortCount(URI) < 4)
                {
                    BitArt.UriSource = new Uri(URI, UriKind.Absolute);
                }
                else
                {
                    BitArt.UriSource = new Uri("/Images/PlaceHolders/Music.png", UriKind.Relative);
                }
                return BitArt;
            }
        }

        /// <summary>
        /// Caches under a hash of ArtistName rather than the address, so different URIs given with
        /// one name share a file. The download still comes from Uri, and no PortCount check is made
        /// here.
        /// </summary>
        public static BitmapImage CachedImageURIWithName(string ArtistName, string Uri)
        {
            string FileName = "cache/" + GetFileHash(ArtistName);

            if (ImageFileExists(FileName))
            {
                var BitArt = new BitmapImage();
                Stream File = StreamFileFromIsoStore(FileName);
                if (File != null)
                {
                    BitArt.SetSource(File);
                }
                else
                {
                    BitArt.UriSource = new System.Uri(Uri, UriKind.Absolute);
                }
                try
                {
                    File.Close();
                }
                catch
                {
                }
             
                return BitArt;
            }
            KeyValuePair<string, string> FileInfo = new KeyValuePair<string, string>(Uri, FileName);
            Thread backgroundThread = new Thread(new ParameterizedThreadStart(cacheAnImage));
            backgroundThread.Start(FileInfo);

            return new BitmapImage { UriSource = new System.Uri(Uri, UriKind.Absolute) };
        }

        /// <summary>
        /// Returns the number of pieces after splitting on ':', which is one more than the colon
        /// count, not a parsed port. A string with no colon gives 1.
        /// </summary>
        public static int PortCount(string URI)
        {
           string[] items = URI.Split(':');
           return items.Length;
        }

        /// <summary>
        /// Runs on the thread started by the lookup methods. The argument pairs the download URL
        /// (Key) with the target storage path (Value), and that path reaches the completion handler
        /// as the request's user state.
        /// </summary>
        static void cacheAnImage(object FileInfo)
        {
            var fileDetails = (KeyValuePair<string, string>) FileInfo;
            string URLPath = fileDetails.Key;
            string File = fileDetails.Value;
            AutoResetEvent syncEvent = new AutoResetEvent(false);

            KeyValuePair<string, AutoResetEvent> Data = new KeyValuePair<string, AutoResetEvent>(File, syncEvent);
            var wc = new WebClient();
            wc.OpenReadCompleted += wc_OpenReadCompleted;
            wc.OpenReadAsync(new Uri(URLPath), Data);
        }

        /// <summary>
        /// When the download fails nothing is written, so the next lookup finds no file and starts
        /// a fresh download.
        /// </summary>
        static void wc_OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                var Data = (KeyValuePair<string,AutoResetEvent>) e.UserState;
                SaveImage(e.Result, Data.Key);
            }
        }

        public static void SaveImage(Stream str, string filename)
        {
            IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication();
            if (!isoFile.DirectoryExists("cache"))
            {
                isoFile.CreateDirectory("cache");
            }
            // The stream length is only a size hint; ReadFully grows or shrinks to the real byte
            // count. A response stream that cannot seek has no length, and 0 lets ReadFully choose.
            byte[] Buffer = ReadFully(str, str.CanSeek ? (int)str.Length : 0);
            str.Close();
            // CreateFile replaces any existing file of that name. Any exception while writing is
            // swallowed, and the caller is not told.
            try
            {
                using (var writer = new BinaryWriter(isoFile.CreateFile(filename)))
                {
                    writer.Write(Buffer);
                    writer.Close();
                }
            }
            catch
            {
            }
            isoFile.Dispose();
        }

        public static bool ImageFileExists(string FileName)
        {
            string path = string.Empty;
            // Any name containing "cache" anywhere is taken as a ready-made storage path. Every
            // other name is hashed first, so a raw URI or artist name can also be passed.
            if (FileName.Contains("cache"))
            {
                path = FileName;
            }
            else 
            {
                path = "cache/" + GetFileHash(FileName);
            }


            using (IsolatedStorageFile isoFile = IsolatedStorageFile.GetUserStoreForApplication())
            {
                if (isoFile.FileExists(path))
                {
                    return true;
                }
                return false;
            }

            
        }

        public static string GetFileHash(string URI)
        {
            // Keys that differ only in these stripped characters map to the same file. SHA-256 of
            // the UTF-16 bytes gives 32 bytes, whose Base64 form is 44 characters. The second
            // replace drops any '/' that Base64 produced.
            URI = Regex.Replace(URI, @"[?:\/*""<>|]", "");
            SHA256Managed sha256 = new SHA256Managed();
            Byte[] keyBytes = Encoding.Unicode.GetBytes(URI);
            Byte[] hash = sha256.ComputeHash(keyBytes);
            var base64EncodedData = Convert.ToBase64String(hash);
            return Regex.Replace(base64EncodedData, @"[?:\/*""<>|]", "");
        }

        /// <summary>
        /// Example: with length 0 and a 40000-byte stream, the buffer starts at 32768. When it is
        /// full, one extra byte is read and the buffer doubles to 65536, with that byte at index
        /// 32768. Reading then continues, and the result is trimmed to 40000 bytes.
        /// </summary>
        public static byte[] ReadFully(Stream stream, int initialLength)
        {
            // If we've been passed an unhelpful initial length, just
            // use 32K.
            if (initialLength < 1)
            {
                initialLength = 32768;
            }

            byte[] buffer = new byte[initialLength];
            int read = 0;

            int chunk;
            while ((chunk = stream.Read(buffer, read, buffer.Length - read)) > 0)
            {
                read += chunk;

                // If we've reached the end of our buffer, check to see if there's
                // any more information
                if (read == buffer.Length)
                {
                    // Reading one extra byte tells a stream that exactly fills the buffer apart
                    // from one with more data. For example, a stream of exactly 32768 bytes
                    // returns the full buffer without any doubling.
                    int nextByte = stream.ReadByte();

                    // End of stream? If so, we're done
                    if (nextByte == -1)
                    {
                        return buffer;
                    }

                    // Nope. Resize the buffer, put in the byte we've just
                    // read, and continue
                    byte[] newBuffer = new byte[buffer.Length * 2];
                    Array.Copy(buffer, newBuffer, buffer.Length);
                    newBuffer[read] = (byte)nextByte;
                    buffer = newBuffer;
                    read++;
                }
            }
            // Buffer is now too big. Shrink it.
            byte[] ret = new byte[read];
            Array.Copy(buffer, ret, read);
            return ret;
        }

        /// <summary>
        /// Returns an open stream that the caller must close, or null when the file is missing or
        /// cannot be opened for any reason.
        /// </summary>
        public static Stream StreamFileFromIsoStore(string filename)
        {
            try
            {
                var isf = IsolatedStorageFile.GetUserStoreForApplication();
                using (isf)
                {
                    var file = isf.OpenFile(filename, FileMode.Open);
                    isf.Dispose();
                    return file;
                }
            }
            catch
            {
                return null;
            }

        }
    }
}
