// Stands in for the user's home media server (DIDL-Lite browse and search, media files) and for the
// artist-backdrop web service and the web host of the what's-new video (any other path: a file under the
// web folder), both reached through http_proxy. A minimal HTTP/1.1 server on 127.0.0.1.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Web;
using System.Xml.Linq;

namespace StandIn
{
    public sealed class MediaServer : IDisposable
    {
        private const string Xml = "text/xml; charset=utf-8";
        private readonly Library m_Library;
        private readonly int m_Port;
        private readonly string m_Login;
        private readonly string m_Backdrops;
        private readonly string m_Web;
        private TcpListener m_Listener;

        private sealed record Reply(int Status, string Type, byte[] Body, string File = null, string Headers = "");

        public MediaServer(string root, int port = 0, string user = null, string password = null, string backdrops = null, string web = null)
        {
            m_Library = new Library(root);
            m_Port = port;
            m_Login = user == null ? null : user + ":" + password;
            m_Backdrops = backdrops == null ? null : Path.GetFullPath(backdrops).TrimEnd('/');
            m_Web = web == null ? null : Path.GetFullPath(web).TrimEnd('/');
        }

        // path and query of every request, as sent
        public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

        public int Port { get; private set; }

        public int Start()
        {
            m_Listener = new TcpListener(IPAddress.Loopback, m_Port);
            m_Listener.Start();
            Port = ((IPEndPoint)m_Listener.LocalEndpoint).Port;
            _ = AcceptLoop(m_Listener);
            return Port;
        }

        public void Dispose()
        {
            m_Listener?.Stop();
        }

