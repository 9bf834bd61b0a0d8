/*
 * Adapts KeyedEntry arrays to Telemetry.Report through a lazy key/value projection, which runs as
 * Report enumerates it.
 */
using System.Collections.Generic;
using System.Linq;

namespace Melnoro.Net
{
	public static class TelemetryExtensions
	{
		public static void ReportPairs(this Telemetry telemetry, string eventName, params KeyedEntry[] pairs)
		{
			telemetry.Report(eventName, pairs.Select(pair => new KeyValuePair<string, object>(pair.Key, pair.Value)));
		}
	}
}
