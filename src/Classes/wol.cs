using System;
using System.Net.Sockets;
using System.Net;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace TeldeLor.Classes
{
    public class wol
    {
        public static UdpAnySourceMulticastClient uclient;
        public static string AMacAddress;

        public static void CreateClient(string IP, int Port, string MacAddress)
        {

            AMacAddress = MacAddress;

            // The client of an earlier call is closed before it is replaced.
            if (uclient != null)
            {
                uclient.Dispose();
            }

            //Connect to multi-cast address 
            uclient = new UdpAnySourceMulticastClient(IPAddress.Broadcast, 7);

            uclient.BeginJoinGroup(new AsyncCallback(JoinGroupCallback), null);
        }

        private static void JoinGroupCallback(IAsyncResult asynchronousResult)
        {

            //Join the multi-cast group; a failed join sends nothing.
            try
            {
                uclient.EndJoinGroup(asynchronousResult);
            }
            catch (Exception)
            {
                return;
            }
            // Only sends once the join has completed.
            if (asynchronousResult.IsCompleted)
            {

                //take the mac-adress, take out the dash's, and conver too a byte array
                string mac = AMacAddress.Replace("-", "");
                // Twelve hex digits fit in the low 48 bits of a long; a colon-separated or
                // malformed address is not sent.
                long longmac;
                if (!long.TryParse(mac, NumberStyles.HexNumber, CultureInfo.CurrentCulture.NumberFormat, out longmac))
                {
                    return;
                }
                Byte[] macbytes = System.BitConverter.GetBytes(longmac);

                //reverse the array
                Array.Reverse(macbytes);

                //i only need the last 6 bytes
                Byte[] macAddressBytes = new Byte[6];

                for (int i = 0; i <= 5; i++)
                {
                    // Skips those two zero bytes, e.g. 00-11-22-33-44-55 gives 00 11 22 33 44 55.
                    macAddressBytes[i] = macbytes[i + 2];
                }

                // Create and broadcast a Wake-On-Lan magic packet.
                List<Byte> magicPack = new List<Byte>();

                // Add preamble.
                for (int i = 0; i < 6; i++)
                {
                    magicPack.Add(0xFF);
                }

                // Places the Mac 16x in bytes
                for (int i = 0; i < 16; i++)
                {
                    magicPack.AddRange(macAddressBytes);
                }

                // Microsoft broadcast address
                IPEndPoint ep = new IPEndPoint(IPAddress.Broadcast, 7);

                uclient.BeginSendTo(magicPack.ToArray(), 0, magicPack.ToArray().Length, ep, result => SendCallback(result), null);



            }



        }

        private static void SendCallback(IAsyncResult asynchronousResult)
        {
        }

    }
}
