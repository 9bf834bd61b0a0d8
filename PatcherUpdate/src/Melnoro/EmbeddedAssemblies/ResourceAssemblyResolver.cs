/*
 * Supplies assemblies the runtime cannot find on its own by reading them from a zip stored as a
 * manifest resource. OnResolveAssembly caches its answer per requested name. On a cache miss,
 * LoadAssemblyFromEmbeddedResources opens the zip once under a lock and loads the matching
 * "<Name>.dll" from its bytes. Resources indexes the executing assembly's manifest resource names
 * in its static constructor. ResourceInfo carries a found name and its owning assembly so the
 * stream can be opened later.
 */
namespace Melnoro.EmbeddedAssemblies
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Reflection;
    using Melnoro.Core;

    internal class ResourceAssemblyResolver
    {
        private static readonly object mLock = new object();
        private static ZipArchive mAssembliesZip = null;
        /// <summary>
        /// Keys are the full requested names, compared without regard to case. A null result is
        /// stored as well, so a name missing from the zip is not searched again.
        /// </summary>
        private static ConcurrentDictionary<string, Assembly> LoadedAssemblies { get; } = new ConcurrentDictionary<string, Assembly>(StringComparer.InvariantCultureIgnoreCase);

        private static Assembly LoadAssemblyFromEmbeddedResources(string assemblyNameRaw)
        {
            // The single lock guards both the one-time opening of the archive and every entry read
            // from it.
            lock (mLock)
            {
                if (mAssembliesZip == null)
                {
                    ResourceInfo ri = Resources.GetManifestResourceInfo("EmbeddedAssemblies.Assemblies.zip");
                    mAssembliesZip = new ZipArchive(ri.GetStream(), ZipArchiveMode.Read);
                }

                if (mAssembliesZip == null)
                {
                    return null;
                }

                AssemblyName name = new AssemblyName(assemblyNameRaw);
                string fileName = $"{name.Name}.dll";
                // GetEntry matches the full entry path, so the file must sit at the root of the
                // zip.
                var entry = mAssembliesZip.GetEntry(Path.GetFileName(fileName));
                if (entry == null)
                {
                    return null;
                }

                // entry.Length is the uncompressed size, which is the size of the buffer the
                // assembly is read into.
                using (var s = entry.Open())
                {
                    // ReadExactly loops, since one Read may return fewer bytes than the entry holds.
                    byte[] assemblyBytes = new byte[entry.Length];
                    s.ReadExactly(assemblyBytes, 0, assemblyBytes.Length);
                    // The assembly is loaded from memory, so it has no file location on disk.
                    return Assembly.Load(assemblyBytes);
                }
            }
        }

        /// <summary>
        /// Attached by CLEntryPoint.Main; the runtime raises this event for any assembly it fails
        /// to locate.
        /// </summary>
        internal static Assembly OnResolveAssembly(object sender, ResolveEventArgs args)
        {
            return LoadedAssemblies.GetOrAdd(args.Name, LoadAssemblyFromEmbeddedResources);
        }
    }

    internal class ResourceInfo
    {
        public System.Reflection.ManifestResourceInfo Resource { get; set; }
        public System.Reflection.Assembly Assembly { get; set; }
        public string Path { get; set; }

        public Stream GetStream()
        {
            return this.Assembly.GetManifestResourceStream(this.Path);
        }
    }

    internal static class Resources
    {
        /// <summary>
        /// Maps each indexed assembly to a table that turns a case-insensitive resource name into
        /// its exact stored name. Only the executing assembly is ever added, by the static
        /// constructor.
        /// </summary>
        private static Dictionary<Assembly, Dictionary<string, string>> mResourceNames = new Dictionary<Assembly, Dictionary<string, string>>();
        static Resources()
        {
            var assembly = Assembly.GetExecutingAssembly();
            GetAssemblyResourceNames(assembly);
        }

        /// <summary>
        /// Returns after checking the first indexed assembly, whether or not the name is found
        /// there. With one assembly indexed, this amounts to a full lookup.
        /// </summary>
        public static ResourceInfo GetManifestResourceInfo(string resourcePath)
        {
            foreach (var pair in mResourceNames)
            {
                string resourceName = null;
                if (!pair.Value.TryGetValue(resourcePath, out resourceName))
                {
                    return null;
                }

                return new ResourceInfo()
                {
                    Resource = pair.Key.GetManifestResourceInfo(resourceName),
                    Assembly = pair.Key,
                    Path = resourceName,
                };
            }

            return null;
        }

        /// <summary>
        /// Returns a snapshot sorted by assembly short name, listing each assembly's resource
        /// names.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, IEnumerable<string>>> GetRegisteredResources()
        {
            lock (mResourceNames)
            {
                var result = new SortedDictionary<string, IEnumerable<string>>(StringComparer.InvariantCultureIgnoreCase);
                foreach (var pair in mResourceNames)
                {
                    result[pair.Key.GetName().Name] = pair.Value.Keys.ToArray();
                }

                return result;
            }
        }

        private static Dictionary<string, string> GetAssemblyResourceNames(Assembly assembly)
        {
            lock (mResourceNames)
            {
                Dictionary<string, string> names = null;
                // A repeat call for an assembly already indexed returns its existing table.
                if (!mResourceNames.TryGetValue(assembly, out names))
                {
                    names = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
                    foreach (var resourceName in assembly.GetManifestResourceNames())
                    {
                        names[resourceName] = resourceName;
                    }

                    mResourceNames[assembly] = names;
                }

                return names;
            }
        }
    }
}
