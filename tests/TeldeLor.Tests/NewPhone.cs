using System;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using StandIn;
using TeldeLor.Classes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeldeLor.Tests
{
    /// <summary>
    /// Each test starts as a new phone: an empty isolated store under a temporary XDG_DATA_HOME,
    /// the stand-in's state cleared and the app's static fields back at their defaults. Media is
    /// a fresh folder the test fills and serves with the stand-in media server.
    /// </summary>
    public abstract class NewPhone : IDisposable
    {
        protected readonly string Media = Directory.CreateTempSubdirectory("teldelor-media-").FullName;
        protected MediaServer Server;

        [ModuleInitializer]
        internal static void UseTemporaryStore()
        {
            string home = Path.Combine(Path.GetTempPath(), "teldelor-tests-" + Environment.ProcessId);
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
            // web requests off this machine go to ProxyPort on 127.0.0.1 (.NET reads these once)
            var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            free.Start();
            ProxyPort = ((System.Net.IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Environment.SetEnvironmentVariable("http_proxy", "http://127.0.0.1:" + ProxyPort);
            Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1,localhost");
        }

        /// <summary>The port the web service stand-ins (the artist backdrops) listen on.</summary>
        protected static int ProxyPort { get; private set; }

        protected NewPhone()
        {
            Phone.Reset();
            IsolatedStorageFile.GetUserStoreForApplication().Remove();
            ForgetApp();
        }

        /// <summary>Sets the app's static fields back to their defaults, as a new process has them.</summary>
        protected static void ForgetApp()
        {
            foreach (Type type in typeof(App).Assembly.GetTypes())
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsLiteral && !field.IsInitOnly && !type.ContainsGenericParameters)
                    {
                        field.SetValue(null, field.FieldType.IsValueType ? Activator.CreateInstance(field.FieldType) : null);
                    }
                }
            }
        }

        public virtual void Dispose()
        {
            Phone.Close();
            Server?.Dispose();
            Directory.Delete(Media, true);
        }

        /// <summary>Writes a file under the media folder (bytes of its own name when none are given).</summary>
        protected string MediaFile(string path, byte[] bytes = null)
        {
            string full = Path.Combine(Media, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllBytes(full, bytes ?? System.Text.Encoding.UTF8.GetBytes(path));
            return full;
        }

        // an MP4 holding only its header, that lasts the given seconds
        protected static byte[] Mp4(int seconds)
        {
            static byte[] BE(int v) => BitConverter.GetBytes(System.Net.IPAddress.HostToNetworkOrder(v));
            static byte[] Box(string type, params byte[][] parts) => BE(parts.Sum(p => p.Length) + 8).Concat(System.Text.Encoding.ASCII.GetBytes(type)).Concat(parts.SelectMany(p => p)).ToArray();
            byte[] mvhd = Box("mvhd", new byte[12], BE(1000), BE(seconds * 1000), BE(0x10000), new byte[] { 1, 0 }, new byte[70], BE(2));
            return Box("ftyp", System.Text.Encoding.ASCII.GetBytes("isom"), BE(0x200), System.Text.Encoding.ASCII.GetBytes("isommp41")).Concat(Box("moov", mvhd)).ToArray();
        }

        /// <summary>Serves the media folder and stores it as the phone's selected server, as the settings pages would.</summary>
        protected void StoreServer(string user = null, string password = null)
        {
            Server = new MediaServer(Media, 0, user, password);
            Server.Start();
            DataStore.ConnectionDetails = new ObservableCollection<Servers>
            {
                new Servers { Name = "Home", URI = "http://127.0.0.1", PORT = Server.Port, LOGINNAME = user ?? "", PASSWORD = password ?? "", SELECTED = true, ID = Guid.NewGuid() }
            };
            RecentItemActions.SaveServers();
            DataStore.ConnectionDetails = null;
        }

        /// <summary>Starts the app, as from Start, and lets it settle.</summary>
        protected static void Launch()
        {
            Phone.Launch(typeof(App).Assembly);
        }

        /// <summary>The paths and queries the media server was asked for.</summary>
        protected string[] Asked(string path) => Server.Requests.Where(r => r.StartsWith(path, StringComparison.Ordinal)).ToArray();

        protected static bool StoreHas(string path)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                return store.FileExists(path);
            }
        }

        /// <summary>Answers the next request on the port (a free one for 0) with the body, and returns the port.</summary>
        protected static int AnswerOnce(int port, string body)
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, port);
            listener.Start();
            new System.Threading.Thread(() =>
            {
                using (var client = listener.AcceptTcpClient())
                {
                    listener.Stop();
                    client.GetStream().Read(new byte[8192]);
                    client.GetStream().Write(System.Text.Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nConnection: close\r\nContent-Length: " + System.Text.Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body));
                }
            }) { IsBackground = true }.Start();
            return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        }

        protected static string StoreText(string path)
        {
            using (IsolatedStorageFile store = IsolatedStorageFile.GetUserStoreForApplication())
            using (StreamReader reader = new StreamReader(store.OpenFile(path, FileMode.Open)))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
