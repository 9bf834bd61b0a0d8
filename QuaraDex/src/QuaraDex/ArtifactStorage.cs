using System;
using System.Collections.Generic;
using System.Web;
using Melnoro.Artifacts;
using Melnoro.Core;
using Melnoro.Net;

namespace QuaraDex
{
    class ArtifactStorage : UriStorage
    {
        /// <summary>
        /// Reports that paths here can be run; both Execute methods below pass the work to
        /// virtualization.
        /// </summary>
        public override bool CanExecute
        {
            get
            {
                return true;
            }
        }

        public override int AccessCostFactor
        {
            get
            {
                return 0;
            }
        }

        public override bool Exists(string path)
        {
            // GetByUri yields a pair: Item1 is the artifact and Item2 the path inside it. Null
            // means the URI names no tracked artifact.
            var elements = ArtifactTracker.GetByUri(path);
            if (elements == null)
                return false;

            Artifact artifact = elements.Item1;
            string relativePath = elements.Item2;

            // A path counts as present if it is a real file of the artifact or, failing that,
            // something virtualization knows under that artifact and path.
            return artifact[relativePath] != null || StorageLocationVirtualization.Exists(artifact, relativePath);
        }

        public override string[] GetDirectories(string path)
        {
            throw new NotImplementedException();
        }

        public override void CopyTo(string sourceFile, string localTargetPath, long expectedFileSize, System.Threading.CancellationToken? cancellationToken, Action<long> progress)
        {
            var elements = ArtifactTracker.GetByUri(sourceFile);
            // An unknown source URI is ignored: nothing is copied, no error is raised and the
            // local target is left untouched.
            if (elements == null)
                return;

            Artifact artifact = elements.Item1;
            string relativePath = elements.Item2;

            ArtifactFile file = artifact[relativePath];
            if (file != null)
            {
                // Real artifact files copy themselves, reporting progress and honouring
                // cancellation; expectedFileSize is not passed on in this branch.
                file.CopyTo(localTargetPath, progress, cancellationToken);
                return;
            }
            else  // Fall back to the default copy logic for virtualized paths.
            {
                // Combine builds a location from the artifact and relative path that the default
                // copy can read, and here expectedFileSize is forwarded.
                this.DefaultCopyTo(StorageLocationVirtualization.Combine(artifact, relativePath), localTargetPath, expectedFileSize, progress, cancellationToken);
            }
        }

        /// <summary>
        /// onComplete runs synchronously before returning, and progress is never called.
        /// </summary>
        public override void Prime(string file, long expectedFileSize, Action<long> progress, Action onComplete)
        {
            // Let the Artifact handle downloading and caching of any real ArtifactFiles thusly. Nothing to do for local or virtualized files, ever!
            if (onComplete != null)
                onComplete();
        }

        public override System.IO.Stream OpenRead(string path, System.Threading.CancellationToken? cancellationToken, ref long fileSize)
        {
            var elements = ArtifactTracker.GetByUri(path);
            if (elements == null)
                return null;

            Artifact artifact = elements.Item1;
            string relativePath = elements.Item2;

            var file = artifact[relativePath];
            if (file != null)  // Otherwise the path might be inside a virtualized zip.
            {
                // The caller's expected size is checked against the artifact's recorded size
                // first, then replaced with the real size through the ref parameter.
                this.VerifyExpectedFileSize(path, fileSize, file.FileSize);
                fileSize = file.FileSize;
                return file.OpenRead(cancellationToken);
            }
            else
            {
                // For virtual paths, virtualization sets fileSize itself through the ref argument.
                return StorageLocationVirtualization.OpenRead(artifact, relativePath, cancellationToken, ref fileSize);
            }
        }

        public override void Discard(string path)
        {
            var elements = ArtifactTracker.GetByUri(path);
            if (elements == null)
                return;

            Artifact artifact = elements.Item1;
            string relativePath = elements.Item2;

            // Discarding goes only through virtualization, even when the path names a real
            // artifact file.
            StorageLocationVirtualization.Discard(artifact, relativePath);
        }

        public override IRunningProcess Execute(string executable, ProcessFlags processFlags, IEnumerable<string> arguments)
        {
            var elements = ArtifactTracker.GetByUri(executable);
            // Besides an unresolved URI, a resolved pair whose artifact is null is also rejected
            // here.
            if (elements == null || elements.Item1 == null)
                return null;

            Artifact artifact = elements.Item1;
            string relativePath = elements.Item2;

            // Virtualization receives the argument list unjoined; ExecuteCompleteArguments below
            // passes one preformatted string instead.
            return StorageLocationVirtualization.Execute(artifact, relativePath, processFlags, arguments);
        }

        public override IRunningProcess ExecuteCompleteArguments(string executable, ProcessFlags processFlags, string arguments)
        {
            var elements = ArtifactTracker.GetByUri(executable);
            if (elements == null || elements.Item1 == null)
                return null;

            Artifact artifact = elements.Item1;
            string relativePath = elements.Item2;

            return StorageLocationVirtualization.ExecuteCompleteArguments(artifact, relativePath, processFlags, arguments);
        }
    }

    class ArtifactStorageProvider : StorageProvider
    {
        static readonly ArtifactStorage mLocation = new ArtifactStorage();
        public override IStorage GetLocation(string path)
        {
            if (string.IsNullOrEmpty(path))
                return null;

            if (path.StartsWith("artifact://", StringComparison.InvariantCultureIgnoreCase))
                return mLocation;

            return null;
        }
    }

    static class ActionExtensions
    {
        /// <summary>
        /// Sets the Priority of install and update actions, which decides their queue position and
        /// whether the scheduler may start them; kinds other than the three listed throw
        /// ArgumentException.
        /// </summary>
        public static ActionPriority ToPriority(this ArtifactKind kind)
        {
            switch (kind)
            {
                case ArtifactKind.Game:
                    return ActionPriority.Game;
                case ArtifactKind.UI:
                    return ActionPriority.UI;
                case ArtifactKind.Patcher:
                    return ActionPriority.Patcher;
                default:
                    throw new ArgumentException(string.Format("The kind '{0}' is unrecognized.", kind.ToString()), "kind");
            }
        }
    }
}
