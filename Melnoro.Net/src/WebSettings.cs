/*
 * Builds web requests with shared client settings and adds open-ended or bounded byte-range
 * headers to them.
 */
using System.Net;

namespace Melnoro.Net
{
    public static class WebSettings
    {
        public static int? ConnectionLimit { get; set; }
        public static bool EnableKeepAlive { get; set; } = true;

        public static WebRequest CreateRequest(string url)
        {
            // For now just create the damn thing
            var req = System.Net.WebRequest.Create(url);

            var httpreq = req as HttpWebRequest;
            if (httpreq != null)
            {
                // Set our user agent
                httpreq.UserAgent = "Example Client; .NET";
                httpreq.KeepAlive = EnableKeepAlive;
                // Redirects are off by default; GetFileInfo turns them back on for its HEAD
                // requests.
                httpreq.AllowAutoRedirect = false;

                // A null or non-positive limit leaves the ServicePoint's own limit unchanged. The
                // ServicePoint is shared per host, so a set limit affects every request to that
                // host.
                if (ConnectionLimit != null && ConnectionLimit > 0)
                {
                    httpreq.ServicePoint.ConnectionLimit = ConnectionLimit.Value;
                }
            }
            return req;
        }

        /// <summary>
        /// Returns the header text it set. For example, from = 600 gives "bytes=600-". Non-HTTP
        /// requests get the raw header because HttpWebRequest rejects Range through Headers.
        /// </summary>
        public static string AddRange(this WebRequest request, long from)
        {
            var range = "bytes=" + from + "-";
            var http = request as HttpWebRequest;
            if (http != null)
            {
                http.AddRange(from);
            }
            else
            {
                request.Headers.Add("Range", range);
            }
            return range;
        }

        public static string AddRange(this WebRequest request, long from, long to)
        {
            var range = "bytes=" + from + "-" + to;
            var http = request as HttpWebRequest;
            if (http != null)
            {
                http.AddRange(from, to);
            }
            else
            {
                request.Headers.Add("Range", range);
            }
            return range;
        }
    }
}
