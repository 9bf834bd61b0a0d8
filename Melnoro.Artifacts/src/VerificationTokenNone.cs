/*
 * A token with no digest. Verify reports success for any stream, including null, without reading
 * it, and ToBinary is empty. Comparisons depend entirely on CommonCompareTo and CommonEqualTo.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Melnoro.Artifacts
{
    /// <summary>
    /// A verification token that always results in a successful Verify.
    /// </summary>
    public class VerificationTokenNone : IVerificationToken
    {
        private VerificationTokenNone() { }

        /// <summary>
        /// The constructor is private, so this is the only instance. ArtifactV1 gives it to
        /// placeholder source entries.
        /// </summary>
        public static VerificationTokenNone Get { get; private set; } = new VerificationTokenNone();

        #region IVerificationToken
        public string Algorithm { get { return "None"; } }

        public int CompareTo(IVerificationToken other)
        {
            return this.CommonCompareTo(other);
        }

        public bool EqualTo(IVerificationToken other)
        {
            return this.CommonEqualTo(other);
        }

        public IReadOnlyList<byte> ToBinary()
        {
            return new byte[0];
        }

        public bool Verify(Stream stream, out IVerificationToken computed, CancellationToken? cancellationToken = default(CancellationToken?))
        {
            computed = this;
            return true;
        }
        #endregion
    }
}
