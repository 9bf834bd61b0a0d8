/*
 * Reads a JSON package description through the storage chosen for its URL, and yields each remote
 * download location as a full path. Empty text, a failed deserialization or an empty location list
 * logs a warning and yields nothing. Each Remote path is combined with the directory of the
 * package URL, so relative paths resolve beside the package file.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Melnoro.Core;

namespace Melnoro.Net
{
	public class PackageDetails
	{
		public DownloadLocation[] Current
		{
			get;
			set;
		}

		/// <summary>
		/// As an iterator, this reads nothing until the caller first enumerates the result.
		/// </summary>
		public static IEnumerable<string> GetResolvedPaths(string url)
		{
			IStorage urlStorage = Storage.GetLocation(url);
			string packageText = urlStorage.ReadAllText(url);

			if (string.IsNullOrEmpty(packageText) == true)
			{
				Log.WriteLine(Severity.Warning, "The package information is currently unavailable at: '{0}'", url);
				yield break;
			}

			PackageDetails pkg = JsonConvert.DeserializeObject<PackageDetails>(packageText);

			if (pkg == null)
			{
				Log.WriteLine(Severity.Warning, "The package information is currently unavailable at: '{0}'", url);
				yield break;
			}

			if (pkg.Current == null || pkg.Current.Length == 0)
			{
				Log.WriteLine(Severity.Warning, "No download locations were provided in the package details for at '{0}'", url);
				yield break;
			}

			string packageLocation = urlStorage.GetDirectoryName(url);

			foreach (var location in pkg.Current)
			{
				// Entries of any other kind are skipped without a warning.
				if (location.Kind == PathKind.Remote)
				{
					yield return urlStorage.Combine(packageLocation, location.Path);
				}
			}
		}
	}
}
