/*
 * Base CefSharp resource handler that serves whole in-memory responses or single byte ranges.
 * ProcessRequestAsync parses the request's Range header into mRanges. SetResponse, called later by
 * a derived handler with the loaded data, uses those ranges to pick a 200, 206, 404 or 416
 * response and to set the stream. It must run after ProcessRequestAsync for ranges to apply,
 * because mHasRanges stays false until a Range header has been parsed.
 */
namespace QuaraDex.CefSchemeHandlers
{
    using CefSharp;
    using Melnoro.Core;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    internal class CefCommonSchemeHandler : ResourceHandler
    {
        /// <summary>
        /// The html type and empty stream are only initial values; SetResponse or Set404 replaces
        /// both.
        /// </summary>
        public CefCommonSchemeHandler()
            : base(@"text/html", default(Stream))
        {
        }

        private Boolean mHasRanges;
        /// <summary>
        /// Each entry is an inclusive (start, end) pair. A negative start marks a suffix range, and
        /// Int64.MaxValue as the end means the range is open-ended.
        /// </summary>
        private List<KeyValuePair<Int64, Int64>> mRanges = new List<KeyValuePair<Int64, Int64>>();
        
        public override Boolean ProcessRequestAsync(IRequest request, ICallback callback)
        {
            // With no headers, or with no Range header, the request goes ahead as a plain full
            // response.
            if (!request.Headers.HasKeys())
            {
                return true;
            }

            String range = (request.Headers.Keys.Cast<String>().Contains(@"Range", StringComparer.InvariantCultureIgnoreCase)) ? request.Headers[@"Range"] : String.Empty;
            if (String.IsNullOrEmpty(range))
            {
                return true;
            }

            // The "bytes=" check is case-sensitive. Any other unit returns false, which the
            // caching subclass passes back to CefSharp.
            if (range.StartsWith(@"bytes="))
            {
                range = range.Substring(6);
            }
            else
            {
                Log.WriteLine(Severity.Error, "Unknown range specification '{0}' for '{1}', ignoring.", range, request.Url);

                return false;
            }

            var ranges = range.Split(',').Select(part => part.Trim().Split('-'));
            mHasRanges = true;
            mRanges = new List<KeyValuePair<Int64, Int64>>();
            foreach (var rangeCouple in ranges)
            {
                // A suffix range such as "-500" asks for the last 500 bytes; ComputeRange takes
                // it as a negative start.
                var lowBound = String.IsNullOrEmpty(rangeCouple[0]) ? -Int64.Parse(rangeCouple[1]) : Int64.Parse(rangeCouple[0]);
                // Examples: "0-99" gives (0, 99), "100-" gives (100, MaxValue), and "-500" gives
                // (-500, 500). A bound that is not a number makes Int64.Parse throw a
                // FormatException.
                var highBound = (rangeCouple.Length == 1 || String.IsNullOrEmpty(rangeCouple[1])) ? Int64.MaxValue : Int64.Parse(rangeCouple[1]);
                mRanges.Add(new KeyValuePair<Int64, Int64>(lowBound, highBound));
                Log.WriteLine(Severity.Diagnostic, @"Range request ({0}, {1}) of: {2}", lowBound, highBound, request.Url);
            }

            return true;
        }

        public void Set404()
        {
            this.StatusCode = 404;
            this.MimeType = "text/html";
            this.ResponseLength = SchemeHandlerFactory.Generic404Response.Length;
            this.Stream = new MemoryStream(SchemeHandlerFactory.Generic404Response);
            // The 404 body is the shared Generic404Response array; the stream only wraps it.
            this.AutoDisposeStream = true;
        }

        /// <summary>
        /// Clamps a parsed range to the data. For 1000 bytes, (-300, 300) becomes (700, 999) and
        /// (-5000, 5000) becomes (0, 999). The end of a positive range is capped, so (900,
        /// MaxValue) becomes (900, 999).
        /// </summary>
        private KeyValuePair<Int64, Int64> ComputeRange(KeyValuePair<Int64, Int64> range, Int64 totalLength)
        {
            if (range.Key < 0)
            {
                return new KeyValuePair<Int64, Int64>(Math.Max(0, totalLength + range.Key), totalLength - 1);
            }

            return new KeyValuePair<Int64, Int64>(range.Key, Math.Min(range.Value, totalLength - 1));
        }

        /// <summary>
        /// The length is inclusive, so (700, 999) gives 300 bytes.
        /// </summary>
        private Int64 RangeLength(KeyValuePair<Int64, Int64> range)
        {
            return range.Value - range.Key + 1;
        }

        public void SetResponse(String url, RequestResponseData data)
        {
            // The header is added before the null check, so 404 responses carry it too.
            base.Headers.Add("Cache-Control", "no-cache"); //Never Cache Search Result
            if (data == null)
            {
                Set404();
                return;
            }

            this.MimeType = data.MimeType;

            // A single range that starts at 0 and reaches the last byte, such as "bytes=0-" on any
            // data, is answered as a plain 200 rather than a 206.
            if (!mHasRanges
                || (mRanges.Count == 1
                    && mRanges[0].Key == 0
                    && mRanges[0].Value >= data.Length - 1))
            {
                this.StatusCode = 200;
                this.ResponseLength = data.Length;
                this.Stream = new MemoryStream(data.Data);
                return;
            }

            this.StatusCode = 206;
            // Ranges that start at or past the end are dropped before clamping. Suffix ranges
            // always pass this filter because their start is negative.
            var ranges = mRanges
                .Where(range => range.Key < data.Length)
                .Select(range => ComputeRange(range, data.Length))
                .ToArray();

            if (ranges.Length == 1)
            {
                var range = ranges[0];
                this.ResponseLength = RangeLength(range);
                // For example, 1000 bytes with a clamped range of (700, 999) gives "bytes
                // 700-999/1000" and a length of 300.
                this.Headers.Add("Content-Range", String.Format("bytes {0}-{1}/{2}", range.Key, range.Value, data.Length));
                this.Stream = new RangeStream(data.Data, range);
                Log.WriteLine(Severity.Diagnostic, "Range response ({0}, {1}) of {2} bytes in: {3}", range.Key, range.Value, data.Length, url);
            }
            else if (ranges.Length == 0)
            {
                // Every range starts past the data, so none can be served.
                this.StatusCode = 416;
                this.ResponseLength = 0;
                this.Headers.Add("Content-Range", String.Format("bytes */{0}", data.Length));
                this.Stream = new MemoryStream();
            }
            else
            {
                throw new NotSupportedException();
            }
        }
    }
}
