// Stand-in for the phone's System.Net additions: HttpUtility and UdpAnySourceMulticastClient (absent from .NET 10).
using System;
using System.Threading.Tasks;

namespace System.Net
{
    public static class HttpUtility
    {
        public static string UrlEncode(string url)
        {
            return WebUtility.UrlEncode(url);
        }

        public static string UrlDecode(string url)
        {
            return WebUtility.UrlDecode(url);
        }
    }
}

namespace System.Net.Sockets
{
    // Sends with a real UdpClient, but always to 127.0.0.1 (this machine is the phone's LAN),
    // to the port in PHONE_LAN_PORT, else the port asked.
    public class UdpAnySourceMulticastClient : IDisposable
    {
        private UdpClient m_Client;

        // The group and local port do not matter here: nothing is received.
        public UdpAnySourceMulticastClient(IPAddress groupAddress, int localPort)
        {
        }

        public IAsyncResult BeginJoinGroup(AsyncCallback callback, object state)
        {
            return Run(() =>
            {
                if (m_Client == null)
                {
                    m_Client = new UdpClient(AddressFamily.InterNetwork);
                }
            }, callback, state);
        }

        public void EndJoinGroup(IAsyncResult result)
        {
            ((Task)result).GetAwaiter().GetResult();
        }

        public IAsyncResult BeginSendTo(byte[] buffer, int offset, int count, IPEndPoint remoteEndPoint, AsyncCallback callback, object state)
        {
            if (m_Client == null)
            {
                throw new InvalidOperationException("The multicast group has not been joined.");
            }
            byte[] data = new byte[count];
            Array.Copy(buffer, offset, data, 0, count);
            int port;
            if (!int.TryParse(Environment.GetEnvironmentVariable("PHONE_LAN_PORT"), out port))
            {
                port = remoteEndPoint.Port;
            }
            IPEndPoint target = new IPEndPoint(IPAddress.Loopback, port);
            return Run(() => m_Client.Send(data, data.Length, target), callback, state);
        }

        public void EndSendTo(IAsyncResult result)
        {
            ((Task)result).GetAwaiter().GetResult();
        }

        public void Dispose()
        {
            if (m_Client != null)
            {
                m_Client.Dispose();
                m_Client = null;
            }
        }

        // A Task is the IAsyncResult: AsyncState is the caller's state, IsCompleted is true in the callback.
        private static IAsyncResult Run(Action work, AsyncCallback callback, object state)
        {
            Task task = Task.Factory.StartNew(s => work(), state);
            if (callback != null)
            {
                task.ContinueWith(t => callback(t));
            }
            return task;
        }
    }
}
