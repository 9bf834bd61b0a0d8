/*
 * Tracks one locally known artifact (name, artifact, verification state, kind, remote location)
 * and, for Game installs, which processes are running from its install folder. Only for Game kind,
 * the constructor hooks the process-monitor event and seeds the set with processes already running
 * under that folder; other kinds never subscribe, so AreProcessesRunning stays false for them.
 * Each add or remove event updates the id set under its lock.
 * ArtifactTracker.RaiseProcessesRunningChanged is called only when the set goes between empty and
 * non-empty. Dispose unhooks the handler.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Melnoro.Artifacts;
using Melnoro.Core;

namespace QuaraDex
{
    internal class ArtifactInfo : IDisposable
    {
        public string                       Name { get; private set; }
        public Artifact                     Artifact { get; set; }
        public LocalArtifactState           State { get; set; }
        public ArtifactKind                 Kind { get; private set; }

        public string                       InstallPath
        {
            get
            {
                // Game installs live under Name, while any other kind uses the artifact's
                // BaseName, so Artifact must be set before a non-Game instance reads this.
                if (Kind == ArtifactKind.Game)
                {
                    return Path.Combine(Constants.ContentDirectory, Name);
                }

                return Path.Combine(Constants.ContentDirectory, Artifact.BaseName);
            }
        }
        public string                       RemoteLocation { get; private set; }
        public bool                         AreProcessesRunning
        {
            get
            {
                lock(mProcessesRunning)
                {
                    return mProcessesRunning.Count > 0;
                }
            }
        }

        /// <summary>
        /// Holds the ids of processes found under the install folder, and also serves as the lock
        /// for every read and write of the set.
        /// </summary>
        private HashSet<int>                mProcessesRunning = new HashSet<int>();

        public ArtifactInfo(string name, Artifact artifact, LocalArtifactState state, ArtifactKind kind, string remoteLocation)
        {
            Name = name;
            Artifact = artifact;
            State = state;
            Kind = kind;
            RemoteLocation = remoteLocation;

            if (Kind == ArtifactKind.Game)
            {
                // Subscribing and seeding happen under the lock, so an event arriving from another
                // thread waits until the snapshot is added. The seeding calls re-enter the lock,
                // which the same thread is allowed to do.
                lock (mProcessesRunning)
                {
                    ProcessMonitoring.ProcessChangeEvent += ProcessMonitoring_ProcessChangeEvent;

                    var processes = ProcessMonitoring.GetProcessesExecutingIn(InstallPath + Path.DirectorySeparatorChar);
                    foreach (var process in processes)
                    {
                        ProcessMonitoring_ProcessChangeEvent(ProcessChangeType.Add, process.Key, process.Value);
                    }
                }
            }
        }

        private void                        ProcessMonitoring_ProcessChangeEvent(ProcessChangeType type, int id, string path)
        {
            bool raise = false;
            bool areRunning = false;

            lock (mProcessesRunning)
            {
                bool wasRunning = mProcessesRunning.Count > 0;

                if (type == ProcessChangeType.Add)
                {
                    // Any process whose path starts with the install path and a separator, ignoring
                    // case, counts as running from it; a sibling folder such as "Game2" does not.
                    if (path.StartsWith(InstallPath + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase))
                    {
                        Log.WriteLine("The application (process id {0}) is running in the {1} install directory: '{2}'", id, Name, path);
                        mProcessesRunning.Add(id);
                    }
                }
                else
                {
                    // Exit events for ids that were never tracked are ignored.
                    if (mProcessesRunning.Contains(id))
                    {
                        Log.WriteLine("The application with process id {0} is no longer running in the '{1}' install directory.", id, Name);
                        mProcessesRunning.Remove(id);
                    }
                }

                areRunning = mProcessesRunning.Count > 0;

                // The change is reported only when the count crosses zero. Going from 0 to 1
                // raises true, 1 to 2 and 2 to 1 raise nothing, and 1 to 0 raises false.
                raise = wasRunning != areRunning;
            }

            // Listeners are notified after the lock is released, not while it is held.
            if (raise)
            {
                ArtifactTracker.RaiseProcessesRunningChanged(Name, areRunning);
            }
        }

        public void                         Dispose()
        {
            ProcessMonitoring.ProcessChangeEvent -= ProcessMonitoring_ProcessChangeEvent;
        }
    }
}
