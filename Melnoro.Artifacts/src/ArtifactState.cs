/*
 * Keeps the list of deployed artifact names in CurrentArtifact.txt under a local path, one
 * OriginalName per line. Each public method locks on the constant file-name string, which is
 * interned, so these calls are serialized within the process. Updates read the current list, merge
 * or filter it, and rewrite the file only when the list changed.
 */
namespace Melnoro.Artifacts
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;

    public static class ArtifactState
    {
        public const string CurrentArtifactFileName = "CurrentArtifact.txt";

        /// <summary>
        /// A missing file gives an empty list and blank lines are skipped. ToArray runs inside the
        /// lock, so the file is fully read before another caller can rewrite it.
        /// </summary>
        public static IEnumerable<ArtifactName> GetDeployedArtifacts(string localPath)
        {
            lock (CurrentArtifactFileName)
            {
                var localTarget = Path.Combine(localPath, CurrentArtifactFileName);

                if (!File.Exists(localTarget))
                {
                    return new ArtifactName[0];
                }

                return File.ReadLines(localTarget).Where(line => !string.IsNullOrEmpty(line)).Select(line => new ArtifactName(line)).Distinct().ToArray();
            }
        }

        /// <summary>
        /// Returns true when the file is absent or deleted, and false after logging a failed
        /// delete.
        /// </summary>
        public static bool ClearAllDeployedArtifacts(string localPath)
        {
            lock(CurrentArtifactFileName)
            {
                var localFileName = Path.Combine(localPath, CurrentArtifactFileName);

                if (!File.Exists(localFileName))
                {
                    return true;
                }

                try
                {
                    File.Delete(localFileName);
                    return true;
                }
                catch (Exception ex)
                {
                    Melnoro.Core.Log.WriteLine(Melnoro.Core.Severity.Error, "Failed to delete \"{0}\": {1}", localFileName, ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Drops current names whose Name matches a new one, ignoring case, and then appends the
        /// new names. Example: current [A, B] with new [b, C] gives [A, b, C].
        /// </summary>
        private static ArtifactName[] FilterArtifacts(IEnumerable<ArtifactName> currentArtifacts, IEnumerable<ArtifactName> filterArtifacts)
        {
            var newNames = new HashSet<string>(filterArtifacts.Select(name => name.Name), StringComparer.InvariantCultureIgnoreCase);
            return currentArtifacts.Where(name => !newNames.Contains(name.Name)).Concat(filterArtifacts).ToArray();
        }

        public static bool UpdateDeployedArtifacts(string localPath, IEnumerable<ArtifactName> artifactNames)
        {
            lock (CurrentArtifactFileName)
            {
                // This call takes the same lock again, which works because C# locks are
                // re-entrant.
                var currentArtifacts = GetDeployedArtifacts(localPath);
                var resultArray = FilterArtifacts(currentArtifacts, artifactNames);

                // An unchanged list skips the write; this overload returns true either way.
                if (!currentArtifacts.SequenceEqual(resultArray))
                {
                    var localFileName = Path.Combine(localPath, CurrentArtifactFileName);
                    File.WriteAllLines(localFileName, resultArray.Select(item => item.OriginalName));
                }

                return true;
            }
        }

        public static bool UpdateDeployedArtifacts(string localPath, params ArtifactName[] artifactNames)
        {
            return UpdateDeployedArtifacts(localPath, artifactNames.AsEnumerable());
        }

        public static bool RemoveDeployedArtifacts(string localPath, IEnumerable<ArtifactName> artifactNames)
        {
            lock (CurrentArtifactFileName)
            {
                var currentArtifacts = GetDeployedArtifacts(localPath);
                // Removal matches on Name, ignoring case.
                var resultArray = currentArtifacts.Where(name => !artifactNames.Any(removed => string.Equals(removed.Name, name.Name, StringComparison.InvariantCultureIgnoreCase))).ToArray();

                if(!currentArtifacts.SequenceEqual(resultArray))
                {
                    var localFileName = Path.Combine(localPath, CurrentArtifactFileName);

                    // Removing the last name deletes the file instead of leaving it empty. The
                    // method returns true only when some name was removed.
                    if(resultArray.Length == 0 && File.Exists(localFileName))
                    {
                        File.Delete(localFileName);
                    }
                    else
                    {
                        File.WriteAllLines(localFileName, resultArray.Select(item => item.OriginalName));
                    }
                    return true;
                }

                return false;
            }
        }
        public static bool RemoveDeployedArtifacts(string localPath, params ArtifactName[] artifactNames)
        {
            return RemoveDeployedArtifacts(localPath, artifactNames.AsEnumerable());
        }
    }
}
