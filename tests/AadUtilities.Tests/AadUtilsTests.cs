namespace AadUtilities.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Sockets;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading.Tasks;
    using AadUtilities.Stubs;
    using LoggerInterface;
    using Microsoft.Identity.Client;
    using Xunit;

    /// <summary>
    /// Calls the library as a caller does, against the stand-in on 127.0.0.1 with the certificates that
    /// stubs/setup.sh makes. The tests share one class, so they run one at a time: AadUtils keeps one
    /// static logger, and each test is that logger while it runs.
    /// </summary>
    public class AadUtilsTests : ILoggerInterface
    {
        /// <summary>
        /// Resolved from the test output directory: five levels up, then stubs/certs, so the tests
        /// must run from a build directory at that depth.
        /// </summary>
        private static readonly string Certificates = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/certs");

        private static readonly X509Certificate2 ClientCertificate = new X509Certificate2(Path.Combine(Certificates, "client.pfx"), "standin");

        private static readonly AadStandIn StandIn = StartStandIn();

        private static readonly TimeSpan ShortWait = TimeSpan.FromMilliseconds(10);

        /// <summary>
        /// Severity is dropped; tests only compare correlation ids and message text.
        /// </summary>
        private readonly List<Tuple<Guid, string>> entries = new List<Tuple<Guid, string>>();

        /// <summary>
        /// A client of its own for each test: MSAL's in-memory token cache outlives the test.
        /// </summary>
        private readonly string clientId = Guid.NewGuid().ToString();

        /// <summary>
        /// xUnit creates a new instance for each test, so each test replaces the static logger with
        /// itself and starts with an empty entries list.
        /// </summary>
        public AadUtilsTests()
        {
            AadUtils.Initialize(this);
        }

        void ILoggerInterface.Log(Severity severity, Guid correlationId, string message)
        {
            this.entries.Add(Tuple.Create(correlationId, message));
        }

        [Fact]
        public async Task CertificateGetsTheTokenForTheConfiguredScopes()
        {
            AadConfiguration config = this.Config("127");
            // Token's expected text stops at client-request-id= because the id changes on each
            // call, so StartsWith checks everything else; with Scopes unset the scope is Audience
            // plus /.default.
            Assert.StartsWith(this.Token("api://audience/.default"), await AadUtils.GetAuthTokenAsync(config));
            Assert.StartsWith(this.Token("api://audience/.default"), AadUtils.GetAuthToken(config));
            // Explicit Scopes replace the audience-derived scope, as the changed expected token
            // shows.
            config.Scopes = new[] { "api://other/read" };
            Assert.StartsWith(this.Token("api://other/read"), (await AadUtils.GetAuthenticationResultAsync(config)).AccessToken);
        }

        [Fact]
        public void ThumbprintFindsTheCertificateInTheUserStore()
        {
            AadConfiguration config = this.Config("127");
            // With Certificate cleared the library must find the certificate by thumbprint, so the
            // client certificate has to be in the current user's store.
            config.Certificate = null;
            config.CertificateThumbprint = ClientCertificate.Thumbprint;
            Assert.StartsWith(this.Token("api://audience/.default"), AadUtils.GetAuthToken(config, 1, ShortWait));
        }

        [Fact]
        public void TransientFaultIsRetriedUnderOneCorrelationId()
        {
            // The queue already holds requests of earlier tests; Skip(before) below checks only
            // this test's requests.
            int before = StandIn.ClientRequestIds.Count;
            // The assertions expect one failed attempt of the library's and success on the second,
            // so both 503 answers are used up within its first attempt.
            StandIn.FailNext(2, 503);
            string token = AadUtils.GetAuthToken(this.Config("127"), 3, ShortWait);

            Guid id = this.entries[0].Item1;
            Assert.EndsWith($"client-request-id={id}", token);
            Assert.All(this.entries, entry => Assert.Equal(id, entry.Item1));
            Assert.All(StandIn.ClientRequestIds.Skip(before), requestId => Assert.Equal(id.ToString(), requestId));
            Assert.Contains("attempt 1 resulted in MsalServiceException hence retrying", this.entries[1].Item2);
            Assert.Contains("Successfully after 2 attempts", this.entries[2].Item2);
        }

        [Theory]
        [InlineData("127", "127")]
        [InlineData(null, "127")]
        [InlineData("GLOBALAADENDPOINT", null)]
        public async Task RegionRoutesToTheRegionalEndpointUnlessGlobal(string region, string regionUsed)
        {
            AuthenticationResult result = await AadUtils.GetAuthenticationResultAsync(this.Config(region));
            Assert.Equal(regionUsed, result.AuthenticationResultMetadata.RegionDetails.RegionUsed);
        }

        [Fact]
        public void LoggerIsRequiredAndFirstEntryHoldsTheCertificateInUse()
        {
            // The rejected null leaves this instance as the logger, as the entries checked below
            // show.
            Assert.Throws<ArgumentNullException>(() => AadUtils.Initialize(null));
            AadConfiguration config = this.Config("127");
            // When both are set the Certificate object wins; the thumbprint string is ignored and
            // the first entry reports the object's thumbprint.
            config.CertificateThumbprint = "NOT-USED";
            AadUtils.GetAuthToken(config);
            Assert.Contains($"CertificateThumbprint  : {ClientCertificate.Thumbprint}", this.entries[0].Item2);
        }

        [Theory]
        [InlineData("", "certThumbprint cannot be empty.")]
        [InlineData("0123456789ABCDEF0123456789ABCDEF01234567", "0123456789ABCDEF0123456789ABCDEF01234567")]
        public void MissingCertificateIsNotRetried(string thumbprint, string message)
        {
            AadConfiguration config = this.Config("127");
            config.Certificate = null;
            config.CertificateThumbprint = thumbprint;
            // An empty thumbprint gives a fixed message; a well-formed thumbprint that matches no
            // certificate gives a message naming it.
            Assert.Contains(message, Assert.Throws<ArgumentException>(() => AadUtils.GetAuthToken(config, 3, ShortWait)).Message);
            // Exactly one failed attempt is logged although three were allowed: a missing
            // certificate ends the retries at once.
            Assert.Single(this.entries, entry => entry.Item2.Contains("resulted in"));
        }

        [Theory]
        [InlineData(true, typeof(MsalServiceException))]
        [InlineData(false, typeof(HttpRequestException))]
        public void TransientFaultIsRetriedUntilTheAttemptsRunOut(bool serviceUnavailable, Type thrown)
        {
            AadConfiguration config = this.Config("127");
            if (serviceUnavailable)
            {
                StandIn.FailNext(int.MaxValue, 503);
            }
            else
            {
                // FreePort's port has nothing listening once it returns, so the connection is
                // refused and surfaces as HttpRequestException, not a service error.
                config.AadAuthorityFormat = $"https://127.0.0.1:{FreePort()}/{{0}}";
            }

            try
            {
                Assert.IsType(thrown, Assert.ThrowsAny<Exception>(() => AadUtils.GetAuthToken(config, 3, ShortWait)));
                // Three logged failures with the third one last show that all attempts were spent
                // and the last attempt's exception is thrown unwrapped.
                Assert.Equal(3, this.entries.Count(entry => entry.Item2.Contains("resulted in")));
                Assert.Contains("attempt 3 resulted in", this.entries.Last().Item2);
            }
            finally
            {
                StandIn.FailNext(0, 503);
            }
        }

        private static AadStandIn StartStandIn()
        {
            // Before MSAL's first request: TryAutoDetect reads the region from REGION_NAME, and the
            // authority check that MSAL makes at the public cloud goes to a closed port here.
            Environment.SetEnvironmentVariable("REGION_NAME", "127");
            Environment.SetEnvironmentVariable("https_proxy", $"http://127.0.0.1:{FreePort()}");
            Environment.SetEnvironmentVariable("no_proxy", "127.0.0.1");
            return new AadStandIn(0, new X509Certificate2(Path.Combine(Certificates, "server.pfx"), "standin"));
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick a free port; it is released at once, so another process
            // could still take it before use.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private AadConfiguration Config(string region)
        {
            return new AadConfiguration
            {
                AadAuthorityFormat = $"https://127.0.0.1:{StandIn.Port}/{{0}}",
                TenantId = "contoso",
                ClientId = this.clientId,
                Audience = "api://audience",
                Certificate = ClientCertificate,
                AadEndpointRegion = region,
            };
        }

        private string Token(string scope)
        {
            return $"tenant=contoso;client_id={this.clientId};scope={scope};thumbprint={ClientCertificate.Thumbprint};client-request-id=";
        }
    }
}