        private async Task AcceptLoop(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    // not on the starting thread's context: a test's context must not see the server's work
                    var client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    _ = Task.Run(() => Serve(client));
                }
            }
            catch (Exception)
            {
                // stopped
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    stream.ReadTimeout = 30000;
                    // request line and headers; no body is read (GET and HEAD only)
                    var reader = new StreamReader(stream, Encoding.Latin1);
                    var lines = new List<string>();
                    for (string line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                    {
                        lines.Add(line);
                    }
                    string[] first = lines.Count > 0 ? lines[0].Split(' ') : new string[0];
                    if (first.Length < 3)
                    {
                        return;
                    }
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (string h in lines.Skip(1).Where(h => h.IndexOf(':') > 0))
                    {
                        headers[h.Substring(0, h.IndexOf(':')).Trim()] = h.Substring(h.IndexOf(':') + 1).Trim();
                    }
                    // a proxied request names an absolute URI: only its path counts
                    string target = first[1].StartsWith("http", StringComparison.OrdinalIgnoreCase) ? new Uri(first[1]).PathAndQuery : first[1];
                    Requests.Enqueue(target);
                    Reply reply;
                    try
                    {
                        reply = Handle(target, headers);
                    }
                    catch (Exception ex)
                    {
                        reply = Text(500, ex.Message);
                    }
                    Send(stream, first[0] == "HEAD", reply, headers);
                }
            }
            catch (Exception)
            {
                // the client went away or sent no HTTP
            }
        }

        private Reply Handle(string target, Dictionary<string, string> headers)
        {
            int mark = target.IndexOf('?');
            string path = Uri.UnescapeDataString(mark < 0 ? target : target.Substring(0, mark)).TrimEnd('/');
            var query = HttpUtility.ParseQueryString(mark < 0 ? "" : target.Substring(mark + 1));
            int count = int.TryParse(query["count"], out int n) && n >= 0 ? n : int.MaxValue;
            string[] seg = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (path == "" || path == "/medialib/browse" || path == "/medialib/search")
            {
                if (m_Login != null && !(headers.GetValueOrDefault("Authorization") ?? "").Equals("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(m_Login))))
                {
                    return Text(401, "Unauthorized") with { Headers = "WWW-Authenticate: Basic realm=\"MediaServer\"\r\n" };
                }
                if (path == "")
                {
                    return Text(200, "<html><body>Media server</body></html>");
                }
                string id = query["id"];
                return Text(200, path.EndsWith("search") ? m_Library.Search(query["q"], count)
                    : string.IsNullOrEmpty(id) || id == "0" ? m_Library.TopLevel(count) : m_Library.Browse(id, count), Xml);
            }
            if (seg.Length == 2 && seg[0] == "media")
            {
                return FileReply(m_Library.MediaFile(seg[1]));
            }
            if (m_Backdrops != null && seg.Length == 3 && seg[0] == "api" && seg[2] == "searchXML")
            {
                return Text(200, Backdrops(query["keywords"] ?? "", int.TryParse(query["limit"], out int l) ? l : 10), Xml);
            }
            if (m_Backdrops != null && seg.Length == 5 && seg[0] == "api" && seg[2] == "download" && seg[4] == "intermediate")
            {
                string file = Library.Resolve(m_Backdrops, seg[3]);
                return FileReply(file != null && File.Exists(file) && Library.IsImage(file) ? file : null);
            }
            if (m_Web != null && seg[0] != "medialib" && seg[0] != "media" && seg[0] != "api")
            {
                string file = Path.GetFullPath(m_Web + path);
                return FileReply(file.StartsWith(m_Web + "/") && File.Exists(file) ? file : null);
            }
            return Text(404, "Not found");
        }

        // one folder per artist, its pictures the artist's images
        private string Backdrops(string keywords, int limit)
        {
            var images = Directory.GetDirectories(m_Backdrops).OrderBy(d => d, StringComparer.Ordinal)
                .Where(d => keywords.Trim().Length > 0 && Path.GetFileName(d).Contains(keywords.Trim(), StringComparison.OrdinalIgnoreCase))
                .SelectMany(d => Directory.GetFiles(d).Where(Library.IsImage).OrderBy(f => f, StringComparer.Ordinal))
                .Take(limit).Select(f => new XElement("image", new XElement("id", Library.ToId(Path.GetRelativePath(m_Backdrops, f))),
                    new XElement("mb_name", Path.GetFileName(Path.GetDirectoryName(f))), new XElement("dimensions", Library.Resolution(f))));
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + new XElement("search", new XElement("images", images)).ToString(SaveOptions.DisableFormatting);
        }

        private static Reply Text(int status, string body, string type = "text/html; charset=utf-8")
        {
            return new Reply(status, type, Encoding.UTF8.GetBytes(body));
        }

        private static Reply FileReply(string file)
        {
            return file == null ? Text(404, "Not found") : new Reply(200, Library.ContentType(file), null, file, "Accept-Ranges: bytes\r\n");
        }

        private static void Send(Stream stream, bool head, Reply reply, Dictionary<string, string> headers)
        {
            int status = reply.Status;
            string extra = reply.Headers;
            long start = 0, length = reply.Body?.Length ?? 0;
            if (reply.File != null)
            {
                long total = new FileInfo(reply.File).Length, end = total - 1;
                length = total;
                // one range only: bytes=a-b, bytes=a- or bytes=-n; anything else is ignored
                string[] ab = (headers.GetValueOrDefault("Range") ?? "").Replace("bytes=", "").Split('-');
                bool suffix = ab.Length == 2 && ab[0] == "" && long.TryParse(ab[1], out end);
                if (suffix)
                {
                    start = Math.Max(0, total - end);
                    end = total - 1;
                }
                if ((suffix || ab.Length == 2 && long.TryParse(ab[0], out start) && (ab[1] == "" || long.TryParse(ab[1], out end))) && start <= end)
                {
                    end = Math.Min(end, total - 1);
                    status = 206;
                    length = end - start + 1;
                    extra += "Content-Range: bytes " + start + "-" + end + "/" + total + "\r\n";
                }
                else
                {
                    start = 0;
                }
            }
            string reason = status switch { 200 => "OK", 206 => "Partial Content", 401 => "Unauthorized", 404 => "Not Found", _ => "Error" };
            stream.Write(Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: " + reply.Type
                + "\r\nContent-Length: " + length + "\r\n" + extra + "Connection: close\r\n\r\n"));
            if (head)
            {
                return;
            }
            if (reply.File == null)
            {
                stream.Write(reply.Body);
                return;
            }
            using (var file = File.OpenRead(reply.File))
            {
                file.Seek(start, SeekOrigin.Begin);
                var buffer = new byte[65536];
                for (int read; length > 0 && (read = file.Read(buffer, 0, (int)Math.Min(buffer.Length, length))) > 0; length -= read)
                {
                    stream.Write(buffer, 0, read);
                }
            }
        }
    }
}
