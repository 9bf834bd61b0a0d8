/*
 * Serves a request for a tracked artifact file. The URL is decoded and looked up, and the whole
 * file is read into memory, with a MIME type taken from its relative path. An unknown file yields
 * null.
 */
namespace QuaraDex.CefSchemeHandlers
{
    using Melnoro.Core;
    using System;
    using System.Web;

    internal static class ArtifactSchemeHandler
    {
        public static RequestResponseData ProcessRequestAsync(String url)
        {
            var af = ArtifactTracker.GetArtifactFile(HttpUtility.UrlDecode(url));
            if (af == null)
            {
                // Fail the request
                return null;
            }

            RequestResponseData rrd = new RequestResponseData();
            rrd.Data = af.OpenRead(null).ReadAllBytes();
            rrd.MimeType = MimeTypes.GetMimeType(af.RelativePath);

            return rrd;
        }
    }
}
