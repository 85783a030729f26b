namespace AadUtilities
{
    using System;
    using System.Security.Cryptography.X509Certificates;

    public static class CertificateHelper
    {
        /// <summary>
        /// Returns the X509Certificate2 certificate from the given thumbprint if found.
        /// </summary>
        /// <param name="certThumbprint"></param>
        /// <returns></returns>
        public static X509Certificate2 GetCertificateByThumbprint(string certThumbprint)
        {
            if (string.IsNullOrWhiteSpace(certThumbprint))
            {
                throw new ArgumentException("certThumbprint cannot be empty.");
            }

            // The current-user store is searched first, and the local-machine store only on a
            // miss. On a duplicate thumbprint, the user's certificate wins.
            using (X509Store userX509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            using (X509Store machineX509Store = new X509Store(StoreName.My, StoreLocation.LocalMachine))
            {
                userX509Store.Open(OpenFlags.ReadOnly);
                // Opening LocalMachine happens even when the user store holds the certificate. Both
                // stores are closed when the using blocks end.
                machineX509Store.Open(OpenFlags.ReadOnly);

                // validOnly is false, so expired or untrusted certificates are still returned. The
                // thumbprint must be given exactly, without spaces or extra characters.
                var foundCertificates = userX509Store.Certificates.Find(X509FindType.FindByThumbprint, certThumbprint, false);
                if (foundCertificates.Count < 1)
                {
                    foundCertificates = machineX509Store.Certificates.Find(X509FindType.FindByThumbprint, certThumbprint, false);
                }

                if (foundCertificates.Count < 1)
                {
                    throw new ArgumentException(string.Format("Certificate with thumbprint: {0} is not present in cert stores.", certThumbprint));
                }

                // Only the first match is returned if several are found.
                return foundCertificates[0];
            }
        }
    }
}
