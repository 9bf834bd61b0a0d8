/*
 * Forwards web download failures that look like CloudFlare responses to a telemetry client.
 * Configure stores the client and subscribes the handler to WebDownloader.OnWebException, at most
 * once. For each failure that carries an HTTP response with any header whose name starts with
 * "cf-", the handler reports one "patcher_cloudflare" event holding the response URI and every
 * response header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Melnoro.Net
{
	public static class CloudFlareTelemetry
	{
		private static object mConfigureLock = new object();
		private static bool mConfigured = false;

		private static Telemetry mClient = null;

		public static void Configure(Telemetry client)
		{
			lock (mConfigureLock)
			{
				// The lock and flag let only the first non-null client take effect, so the handler
				// is never subscribed twice; later calls are ignored.
				if (mConfigured || client == null)
				{
					return;
				}

				mClient = client;
				WebDownloader.OnWebException += Telemetry_DownloadException;
				mConfigured = true;
			}
		}

		private static void Telemetry_DownloadException(WebException exception)
		{
			if (exception == null)
			{
				return;
			}

			HttpWebResponse responseAsHttpWebResponse = exception.Response as HttpWebResponse;

			if (responseAsHttpWebResponse == null)
			{
				return;
			}

			if (responseAsHttpWebResponse.SupportsHeaders == true && responseAsHttpWebResponse.Headers != null)
			{
				// One matching header is enough to report; the event then includes all headers,
				// not just the "cf-" ones.
				if (responseAsHttpWebResponse.Headers.AllKeys.Any(headerKey => headerKey.StartsWith("cf-", StringComparison.InvariantCultureIgnoreCase)))
				{
					// This looks to be some form of CloudFlare exception, attempt to report it.
					// First, build the pairs for the telemetry event.
					List<KeyedEntry> paramPairs = new List<KeyedEntry>();
					paramPairs.Add(new KeyedEntry("uri", responseAsHttpWebResponse.ResponseUri));

					foreach (string headerKey in responseAsHttpWebResponse.Headers.AllKeys)
					{
						paramPairs.Add(new KeyedEntry(headerKey, responseAsHttpWebResponse.Headers[headerKey]));
					}

					// Now attempt to raise the event.
					mClient.ReportPairs("patcher_cloudflare", paramPairs.ToArray());
				}
			}
		}
	}
}
