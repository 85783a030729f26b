/*
 * Holds the settings AadUtils reads to request a token for a certificate-authenticated client.
 * ToString renders them as aligned lines for debug logging.
 */
namespace AadUtilities
{
    using System.Security.Cryptography.X509Certificates;
    using System.Text;

    public class AadConfiguration
    {
        /// <summary>
        /// AadUtils compares region values with this constant, ignoring case, and skips the
        /// regional endpoint setting on a match.
        /// </summary>
        public const string GlobalAadEndpoint = "globalaadendpoint";

        public string AadAuthorityFormat { get; set; }

        public string TenantId { get; set; }

        public string ClientId { get; set; }

        public string Audience { get; set; }

        public string CertificateThumbprint { get; set; }

        public X509Certificate2 Certificate { get; set; }

        public string[] Scopes { get; set; }

        private string aadEndpointRegion;

        public string AadEndpointRegion
        {
            // A region left unset reads as TryAutoDetect, so region handling is on unless it is
            // explicitly set to globalaadendpoint.
            get { return this.aadEndpointRegion ?? "TryAutoDetect"; }
            set { this.aadEndpointRegion = value; }
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("AadAuthorityFormat     : " + this.AadAuthorityFormat);
            sb.AppendLine("TenantId               : " + this.TenantId);
            sb.AppendLine("ClientId               : " + this.ClientId);
            sb.AppendLine("Audience               : " + this.Audience);
            // A supplied Certificate's own thumbprint is shown in preference to the configured
            // string.
            sb.AppendLine("CertificateThumbprint  : " + (this.Certificate != null ? this.Certificate.Thumbprint : this.CertificateThumbprint));
            sb.AppendLine("Scopes                 : " + string.Join(", ", this.Scopes ?? new string[0]));
            sb.AppendLine("AadEndpointRegion      : " + this.AadEndpointRegion);
            return sb.ToString();
        }
    }
}
