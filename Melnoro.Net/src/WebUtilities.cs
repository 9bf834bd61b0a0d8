using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Melnoro.Core;

namespace Melnoro.Net
{
    public enum PathKind
    {
        Relative,
        Absolute,
        /// <summary>
        /// On the package's server; the only kind PackageDetails resolves.
        /// </summary>
        Remote,
    }
    
    public delegate bool ShouldCacheToMemory (string url, long expectedFileSize);
    public delegate bool WebDownloadProcessor (byte[] partialBytes, long totalLength, DateTime? expiry);

    public static class WebUtilities      
    {
        /// <summary>
        /// Only digits match, so "max-age=3600" yields 3600 and a value too large for an int fails
        /// TryParse and falls through to null.
        /// </summary>
        private static readonly Regex mMaxAgeRegex = new Regex(@"max-age\s*=\s*(?<seconds>\d+)",
                                                               RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture |
                                                               RegexOptions.Compiled | RegexOptions.CultureInvariant);

        private static readonly Regex mContentRangeRegex = new Regex(@"bytes\s+(?<start>\d+)\s*-\s*(?<end>\d+)\s*/\s*(?<totalLength>\d+)",
                                                                     RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture |
                                                                     RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // get the number of seconds late from "Cache-Control: max-age=x" (returns null if not found)
        // or returns 0. If "no-cache" or "no-store" are found (and only 0 if they are found)
        public static int? GetResponseExpiry (this WebResponse response)
        {
            string cacheControl = response.SupportsHeaders && response.Headers.Count > 0 &&
                                  response.Headers.AllKeys.Contains ("Cache-Control", StringComparer.InvariantCultureIgnoreCase)
                                      ? response.Headers ["Cache-Control"]
                                      : null;

            // An empty header is treated the same as a missing one.
            if (string.IsNullOrEmpty (cacheControl))
            {
                // we don't know when the file will expire
                return null;
            }

            // if the server has told us not to cache the file, any cached version has
            // expired - so return 0 for when it expires from our perspective.
            if (cacheControl.IndexOf ("no-cache", StringComparison.InvariantCultureIgnoreCase) >= 0 ||
                cacheControl.IndexOf ("no-store", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {
                // No-cache and no-store win over any max-age in the same header.
                return 0;
            }

            // if the server has specified a 'max age' for our cached version
            // then parse out the number of seconds (which will be added to our 'last downloaded date'
            // to get our expiry date
            int maxAge;
            Match match = mMaxAgeRegex.Match (cacheControl);
            if (match.Success && int.TryParse (match.Groups ["seconds"].Value, out maxAge))
            {
                return maxAge < 0
                           ? 0
                           : maxAge;
            }

            // never expires according to the server
            return null;
        }

        /// <summary>
        /// Returns null when the header is missing or cannot be parsed, so callers must handle a
        /// response without a range.
        /// </summary>
        public static WebResponseRange GetResponseRange (this WebResponse response)
        {
            string contentRange = response.SupportsHeaders && response.Headers.Count > 0 &&
                                  response.Headers.AllKeys.Contains ("Content-Range", StringComparer.InvariantCultureIgnoreCase)
                                      ? response.Headers ["Content-Range"]
                                      : null;

            if (string.IsNullOrEmpty (contentRange))
            {
                return null;
            }

            Match match = mContentRangeRegex.Match (contentRange);
            if (!match.Success)
            {
                Log.WriteLine (Severity.Warning, "Failed to parse 'Content-Range' response header '{0}'", contentRange);
                return null;
            }

            // Digit runs too long for a long make long.Parse throw rather than return null.
            return new WebResponseRange (long.Parse (match.Groups ["start"].Value), long.Parse (match.Groups ["end"].Value), long.Parse (match.Groups ["totalLength"].Value));
        }

        /// <summary>
        /// Blocks the calling thread until the download callback signals the end. Cancellation
        /// stops the download without throwing; a processor exception or a size mismatch throws.
        /// Returns the bytes written, with the expiry.
        /// </summary>
        public static Tuple<long, DateTime> CopyByteChunks (string url, string description, Func<byte[], bool> processor, long expectedFileSize, CancellationToken? cancellationToken)
        {
            long written = 0;
            bool mismatch = false;
            long reportedLength = -1;
            DateTime? reportedExpiry = null;
            Exception processorException = null;


            using (ManualResetEvent waitEvent = new ManualResetEvent (false))
            {
                // The callback runs once per chunk and once more with null data to mark the end.
                // Returning false stops further chunks.
                WebDownloader.QueueRequest (url,
                                            expectedFileSize,
                                            (data, totalLength, expiry) =>
                                                {
                                                    reportedExpiry = expiry;


                                                    // A negative expected size turns this check off. It
                                                    // runs on every callback, so a mismatch stops the
                                                    // download before any data is written.
                                                    if (expectedFileSize >= 0 && expectedFileSize != totalLength)
                                                    {
                                                        reportedLength = totalLength;
                                                        mismatch = true;

                                                        // tell the main thread, and then exit this thread.
                                                        waitEvent.Set();

                                                        return false;
                                                    }

                                                    bool retVal = true;

                                                    // write the data to the persistent storage
                                                    try
                                                    {
                                                        // Cancellation is polled per chunk, so a chunk
                                                        // already in progress is not interrupted.
                                                        if (cancellationToken.HasValue && cancellationToken.Value.IsCancellationRequested)
                                                        {
                                                            retVal = false;
                                                        }
                                                        else if (data != null)
                                                        {
                                                            retVal = processor (data);

                                                            written += data.Length;
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // Kept for the caller, which gets it once the
                                                        // download has stopped.
                                                        processorException = ex;
                                                        retVal = false;
                                                    }

                                                    // if we're done, or had a problem, notify our main thread that it can proceed
                                                    if (!retVal || data == null)
                                                    {
                                                        // The wait is released on success, failure or
                                                        // cancellation, so every path out of the callback
                                                        // must reach this.
                                                        waitEvent.Set();
                                                    }

                                                    return retVal;
                                                });

                // wait for the download to complete
                waitEvent.WaitOne();

                if (mismatch)
                {
                    throw new Exception (String.Format ("Length mismatch for downloading '{0}' to {1}. Expected {2}, got {3}.",
                                               url,
                                               description,
                                               expectedFileSize,
                                               reportedLength));
                }

                if (processorException != null)
                {
                    throw new Exception (String.Format ("Failed to write '{0}' to {1}.", url, description), processorException);
                }
            }

            // Without an expiry from the server, the data is given one hour, e.g. 10:00 now gives
            // 11:00.
            return new Tuple<long, DateTime> (written, reportedExpiry.HasValue ? reportedExpiry.Value : DateTime.Now.AddHours (1.0));
        }

        /// <summary>
        /// Progress receives the running total of bytes written, not the size of each chunk.
        /// </summary>
        public static Tuple<long, DateTime> CopyToStream (string url, string description, Stream target, long expectedFileSize, CancellationToken? cancellationToken, Action<long> progress)
        {
            long written = 0;
            Tuple<long, DateTime> results = CopyByteChunks (url,
                                               description,
                                               data =>
                                                   {
                                                       // write the data to the persistent storage
                                                       target.Write (data, 0, data.Length);

                                                       // update the progress write
                                                       written += data.Length;

                                                       progress?.Invoke (written);

                                                       return true;
                                                   },
                                               expectedFileSize,
                                               cancellationToken);

            // The flush runs only after CopyByteChunks has returned, so every chunk has been
            // written by then.
            target.Flush();

            return results;
        }

        public static Tuple<long, DateTime> CopyLocal (string url, string localFile, long expectedFileSize, CancellationToken? cancellationToken, Action<long> progress)
        {
            // ensure the destination folder exists
            string localFolder = Path.GetDirectoryName (localFile);
            if (!string.IsNullOrEmpty (localFolder) && !Directory.Exists (localFolder))
            {
                Directory.CreateDirectory (localFolder);
            }

            // Any earlier copy is removed first, so a failed download never leaves the old
            // contents in place.
            if (File.Exists (localFile))
            {
                Log.WriteLine (Severity.Information, "Removing local file '{0}'", localFile);
                Pathing.SafeDelete (localFile);
            }

            // Open the file
            using (FileStream fs = File.Open (localFile, FileMode.Create, FileAccess.Write))
            {
                // try to make this semi-contiguous on the disk
                fs.SetLength (Math.Max (0, expectedFileSize));

                // Disposing the stream inside the using block closes the file even when the length
                // check throws.
                return CopyToStream (url, $"local file '{localFile}'", fs, expectedFileSize, cancellationToken, progress);
            }
        }
        
        /// <summary>
        /// A null result from the head request is the only sign that the file is missing.
        /// </summary>
        public static bool Exists (string url)
        {
            // get the current head info from the server
            Tuple<long, int?> headInfo = WebDownloader.GetFileInfo (url);
            return headInfo != null;
        }
        
        public static T GetJsonData<T> (string url, string expectedContentType, bool showJsonInLog) where T : class
        {
            try
            {
                byte[] body = WebDownloader.Download (url, -1);
                
                return body.GetJsonBody<T> (url, showJsonInLog);
            }
            catch (Exception ex)
            {
                // Any failure is logged and gives null instead of an exception.
                Log.WriteLine (Severity.Warning, "Failed to retrieve the content at: '{0}'", url);
                Log.WriteException (Severity.Warning, ex);
            }

            return default (T);
        }
    }
}
