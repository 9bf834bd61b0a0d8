/*
 * Serves assemblies the runtime fails to find from a zip archive stored as a manifest resource.
 * OnResolveAssembly caches results per requested name. The loader opens the zip once under a lock,
 * maps the requested name to an entry file and loads that entry's bytes directly into memory.
 */
using System;
using System.Reflection;
using System.IO;
using System.IO.Compression;
using System.Collections.Concurrent;

namespace Melnoro.EmbeddedAssemblies
{
	internal class ResourceAssemblyResolver
	{
		private static readonly object mLock = new object();
		private static ZipArchive mAssembliesZip = null;
		private static ConcurrentDictionary<string, Assembly> LoadedAssemblies { get; } = new ConcurrentDictionary<string, Assembly>(StringComparer.InvariantCultureIgnoreCase);
		private static Assembly LoadAssemblyFromEmbeddedResources(string assemblyNameRaw)
		{
			lock (mLock)
			{
				// The archive is opened lazily on the first miss and then kept open for the life
				// of the process.
				if (mAssembliesZip == null)
				{
					ResourceInfo info = Resources.GetManifestResourceInfo("EmbeddedAssemblies.Assemblies.zip");
					mAssembliesZip = new ZipArchive(info.GetStream(), ZipArchiveMode.Read, leaveOpen: false);
				}

				if (mAssembliesZip == null)
					return null;

				AssemblyName name = new AssemblyName(assemblyNameRaw);
				// ok, name could be global_namespace.foo
				string assemblyName = name.Name + ".dll";

				ZipArchiveEntry entry = mAssembliesZip.GetEntry(Path.GetFileName(assemblyName));
				if (entry == null)
					return null;

				using (var s = entry.Open())
				{
					byte[] data = new byte[entry.Length];
					int offset = 0;
					// Read may return fewer bytes than requested, so it loops until the buffer is
					// full or the stream ends.
					while (offset < data.Length)
					{
						int read = s.Read(data, offset, data.Length - offset);
						if (read <= 0)
							break;
						offset += read;
					}
					return Assembly.Load(data);
				}
			}
		}

		internal static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
		{
			// Keyed by the full requested name, case-insensitively; a null result is cached too,
			// so later requests for that name return null from the cache.
			return LoadedAssemblies.GetOrAdd(args.Name, LoadAssemblyFromEmbeddedResources);
		}
	}
}
