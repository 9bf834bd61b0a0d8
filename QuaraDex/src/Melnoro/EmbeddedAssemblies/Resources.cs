/*
 * Indexes the manifest resource names of the executing assembly and resolves a requested name to
 * the exact stored name and its owning assembly. The static constructor registers that assembly's
 * names once. GetManifestResourceInfo wraps a match in a ResourceInfo, whose GetStream opens the
 * resource, and GetRegisteredResources returns a sorted snapshot of what is registered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Melnoro.EmbeddedAssemblies
{
	internal class ResourceInfo
	{
		public ManifestResourceInfo Resource { get; set; }
		public Assembly Assembly { get; set; }
		public string Path { get; set; }

		public Stream GetStream()
		{
			return Assembly.GetManifestResourceStream(Path);
		}
	}

	internal static class Resources
	{
		/// <summary>
		/// For each assembly, maps every resource name to itself in a case-insensitive dictionary,
		/// so a lookup in any casing yields the exact name the manifest needs.
		/// </summary>
		static Dictionary<Assembly, Dictionary<string, string>> mResourceNames = new Dictionary<Assembly, Dictionary<string, string>>();
		static Resources()
		{
			GetAssemblyResourceNames(Assembly.GetExecutingAssembly());
		}

		public static ResourceInfo GetManifestResourceInfo(string resourcePath)
		{
			foreach (var kvp in mResourceNames)
			{
				string fullpath = null;
				// Only the executing assembly is registered, by the static constructor, so its
				// table is the one searched; an absent name returns null.
				if (!kvp.Value.TryGetValue(resourcePath, out fullpath))
					return null;

				return new ResourceInfo { Resource = kvp.Key.GetManifestResourceInfo(fullpath), Assembly = kvp.Key, Path = fullpath };
			}

			return null;
		}

		public static IEnumerable<KeyValuePair<string, IEnumerable<string>>> GetRegisteredResources()
		{
			lock (mResourceNames)
			{
				var results = new SortedDictionary<string, IEnumerable<string>>(StringComparer.InvariantCultureIgnoreCase);
				foreach (var kvp in mResourceNames)
				{
					// Keys are copied into arrays so the returned snapshot does not change if
					// registrations are added later.
					results[kvp.Key.GetName().Name] = kvp.Value.Keys.ToArray();
				}
				return results;
			}
		}

		static Dictionary<string, string> GetAssemblyResourceNames(Assembly assembly)
		{
			lock (mResourceNames)
			{
				Dictionary<string, string> names = null;
				if (!mResourceNames.TryGetValue(assembly, out names))
				{
					names = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
					foreach (var n in assembly.GetManifestResourceNames())
					{
						names[n] = n;
					}
					mResourceNames[assembly] = names;
				}
				return names;
			}
		}
	}
}
