/*
 * Sends JSON telemetry events to one endpoint on its own background thread. The constructor reads
 * or creates an installation ID in the registry, records the constructing thread and starts the
 * worker. Report serializes the caller's fields plus session, installation and thread fields into
 * UTF-8 bytes and queues them. The worker posts each queued event, retrying with back-off. Flush
 * waits briefly for the queue to drain, and after ShuttingDown only the constructing thread can
 * still report.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using Melnoro.Core;

namespace Melnoro.Net
{
	public class Telemetry
	{
		private static readonly string RootKeyPath = Path.Combine("SOFTWARE", "Melnoro Labs");
		private static readonly string InstallationIDValueKey = "InstallationID";

		private readonly int mMainThreadId;
		private readonly string mEndPoint;
		private readonly string mToken;

		private Thread mReportingThread;
		private readonly BlockingCollection<KeyValuePair<string, byte[]>> mQueue = new BlockingCollection<KeyValuePair<string, byte[]>>();

		private const uint MaxRetries = 5;

		private bool mIsShuttingDown;

		/// <summary>
		/// A new value per Telemetry instance, unlike the installation ID, which persists in the
		/// registry.
		/// </summary>
		private Guid mSessionId = Guid.NewGuid();
		/// <summary>
		/// Stays Guid.Empty when every registry candidate fails.
		/// </summary>
		private readonly Guid mInstallationId = Guid.Empty;

		public Telemetry(string endPoint, string token)
		{
			mInstallationId = this.GetInstallationID();
			this.mMainThreadId = Thread.CurrentThread.ManagedThreadId;
			this.mEndPoint = endPoint;
			this.mToken = token;
			this.mReportingThread = new Thread(this.ReportingThread);
			this.mReportingThread.Name = "Telemetry";
			this.mReportingThread.IsBackground = true;
			this.mReportingThread.Start();
		}

		/// <summary>
		/// Returns the stored ID when it parses and is not empty. Otherwise, when write is true, it
		/// stores a new ID in "B" format (with braces) and returns it. It returns null for a
		/// missing key, a read-only miss or any exception, including a non-string value failing the
		/// cast.
		/// </summary>
		private Guid? GetInstallationID(RegistryKey sourceKey, bool write)
		{
			if (sourceKey == null)
			{
				return null;
			}

			try
			{
				Guid newInstallationID = Guid.Empty;

				object result = sourceKey.GetValue(InstallationIDValueKey, null, RegistryValueOptions.DoNotExpandEnvironmentNames);

				if (result == null || Guid.TryParse((string)result, out newInstallationID) == false || newInstallationID == Guid.Empty)
				{
					if (write == false)
					{
						return null;
					}

					newInstallationID = Guid.NewGuid();

					sourceKey.SetValue(InstallationIDValueKey, newInstallationID.ToString("B"), RegistryValueKind.String);
				}

				return newInstallationID;
			}
			catch
			{
			}

			return null;
		}

		private Guid GetInstallationID()
		{
			// Candidates are tried in order: machine key read, machine key create, user key read,
			// user key create. The first one that yields an ID wins, and exceptions are logged
			// only for the user-key candidates.
			var candidates = new Tuple<Func<RegistryKey>, bool, bool>[]
			{
				// (RegistryKeyGetter, write, log exception)
				new Tuple<Func<RegistryKey>, bool, bool>(() => Registry.LocalMachine.OpenSubKey(RootKeyPath), false, false),
				new Tuple<Func<RegistryKey>, bool, bool>(() => Registry.LocalMachine.CreateSubKey(RootKeyPath), true, false),
				new Tuple<Func<RegistryKey>, bool, bool>(() => Registry.CurrentUser.OpenSubKey(RootKeyPath), false, true),
				new Tuple<Func<RegistryKey>, bool, bool>(() => Registry.CurrentUser.CreateSubKey(RootKeyPath), true, true),
			};

			foreach (var candidate in candidates)
			{
				try
				{
					using (RegistryKey currentKey = candidate.Item1())
					{
						Guid? result = GetInstallationID(currentKey, candidate.Item2);

						if (result != null)
						{
							return result.Value;
						}
					}
				}
				catch (Exception ex)
				{
					if (candidate.Item3 == true)
					{
						Log.WriteException(ex);
					}
				}
			}

			return Guid.Empty;
		}

		public void Flush()
		{
			// The null-keyed item is only a marker that the worker skips. Count reaches zero once
			// the worker has taken every item, which can happen before the last event has finished
			// sending; the wait gives up after 2 seconds either way.
			this.mQueue.Add(new KeyValuePair<string, byte[]>(null, null));
			DateTime start = DateTime.Now;
			while (this.mQueue.Count > 0 && DateTime.Now.Subtract(start).TotalSeconds < 2d)
			{
				Thread.Sleep(50);
			}
		}

		private static bool RemoteCertificateValidationCallback(Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
		{
			// Accepts a server certificate only when the platform reported no policy errors.
			return sslPolicyErrors == SslPolicyErrors.None;
		}

		/// <summary>
		/// Exponentiation by squaring. For example, IntPow(2, 3): pow=3 gives result=2 and x=4;
		/// pow=1 gives result=8 and x=16; pow=0 stops, returning 8. Overflow wraps without a check.
		/// </summary>
		private static int IntPow(int x, uint pow)
		{
			int result = 1;

			for (; pow != 0; pow >>= 1)
			{
				if ((pow & 1) == 1)
				{
					result *= x;
				}

				x *= x;
			}

			return result;
		}

		private void ReportingThread()
		{
			while (true)
			{
				// Blocks until an event or a flush marker is queued.
				KeyValuePair<string, byte[]> eventContent = this.mQueue.Take();

				if (eventContent.Key != null)
				{
					// An event gets at most MaxRetries attempts and is then dropped; only its
					// first failure is logged.
					uint retriesLeft = MaxRetries;
					bool reported = false;

					while (retriesLeft > 0)
					{
						--retriesLeft;

						try
						{
							var request = WebSettings.CreateRequest(this.mEndPoint) as HttpWebRequest;
							request.ServerCertificateValidationCallback = RemoteCertificateValidationCallback;
							request.Method = "POST";
							request.ContentType = "application/json; charset=utf-8";
							request.Accept = "*/*";
							request.ContentLength = eventContent.Value.Length;

							using (var requestStream = request.GetRequestStream())
							{
								requestStream.Write(eventContent.Value, 0, eventContent.Value.Length);
							}

							using (var responseReader = request.GetResponse())
							{
								string responseData = responseReader.GetResponseStream().ReadAllText();
								Log.WriteLine(Severity.None, "Telemetry response for '{0}': {1}", eventContent.Key, responseData);
							}

							// Success leaves the loop before the back-off sleep.
							break;
						}
						catch (Exception ex)
						{
							if (reported == false)
							{
								Log.WriteLine(Severity.Warning, "Failed to report an event to telemetry: {0}, retrying...", ex.Message);
								reported = true;
							}
						}

						// Exponential back-off, waits roughly 0.5, 1, 2, 4, 8 seconds
						Thread.Sleep(IntPow(2, MaxRetries - retriesLeft - 1) * 500);
					}
				}
			}
		}

		public void ShuttingDown()
		{
			this.mIsShuttingDown = true;
		}

		public void Report(string eventName, IEnumerable<KeyValuePair<string, object>> eventData)
		{
			// Once shutting down, events from any thread other than the constructing one are
			// silently dropped.
			if (this.mIsShuttingDown == true && Thread.CurrentThread.ManagedThreadId != this.mMainThreadId)
			{
				return;
			}

			try
			{
				var eventContent = new Dictionary<string, object>();

				foreach (var entry in eventData)
				{
					// A later duplicate key overwrites an earlier one, and the fixed fields below
					// overwrite caller keys with the same names.
					eventContent[entry.Key] = entry.Value;
				}

				eventContent[InstallationIDValueKey] = this.mInstallationId.ToString();
				eventContent["SessionID"] = this.mSessionId.ToString();
				eventContent["EventName"] = eventName;
				eventContent["ThreadID"] = Thread.CurrentThread.ManagedThreadId;
				eventContent["ThreadName"] = Thread.CurrentThread.Name;
				eventContent["ThreadIsBackground"] = Thread.CurrentThread.IsBackground;

				string content = JsonConvert.SerializeObject(eventContent, Formatting.Indented);

				byte[] contentBuffer = Encoding.UTF8.GetBytes(content);

				Log.WriteLine(Severity.None, "Wrote '{0}' telemetry event.", eventName);
				this.mQueue.Add(new KeyValuePair<string, byte[]>(eventName, contentBuffer));
			}
			catch (Exception ex)
			{
				// Any encoding failure, including a null eventData, is logged and the event is not
				// queued.
				Log.WriteLine(Severity.Warning, "Failed to encode an event for telemetry: {0}", ex.Message);
			}
		}
	}
}
