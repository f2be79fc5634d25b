/*
 * Builds the security settings for the user-service pipe by pairing an elevated pipe ACL with a
 * signing verifier. The verifier accepts only leaf certificates whose thumbprints match the
 * built-in internal hashes or any extra hashes the caller passes in.
 */
using System;
using System.Collections.Generic;
using Torritix.Client.Framework.Common;
using Torritix.Client.Framework.Common.Extensions;
using Torritix.Client.Framework.Security;
using Torritix.Client.Framework.Security.Interfaces;
using Torritix.RPC.Transport;
using Torritix.RPC.Transport.Interfaces;

namespace Torritix.Client.Framework.Plugin.UserProcess
{
    using System.IO.Pipes;
    using System.Runtime.Versioning;

    public static class TransportSecurityHelper
    {
        public static IPipeSecuritySettings GetPipeSecurity(IEnumerable<byte[]> additionalTrustedCertificateHashes, ILog log)
        {
            var thumbPrintHash = new ThumbprintHashes();
            foreach (string internalHash in TorritixHash.InternalHashes)
            {
                thumbPrintHash.Add(internalHash);
            }

            // A null list is allowed; only the internal hashes are used then, and a trace records
            // it.
            if (additionalTrustedCertificateHashes != null)
            {
                foreach (var additionalTrustedCertHash in additionalTrustedCertificateHashes)
                {
                    // Each raw byte hash is turned into a hex string so it goes into the same
                    // thumbprint set as the string-form internal hashes.
                    thumbPrintHash.Add(additionalTrustedCertHash.ToHexString());
                }
            }
            else
            {
                log?.Trace($"{nameof(additionalTrustedCertificateHashes)} is null");
            }

            IFileSigningVerifier peSigningVerifier = null;
            // Off Windows the verifier stays null, so the returned settings carry no signing
            // check.
            if (OperatingSystem.IsWindows())
            {
                peSigningVerifier = new PeAuthenticodeVerifier
                {
                    Constraints = new LeafCertConstraints(thumbPrintHash),
                };
            }

            PipeSecurity pipeSecurity = PipeSecuritySettings.CreateElevatedPipeSecurity();
            if (log != null)
            {
                log.Trace("Using Elevated Pipe Security in Release mode");
            }

            return new PipeSecuritySettings(peSigningVerifier, pipeSecurity);
        }
    }
}
