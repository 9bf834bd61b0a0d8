using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;

namespace Melnoro.Artifacts
{
	/// <summary>
	/// Reads the loose files of an artifact, such as its manifest, once per owner and path, and
	/// keeps what the reader made of them.
	/// </summary>
	internal static class LooseFileCache
	{
		private static readonly ConditionalWeakTable<IStorageLocation, ConcurrentDictionary<string, object>> mCache = new ConditionalWeakTable<IStorageLocation, ConcurrentDictionary<string, object>>();

		/// <summary>
		/// The reader's result for the file; a missing file reaches the reader as a null stream.
		/// </summary>
		public static T GetLooseFile<T>(IStorageLocation owner, string relativePath, Func<Stream, T> reader)
		{
			var files = mCache.GetValue(owner, _ => new ConcurrentDictionary<string, object>(StringComparer.InvariantCultureIgnoreCase));
			return (T)files.GetOrAdd(relativePath, path =>
			{
				Stream stream;
				try
				{
					stream = owner.GetLooseFile(path);
				}
				catch (FileNotFoundException)
				{
					stream = null;
				}

				using (stream)
				{
					return reader(stream);
				}
			});
		}
	}
}
