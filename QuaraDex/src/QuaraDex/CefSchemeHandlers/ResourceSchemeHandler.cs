/*
 * Serves a request from a resource embedded in this assembly. The URL path is mapped to a manifest
 * resource name and read fully into memory, with the MIME type taken from the path. A missing
 * resource is logged and yields null.
 */
namespace QuaraDex.CefSchemeHandlers
{
    using Melnoro.Core;
    using Melnoro.EmbeddedAssemblies;
    using System;
    using System.Reflection;
    using System.Web;

    internal static class ResourceSchemeHandler
    {
        public static RequestResponseData ProcessRequestAsync(String url)
        {
            Uri uri = new Uri(url);

            Assembly executingAssembly = Assembly.GetExecutingAssembly();
            // Path separators become dots after the assembly name, so for an assembly named A, the
            // path "/ui/app.js" gives the resource name "A.ui.app.js".
            String resourceName = (executingAssembly.GetName().Name + uri.AbsolutePath).Replace('/', '.').Replace('\\', '.');
            ResourceInfo ri = Resources.GetManifestResourceInfo(resourceName);
            if (ri == null)
            {
                Log.WriteLine(Severity.Warn, @"Could not load the data for '{0}' in resources as '{1}'.", url, resourceName);
                return null;
            }

            RequestResponseData rrd = new RequestResponseData();
            rrd.MimeType = MimeTypes.GetMimeType(uri.AbsolutePath);
            using (var stream = ri.GetStream())
            {
                rrd.Data = stream.ReadAllBytes();
            }

            return rrd;
        }
    }
}
