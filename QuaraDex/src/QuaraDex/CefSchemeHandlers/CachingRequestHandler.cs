/*
 * Puts a process-wide cache, keyed by URL, in front of a function that maps a URL to response
 * data. A request first lets the base class parse any Range header. A cached entry is answered at
 * once. Otherwise the function runs on the thread pool, its result is stored, and the response is
 * set before CefSharp is told to continue. If the function throws, the request is cancelled.
 */
namespace QuaraDex.CefSchemeHandlers
{
    using Melnoro.Core;
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;

    internal class RequestResponseData
    {
        public Byte[] Data { get; set; }
        public String MimeType { get; set; }
        /// <summary>
        /// Derived from Data, so it throws if Data was never set.
        /// </summary>
        public Int64 Length { get { return Data.Length; } }
    }

    internal class CachingRequestHandler : CefCommonSchemeHandler
    {
        private readonly Func<String, RequestResponseData> mInternalHandler;
        /// <summary>
        /// This cache is shared by every handler instance and compares URLs case-insensitively.
        /// Entries stay until ClearCache, and null results are stored too, so a URL whose handler
        /// returned null keeps getting the 404 until the cache is cleared.
        /// </summary>
        private static readonly Dictionary<String, RequestResponseData> mCache = new Dictionary<String, RequestResponseData>(StringComparer.InvariantCultureIgnoreCase);
        private RequestResponseData mData;

        public static void ClearCache()
        {
            lock (mCache)
            {
                mCache.Clear();
            }
        }

        public CachingRequestHandler(Func<String, RequestResponseData> handler)
        {
            mInternalHandler = handler;
        }

        public override Boolean ProcessRequestAsync(CefSharp.IRequest request, CefSharp.ICallback callback)
        {
            if (!base.ProcessRequestAsync(request, callback))
            {
                // A false from the base, such as for a non-byte Range unit, is passed straight
                // back without looking up or producing data.
                return false;
            }

            Boolean dataIsCached;
            lock (mCache)
            {
                dataIsCached = mCache.TryGetValue(request.Url, out mData);
            }

            if (dataIsCached)
            {
                base.SetResponse(request.Url, mData);
                callback.Continue();
                return true;
            }

            // The URL is copied into a local before the task starts, so the task works on that
            // copy rather than reading request.Url.
            var url = request.Url;
            // Don't let dropped tasks block things up.
            var task = Task.Run(() =>
            {
                mData = mInternalHandler(url);

                lock (mCache)
                {
                    mCache[url] = mData;
                }

                base.SetResponse(url, mData);
                callback.Continue();
            });
            // A handler that throws, on a file that can't be read say, cancels the request
            // instead of leaving it waiting.
            task.ContinueWith(failed =>
            {
                Log.WriteException(failed.Exception);
                callback.Cancel();
            }, TaskContinuationOptions.OnlyOnFaulted);

            // True tells CefSharp the request is being handled; the outcome arrives later through
            // callback.Continue or callback.Cancel.
            return true;
        }
    }
}
