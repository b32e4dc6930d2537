// Stands in for the media server's library: a folder tree read at each request and answered as DIDL-Lite.
using System.Buffers.Text;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace StandIn
{
    internal sealed class Library
    {
        private static readonly XNamespace Didl = "urn:schemas-upnp-org:metadata-1-0/DIDL-Lite/";
        private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
        private static readonly XNamespace Upnp = "urn:schemas-upnp-org:metadata-1-0/upnp/";
        private static readonly Dictionary<string, string> Types = new Dictionary<string, string>
        {
            { ".mp3", "audio/mpeg" }, { ".wma", "audio/x-ms-wma" }, { ".m4a", "audio/mp4" }, { ".wav", "audio/wav" },
            { ".mp4", "video/mp4" }, { ".wmv", "video/x-ms-wmv" }, { ".jpg", "image/jpeg" }, { ".png", "image/png" },
        };
        private readonly string m_Root;

        public Library(string root)
        {
            m_Root = Path.GetFullPath(root).TrimEnd('/');
        }

        // ids are the relative path in base64url; "0" is the top level
        public static string ToId(string rel)
        {
            return rel.Length == 0 ? "0" : Base64Url.EncodeToString(Encoding.UTF8.GetBytes(rel));
        }

        // the full path under root that an id names, or null
        public static string Resolve(string root, string id)
        {
            try
            {
                string full = Path.GetFullPath(Path.Combine(root, Encoding.UTF8.GetString(Base64Url.DecodeFromChars(id))));
                return full.StartsWith(root + "/") ? full : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static bool IsImage(string path)
        {
            return ContentType(path).StartsWith("image/");
        }

        public static string ContentType(string path)
        {
            return Types.GetValueOrDefault(Path.GetExtension(path).ToLowerInvariant()) ?? "application/octet-stream";
        }

        // "WxH" of a picture or video, else empty
        public static string Resolution(string path)
        {
            try
            {
                using (var file = TagLib.File.Create(path))
                {
                    var p = file.Properties;
                    int w = Math.Max(p.PhotoWidth, p.VideoWidth), h = Math.Max(p.PhotoHeight, p.VideoHeight);
                    return w > 0 ? w + "x" + h : "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public string MediaFile(string name)
        {
            string full = Resolve(m_Root, name.Split('.')[0]);
            return full != null && File.Exists(full) && Kind(full) != null ? full : null;
        }

        public string TopLevel(int count)
        {
            return Document(Directory.GetDirectories(m_Root).Select(Container), count, false);
        }

        public string Browse(string id, int count)
        {
            string dir = Resolve(m_Root, id);
            return Document(Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(Container).Concat(Items(Directory.GetFiles(dir))) : new XElement[0], count, true);
        }

        public string Search(string q, int count)
        {
            var all = Directory.GetDirectories(m_Root, "*", SearchOption.AllDirectories).Select(Container)
                .Concat(Items(Directory.GetFiles(m_Root, "*", SearchOption.AllDirectories)));
            return Document(all.Where(e => e.Element(Dc + "title").Value.Contains(q ?? "", StringComparison.OrdinalIgnoreCase)), count, true);
        }

        // containers first, then items, each by title; browse and search titles are URL-encoded, as the app decodes them
        private static string Document(IEnumerable<XElement> entries, int count, bool encodeTitles)
        {
            var root = new XElement(Didl + "DIDL-Lite", new XAttribute("xmlns", Didl.NamespaceName),
                new XAttribute(XNamespace.Xmlns + "dc", Dc.NamespaceName), new XAttribute(XNamespace.Xmlns + "upnp", Upnp.NamespaceName));
            foreach (var e in entries.OrderBy(e => e.Name.LocalName == "item").ThenBy(e => e.Element(Dc + "title").Value, StringComparer.OrdinalIgnoreCase).Take(count))
            {
                var title = e.Element(Dc + "title");
                title.Value = encodeTitles ? title.Value.Replace("%", "%25").Replace("+", "%2B") : title.Value;
                root.Add(e);
            }
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + root.ToString(SaveOptions.DisableFormatting);
        }

        private XElement Entry(string name, string full, string type, string icon)
        {
            string parent = Path.GetDirectoryName(full);
            return new XElement(Didl + (type.StartsWith("object.container") ? "container" : "item"), new XAttribute("id", ToId(Path.GetRelativePath(m_Root, full))),
                new XAttribute("parentID", parent == m_Root ? "0" : ToId(Path.GetRelativePath(m_Root, parent))),
                new XElement(Dc + "title", name), new XElement(Upnp + "class", type), new XElement(Upnp + "icon", icon));
        }

        private string MediaUrl(string full)
        {
            return "/media/" + ToId(Path.GetRelativePath(m_Root, full)) + Path.GetExtension(full).ToLowerInvariant();
        }

        // music, video, photo, art (folder.jpg), radio (.m3u) or null
        private static string Kind(string path)
        {
            string type = ContentType(path);
            return Path.GetFileName(path).Equals("folder.jpg", StringComparison.OrdinalIgnoreCase) ? "art" : path.EndsWith(".m3u", StringComparison.OrdinalIgnoreCase) ? "radio"
                : type.StartsWith("audio") ? "music" : type.StartsWith("video") ? "video" : type.StartsWith("image") ? "photo" : null;
        }

        private XElement Container(string dir)
        {
            string name = Path.GetFileName(dir), lower = name.ToLowerInvariant();
            // the icon says the folder's kind, which the app's menu looks for
            string icon = new[] { "music", "audio", "video", "movie", "photo", "picture", "internet", "web", "radio" }.FirstOrDefault(lower.Contains) ?? "folder";
            var container = Entry(name, dir, "object.container.storageFolder", "/icons/" + (icon == "radio" ? "internet" : icon) + ".png");
            container.Add(new XAttribute("childCount", Directory.GetDirectories(dir).Length + Directory.GetFiles(dir).Count(IsItem)));
            return container;
        }

        private static bool IsItem(string path)
        {
            return Kind(path) is not null and not "art";
        }

        private IEnumerable<XElement> Items(string[] files)
        {
            return files.Where(IsItem).Select(Item);
        }

        private XElement Item(string path)
        {
            string kind = Kind(path), name = Path.GetFileNameWithoutExtension(path), url = MediaUrl(path);
            if (kind == "radio")
            {
                var radio = Entry(name, path, "object.item.audioItem.audioBroadcast", "/icons/radio.png");
                radio.Add(Res(File.ReadLines(path).Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith("#")) ?? "", TimeSpan.Zero, "", 0));
                return radio;
            }
            TimeSpan duration = TimeSpan.Zero;
            string title = null, artist = null, album = null;
            uint track = 0;
            try
            {
                using (var file = TagLib.File.Create(path))
                {
                    title = string.IsNullOrWhiteSpace(file.Tag.Title) ? null : file.Tag.Title.Trim();
                    artist = file.Tag.FirstPerformer ?? file.Tag.FirstAlbumArtist;
                    album = string.IsNullOrWhiteSpace(file.Tag.Album) ? null : file.Tag.Album;
                    track = file.Tag.Track;
                    duration = file.Properties.Duration;
                }
            }
            catch (Exception)
            {
                // not a media file TagLib reads: the path says what it can
            }
            XElement item;
            if (kind == "music")
            {
                // Artist/Album/NN Title.ext
                var m = Regex.Match(name, @"^(\d+)[\s._-]*(.+)$");
                title ??= m.Success ? m.Groups[2].Value : name;
                track = track == 0 && m.Success ? uint.Parse(m.Groups[1].Value) : track;
                string[] parts = Path.GetRelativePath(m_Root, path).Split('/');
                string art = Directory.GetFiles(Path.GetDirectoryName(path)).FirstOrDefault(f => Kind(f) == "art");
                string artUrl = art != null ? MediaUrl(art) : "/icons/music.png";
                item = Entry(title, path, "object.item.audioItem.musicTrack", artUrl);
                item.Add(new XElement(Upnp + "albumArtURI", artUrl), new XElement(Upnp + "album", album ?? (parts.Length >= 2 ? parts[^2] : "Unknown Album")),
                    new XElement(Upnp + "artist", string.IsNullOrWhiteSpace(artist) ? (parts.Length >= 3 ? parts[^3] : "Unknown Artist") : artist),
                    new XElement(Upnp + "originalTrackNumber", track));
            }
            else
            {
                title ??= name;
                item = kind == "video" ? Entry(title, path, "object.item.videoItem", "/icons/videosmall.png") : Entry(title, path, "object.item.imageItem.photo", url);
            }
            item.Add(Res(url, duration, Resolution(path), new FileInfo(path).Length));
            return item;
        }

        private static XElement Res(string url, TimeSpan d, string resolution, long size)
        {
            string duration = string.Format("{0}:{1:00}:{2:00}.{3:000}", (int)d.TotalHours, d.Minutes, d.Seconds, d.Milliseconds);
            return new XElement(Didl + "res", new XAttribute("duration", duration), new XAttribute("resolution", resolution), new XAttribute("size", size), url);
        }
    }
}
