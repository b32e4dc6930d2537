// Stand-in for SharpGIS.GZipWebClient: a WebClient that asks for gzip and inflates the reply.
using System;
using System.Net;

namespace SharpGIS
{
    public class GZipWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            HttpWebRequest http = request as HttpWebRequest;
            if (http != null)
            {
                // Sends Accept-Encoding: gzip, deflate and inflates a compressed reply
                http.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }
            return request;
        }
    }
}
