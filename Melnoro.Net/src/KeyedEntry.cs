/*
 * A mutable key and value pair used to pass named fields into telemetry reports.
 */
namespace Melnoro.Net
{
	public class KeyedEntry
	{
		public string Key
		{
			get;
			set;
		}

		public object Value
		{
			get;
			set;
		}

		public KeyedEntry()
		{
		}

		public KeyedEntry(string key, object value)
		{
			this.Key = key;
			this.Value = value;
		}
	}
}
