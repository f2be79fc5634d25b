// Stand-in for the agent framework's security library (Torritix.Client.Framework.Security), which is
// the maker's own and not to be had. The signing types are Windows-only there and keep just the
// members that TransportSecurityHelper uses.
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Security.Interfaces;

namespace Torritix.Client.Framework.Security.Interfaces
{
    public interface IFileSigningVerifier
    {
    }
}

namespace Torritix.Client.Framework.Security
{
    public sealed class ThumbprintHashes
    {
        private readonly List<string> hashes = new List<string>();

        public void Add(string hash) => hashes.Add(hash);
    }

    public static class TorritixHash
    {
        /// <summary>The maker's built-in thumbprints are not known here: none.</summary>
        public static IEnumerable<string> InternalHashes { get; } = Array.Empty<string>();
    }

    public sealed class LeafCertConstraints
    {
        private readonly ThumbprintHashes hashes;

        public LeafCertConstraints(ThumbprintHashes hashes)
        {
            this.hashes = hashes;
        }
    }

    public sealed class PeAuthenticodeVerifier : IFileSigningVerifier
    {
        public LeafCertConstraints Constraints { get; set; }
    }

    public static class ProcessSecurityHelperWrapper
    {
        public static bool IsCurrentProcessRunningElevated() => Environment.IsPrivilegedProcess;
    }
}
