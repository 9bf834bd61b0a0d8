using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Melnoro.Core;

namespace Melnoro.Net
{
    public static class WebExtensions
    {
        /// <summary>
        /// Writes obj as indented UTF-8 JSON. For a null obj, non-GET requests get an empty body by
        /// opening and closing the request stream; GET requests are left untouched.
        /// </summary>
        public static void WriteJsonBody<T>(this WebRequest request, T obj, bool showJsonData)
        {
            // Don't even attempt to handle null json bodies
            if (obj == null)
            {
                // .... except for the .... followed by none, scenario... so.. we call close, but... yeah.. ;_;
                if (!request.Method.Equals("get", StringComparison.InvariantCultureIgnoreCase))
                {
                    request.GetRequestStream().Close();
                }
                return;
            }

            var json = JsonConvert.SerializeObject(obj, Formatting.Indented);
            if (showJsonData)
            {
                Log.WriteLines(Severity.Debug, json);
            }

            var data = System.Text.Encoding.UTF8.GetBytes(json);
            // Must be set before the request stream is opened, and it counts bytes, not
            // characters: "é" takes two bytes in UTF-8.
            request.ContentLength = data.Length;
            using (var strm = request.GetRequestStream())
            {
                strm.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Re-indents text that parses as JSON, for logging only. Anything that fails to parse is
        /// returned unchanged.
        /// </summary>
        private static string PrettyOutput(string possiblyJson)
        {
            try
            {
                var obj = JsonConvert.DeserializeObject(possiblyJson);
                return JsonConvert.SerializeObject(obj, Formatting.Indented);
            }
            catch
            {
                return possiblyJson;
            }
        }

        private static byte[] GetStreamingResponse(this WebResponse response, System.Threading.CancellationToken? cancellationToken = null )
        {
            using (var strm = response.GetResponseStream())
            {
                return strm.ReadAllBytes(1024, cancellationToken, null);
            }
        }

        /// <summary>
        /// Throws JsonParseException when the text deserializes to null, such as the literal null.
        /// The caller never gets a null back from this overload.
        /// </summary>
        public static T GetJsonBody<T>(this byte[] outputBody, string requestName, bool showJsonData) where T : class
        {
            var json = System.Text.Encoding.UTF8.GetString(outputBody);

            if (showJsonData)
            {
                Log.WriteLines(Severity.Debug, PrettyOutput(json));
            }

            // Try to parse it as JSON
            var result = JsonConvert.DeserializeObject<T>(json);
            if (result == null)
            {
                throw new JsonParseException(json, "Couldn't deserialize the json from the {0} request.", requestName);
            }
            return result;
        }

        /// <summary>
        /// Reads the whole body before checking the type. Parameters are dropped before a
        /// case-sensitive match, so "application/json; charset=utf-8" compares as
        /// "application/json". On a mismatch, an empty body returns null and any other body throws.
        /// </summary>
        public static T GetJsonBody<T>(this WebResponse response, string requestName, string expectedContentType, bool showJsonData) where T : class
        {
            // Fetch the entire response before we return
            var body = response.GetStreamingResponse();

            string[] contentType = response.ContentType.Split(';').Select(type => type.Trim()).ToArray();
            var resultContentType = contentType[0];

            // We want to make sure that the content type for a response is what we expect... they people that made this service fucked up a few times already ;_____;
            if (expectedContentType != null && !string.Equals(resultContentType, expectedContentType))
            {
                var error = System.Text.Encoding.UTF8.GetString(body);

                // Either it's an empty string... or some random as hell 400 page that we don't know how to handle..
                if (string.IsNullOrEmpty(error))
                {
                    // log it;... well.. if we're doing something
                    Log.WriteLine(Severity.Warning, "Received an empty string from {0} request: {1}", requestName, response.ResponseUri.AbsolutePath);
                    return null;
                }

                // It's a nonempty string : its definitely NOT json.. it's probably html from fucking Akamai so we should just.. die
                throw new JsonParseException(error, "Unexpected content type from {0} request: {1}", requestName, resultContentType);
            }
            
            return GetJsonBody<T>(body, requestName, showJsonData);
        }
    }

    /// <summary>
    /// The unparsed text is kept in Data["source"] so handlers can inspect what the server sent.
    /// </summary>
    internal class JsonParseException : Exception
    {
        public JsonParseException(string sourceText, string format, params object[] args)
            : base(string.Format(format, args))
        {
            Data["source"] = sourceText;
        }
    }
}
