/*
 * Downloads URLs in the background and hands the bytes, chunk by chunk, to a processor callback.
 * QueueRequest wraps the URL, size and processor in a PendingRequest and adds it to a shared
 * BlockingCollection. Two worker threads take requests and run the private Download. When the size
 * is unknown, Download first asks for it with a HEAD request through GetFileInfo. It then issues
 * ranged GETs that resume from the bytes already delivered, until the file is complete, cancelled
 * or failed. The public Download overload uses the same queue, gathers the chunks into one array
 * and blocks until the closing call arrives.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading;
using Melnoro.Core;

namespace Melnoro.Net
{
    public static class WebDownloader
    {
        /// <summary>
        /// Raised on the download thread for every WebException that a download attempt throws. In
        /// GetFileInfo it is raised only for exceptions that carry no HTTP response. Handlers run
        /// before the one-second retry delay.
        /// </summary>
        public static event Action<WebException> OnWebException;

        /// <summary>
        /// Only the threads started in the static constructor call Download, so at most this many
        /// downloads run at once.
        /// </summary>
        private const int DownloadThreadCount = 2;

        /// <summary>
        /// Shared between QueueRequest, which may add from any thread, and the workers, which block
        /// on Take. Its default backing queue hands requests out in the order they were added.
        /// </summary>
        private static BlockingCollection<PendingRequest> mPendingRequests;

        static WebDownloader()
        {
            mPendingRequests = new BlockingCollection<PendingRequest>();

            // Background threads don't keep the process alive, so any download still queued or
            // running is abandoned when the process exits.
            for (var x = 0; x < DownloadThreadCount; x++)
            {
                var thread = new Thread(DownloadThread);
                thread.IsBackground = true;
                thread.Name = "Download Thread #" + x;
                thread.Start();
            }
        }

        /// <summary>
        /// Returns at once. The processor is later called on a worker thread, never on the caller's
        /// thread.
        /// </summary>
        public static void QueueRequest(string url, long expectedSize, WebDownloadProcessor processor)
        {
            mPendingRequests.Add(new PendingRequest(url, expectedSize, processor));
        }

        private static void DownloadThread()
        {
            while (true)
            {
                // Take blocks while the queue is empty, so an idle worker waits without spinning.
                var request = mPendingRequests.Take();
                Download(request.Url, request.ExpectedSize, request.Processor);
            }
            // ReSharper disable once FunctionNeverReturns
        }

        /// <summary>
        /// Holds one queued call unchanged; the worker unpacks it into Download's arguments.
        /// </summary>
        private class PendingRequest
        {
            public readonly string Url;
            public readonly long ExpectedSize;
            public readonly WebDownloadProcessor Processor;

            public PendingRequest(string url, long expectedSize, WebDownloadProcessor processor)
            {
                Url = url;
                ExpectedSize = expectedSize;
                Processor = processor;
            }
        }

        /// <summary>
        /// Repeats HEAD requests until one gives a definite answer. On 200 OK it returns the
        /// Content-Length (which may be -1) and the response's expiry in seconds. It returns null
        /// for any other success status and for 404, 401, 403 or 410. Any other failure, such as a
        /// 500 or a timeout, is logged and retried after one second.
        /// </summary>
        public static Tuple<long, int?> GetFileInfo(string url)
        {
            // Try Forever
            while (true)
            {
                var req = WebSettings.CreateRequest(url);
                var reqhttp = req as HttpWebRequest;
                if (reqhttp != null)
                {
                    // CreateRequest turns automatic redirects off. They are turned back on here so
                    // that a HEAD to a moved file reports the size of the final target.
                    reqhttp.AllowAutoRedirect = true;
                }
                req.Method = "HEAD";
                try
                {
                    using (var rsp = (HttpWebResponse)req.GetResponse())
                    {
                        if (rsp.StatusCode != HttpStatusCode.OK)
                        {
                            Log.WriteLine(Severity.Warning, "Request for '{0}' returned status code: {1}", url, rsp.StatusCode.ToString());
                            return null;
                        }
                        return new Tuple<long, int?>(rsp.ContentLength, WebUtilities.GetResponseExpiry(rsp));
                    }
                }
                catch (WebException wex)
                {
                    var hwr = wex.Response as HttpWebResponse;
                    if (hwr != null)
                    {
                        Log.WriteLine(Severity.Debug, "Request for '{0}' returned status code: {1}", url, hwr.StatusCode.ToString());
                        // These statuses are taken to mean the file is missing or barred for good,
                        // so no retry is made. Other HTTP errors fall through to the delay and
                        // loop again.
                        if (hwr.StatusCode == HttpStatusCode.NotFound ||
                            hwr.StatusCode == HttpStatusCode.Unauthorized ||
                            hwr.StatusCode == HttpStatusCode.Forbidden ||
                            hwr.StatusCode == HttpStatusCode.Gone)
                        {
                            return null;
                        }
                    }
                    else
                    {
                        Log.WriteLine(Severity.Warning, "Failed to retrieve the content status at: '{0}'", url);
                        Log.WriteException(Severity.Warning, wex);
                        OnWebException?.Invoke(wex);
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteLine(Severity.Warning, "Failed to retrieve the content status at: '{0}'", url);
                    Log.WriteException(Severity.Warning, ex);
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Processor contract: it gets each chunk with the total length, and null data once at the
        /// end. Null data with a total of -1 and no expiry instead tells it that the file is
        /// missing or its download failed. Returning false cancels the download. A negative
        /// expectedSize means the size is unknown and is looked up with HEAD first.
        /// </summary>
        private static void Download(string url, long expectedSize, WebDownloadProcessor processor)
        {
            var totalLength = expectedSize;
            // Bytes handed to the processor so far. It is also the offset that each retry asks the
            // server to resume from.
            long written = 0;
            // Becomes false once the processor returns false. The loop then stops and the download
            // is reported as cancelled.
            var continueProcessing = true;
            // Set when the processor throws or when retrying can't help. It ends the loop, and the
            // processor then receives the failure signal.
            var failed = false;
            // A file of unknown size gets a 30-second expiry by default. A known size gets none
            // unless a response supplies one.
            DateTime? expiry = (expectedSize < 0) ? DateTime.Now.AddSeconds(30) : default(DateTime?);

            if (expectedSize < 0)
            {
                var info = GetFileInfo(url);
                // Null means a missing-file status, so the processor gets the failure signal at
                // once and no GET is sent.
                if (info == null)
                {
                    try
                    {
                        processor(null, -1, default(DateTime?));
                    }
                    catch (Exception ex)
                    {
                        Log.WriteLine(Severity.Error, "Failed to handle a non-existent file at '{0}'", url);
                        Log.WriteException(ex);
                    }
                    return;
                }
                totalLength = info.Item1;
                // Example: a response expiry of 600 seconds gives now plus ten minutes. No expiry
                // with a Content-Length of -1 gives now plus 30 seconds. No expiry with a known
                // length gives null.
                expiry = info.Item2.HasValue
                    ? DateTime.Now.AddSeconds(info.Item2.Value)
                    : ((totalLength < 0) ? DateTime.Now.AddSeconds(30) : default(DateTime?));
            }

            // An empty file gets one empty chunk before the loop. The loop body still runs once,
            // after which written < 0 is false and the completion call follows. If the processor
            // throws here, it gets no further calls.
            if (totalLength == 0)
            {
                try
                {
                    processor(new byte[0], 0, expiry);
                }
                catch (Exception ex)
                {
                    Log.WriteLine(Severity.Error, "Failed to handle a zero byte file at '{0}'", url);
                    Log.WriteException(ex);
                    return;
                }
            }

            // Each pass is one GET that starts at written. Example: the total is 1000 bytes and
            // the first response delivers 600 before the connection drops. The exception is
            // caught, the thread sleeps one second, and the next pass asks for bytes=600-. A
            // response that ends cleanly short of the total loops again without the delay.
            do
            {
                WebRequest request = null;
                try
                {
                    request = WebSettings.CreateRequest(url);
                    // On the first pass written is 0, so the whole file is requested through the
                    // same ranged path as a resume.
                    WebSettings.AddRange(request, written);

                    Log.WriteLine(Severity.Debug, "Downloading '{0}' starting from {1}", url, written);
                    using (var response = request.GetResponse())
                    {
                        var expirySeconds = WebUtilities.GetResponseExpiry(response);
                        // Recomputed from every response, because the processor lambda reads the
                        // captured variable and sees the latest attempt's value.
                        expiry = expirySeconds.HasValue
                            ? DateTime.Now.AddSeconds(expirySeconds.Value)
                            : (totalLength < 0 ? DateTime.Now.AddSeconds(30) : default(DateTime?));

                        var range = WebUtilities.GetResponseRange(response);

                        using (var stream = response.GetResponseStream())
                        {
                            // A server that ignores the range sends the whole file again, so the
                            // bytes already written are skipped.
                            if (range == null && written > 0)
                            {
                                stream.ProcessRead(written, skipped => true);
                            }

                            stream.ProcessRead(
                                data =>
                                {
                                    bool ret;
                                    try
                                    {
                                        // totalLength is the value fixed before the loop, so the
                                        // processor sees -1 for every chunk of a file whose size
                                        // is unknown.
                                        ret = processor(data, totalLength, expiry);
                                    }
                                    catch
                                    {
                                        // A processor that throws would throw again: no retry.
                                        failed = true;
                                        throw;
                                    }

                                    // Counted after the processor has taken the chunk, even when
                                    // it returned false.
                                    written += data.Length;
                                    // A false result also ends the outer do/while through
                                    // continueProcessing, not just this read.
                                    continueProcessing = ret;
                                    return ret;
                                });
                        }

                        if (totalLength != -1 && written != totalLength)
                        {
                            // We received a partial response, we need to continue asking for more.
                            Log.WriteLine("Received a partial response and completed {0} of {1} bytes for '{2}'. Requesting more data...", written, totalLength, url);
                        }
                    }
                }
                catch (WebException wex)
                {
                    Log.WriteLine(Severity.Warning, "Failed to download '{0}' from {1}: {2}", url, written, wex.Message);
                    Log.WriteException(Severity.Warning, wex);
                    OnWebException?.Invoke(wex);
                    var rsp = wex.Response as HttpWebResponse;
                    // A 416 means the server can't satisfy the requested range. The range header
                    // and the counters are logged, and the pass is retried like other errors
                    // unless the length is unknown.
                    if (rsp != null && rsp.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
                    {
                        Log.WriteLine(Severity.Warning, "Range request: '{0}', written={1}, expectedSize={2}, totalLength={3}", request.Headers[HttpRequestHeader.Range], written.ToString("N0"), expectedSize.ToString("N0"), totalLength.ToString("N0"));
                    }
                    // A file of unknown length can't be resumed, and the statuses GetFileInfo
                    // takes for a missing file won't change on a retry.
                    failed |= totalLength == -1 || (rsp != null && (rsp.StatusCode == HttpStatusCode.NotFound ||
                                                                    rsp.StatusCode == HttpStatusCode.Unauthorized ||
                                                                    rsp.StatusCode == HttpStatusCode.Forbidden ||
                                                                    rsp.StatusCode == HttpStatusCode.Gone));
                    Thread.Sleep(1000);
                }
                catch (Exception ex)
                {
                    Log.WriteLine(Severity.Warning, "Failed to download '{0}' from {1}: {2}", url, written, ex.Message);
                    Log.WriteException(Severity.Warning, ex);
                    // This also catches an exception rethrown from the processor, which has
                    // already set failed. Otherwise the pass is retried only when the length is
                    // known.
                    failed |= totalLength == -1;
                    Thread.Sleep(1000);
                }
            } while (continueProcessing && !failed && totalLength != -1 && written < totalLength);

            // The processor gets at most one closing call. On cancellation it is not called again.
            // On failure it gets null with -1 and no expiry. On success it gets null with the
            // total and the latest expiry. An unknown-length success also sends -1, but always
            // with an expiry, which tells it apart from a failure. An exception from this call is
            // logged and swallowed.
            try
            {
                if (!continueProcessing)
                {
                    // Processor cancelled!
                    Log.WriteLine(Severity.Warning, "Downloading of '{0}' for {1} bytes cancelled!", url, totalLength);
                }
                else if (failed)
                {
                    Log.WriteLine(Severity.Error, "Failed to download '{0}' after {1} bytes!", url, written);
                    processor(null, -1, default(DateTime?));
                }
                else if (totalLength != -1 && written != totalLength)
                {
                    Log.WriteLine(Severity.Error, "Downloaded {0} of {1} bytes for '{2}' (this really shouldn't be reachable)!", written, totalLength, url);
                }
                else
                {
                    Log.WriteLine(Severity.Debug, "Downloading of '{0}' for {1} bytes complete!", url, written);
                    processor(null, totalLength, expiry);
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine(Severity.Error, "Failed to report file completion of '{0}': {1}", url, ex.Message);
                Log.WriteException(ex);
            }
        }

        /// <summary>
        /// A blocking wrapper: it queues the request, waits until the closing null call sets the
        /// event, then returns the gathered bytes. The buffer is chosen on the first callback: an
        /// array of totalLength bytes when the size is known, otherwise a growing MemoryStream. A
        /// missing or failed file arrives as one null call with -1, so it takes the stream path and
        /// yields an empty array.
        /// </summary>
        public static byte[] Download(string url, long expectedSize)
        {
            byte[] result = null;
            System.IO.MemoryStream stream = null;

            long written = 0;

            using (var waitEvent = new ManualResetEvent(false))
            {
                QueueRequest(url, expectedSize, (data, totalLength, expiry) =>
                {
                    if (result == null && stream == null)
                    {
                        if (totalLength < 0)
                        {
                            stream = new System.IO.MemoryStream();
                        }
                        else
                        {
                            result = new byte[totalLength];
                        }
                    }
                    if (data == null)
                    {
                        waitEvent.Set();
                    }
                    else if (result != null)
                    {
                        // Chunks for one request arrive in order on a single worker thread, so
                        // written is always the next free offset in result.
                        Array.Copy(data, 0, result, written, data.Length);
                        written += data.Length;
                    }
                    else
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    // Always returns true, so this wrapper never cancels a download.
                    return true;
                });

                waitEvent.WaitOne();
            }

            if (result != null)
            {
                return result;
            }

            // GetBuffer returns the whole internal buffer, which is usually longer than the data,
            // so only the first Position bytes are copied.
            var output = new byte[stream.Position];
            Array.Copy(stream.GetBuffer(), output, stream.Position);
            return output;
        }
    }
}
