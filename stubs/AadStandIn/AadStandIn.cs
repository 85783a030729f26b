// A stand-in for the Azure AD (Microsoft Entra ID) v2.0 token endpoint, for running AadUtilities on one
// machine. It is not the identity service: it checks the client assertion's signature against the
// certificate the assertion carries, and its access token only spells out what it was asked for.
namespace AadUtilities.Stubs
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Security;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using System.Web.Script.Serialization;

    public class AadStandIn
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        private readonly TcpListener listener;

        private readonly X509Certificate2 serverCertificate;

        private int failuresLeft;

        private int failureStatus;

        /// <summary>
        /// Listens on 127.0.0.1 at the given port (0 picks a free one) and serves until the process ends.
        /// </summary>
        public AadStandIn(int port, X509Certificate2 serverCertificate)
        {
            this.serverCertificate = serverCertificate;
            this.listener = new TcpListener(IPAddress.Loopback, port);
            this.listener.Start();
            this.Port = ((IPEndPoint)this.listener.LocalEndpoint).Port;
            new Thread(this.Accept) { IsBackground = true }.Start();
        }

        public int Port { get; }

        /// <summary>
        /// The client-request-id header of every token request it received, in order.
        /// </summary>
        public ConcurrentQueue<string> ClientRequestIds { get; } = new ConcurrentQueue<string>();

        public static void Main(string[] args)
        {
            var standIn = new AadStandIn(int.Parse(args[0]), new X509Certificate2(args[1], args[2]));
            Console.WriteLine(standIn.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// For tests: the next count token requests answer the given HTTP status.
        /// </summary>
        public void FailNext(int count, int status)
        {
            lock (this)
            {
                this.failuresLeft = count;
                this.failureStatus = status;
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client = this.listener.AcceptTcpClient();
                Task.Run(() => this.Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            using (SslStream ssl = new SslStream(client.GetStream()))
            {
                ssl.AuthenticateAsServer(this.serverCertificate);
                StreamReader reader = new StreamReader(ssl, Encoding.ASCII);
                string[] requestLine = reader.ReadLine().Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (string line = reader.ReadLine(); line != string.Empty; line = reader.ReadLine())
                {
                    headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
                }

                string length;
                char[] body = new char[headers.TryGetValue("Content-Length", out length) ? int.Parse(length) : 0];
                reader.ReadBlock(body, 0, body.Length);

                int status = this.Answer(requestLine[0], requestLine[1], headers, new string(body), out object answer);
                byte[] content = Encoding.UTF8.GetBytes(Json.Serialize(answer));
                byte[] head = Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {(HttpStatusCode)status}\r\nContent-Type: application/json\r\n" +
                    $"Content-Length: {content.Length}\r\nConnection: close\r\n\r\n");
                ssl.Write(head);
                ssl.Write(content);
            }
        }

        private int Answer(string method, string path, IDictionary<string, string> headers, string body, out object answer)
        {
            Match match = Regex.Match(path, "^/([^/?]+)/oauth2/v2.0/token($|\\?)");
            if (method != "POST" || !match.Success)
            {
                answer = new { error = "not_found" };
                return 404;
            }

            string requestId;
            headers.TryGetValue("client-request-id", out requestId);
            this.ClientRequestIds.Enqueue(requestId);
            lock (this)
            {
                if (this.failuresLeft > 0)
                {
                    this.failuresLeft--;
                    answer = new { error = "temporarily_unavailable" };
                    return this.failureStatus;
                }
            }

            var form = HttpUtility.ParseQueryString(body);
            try
            {
                // Unlike Entra ID, any client_id and any tenant name in the path are accepted
                // here; no app registration is consulted.
                X509Certificate2 certificate = CheckAssertion(form["client_assertion"], form["client_id"]);
                answer = new
                {
                    token_type = "Bearer",
                    expires_in = 3600,
                    access_token = $"tenant={match.Groups[1].Value};client_id={form["client_id"]};scope={form["scope"]};" +
                        $"thumbprint={certificate.Thumbprint};client-request-id={requestId}"
                };
                return 200;
            }
            catch (Exception e)
            {
                answer = new { error = "invalid_client", error_description = e.Message };
                return 401;
            }
        }

        /// <summary>
        /// Checks the JWT's RS256 signature with the certificate in its header's x5c (MSAL sends it as
        /// one string, not an array), and that it was issued by the client. Returns that certificate.
        /// </summary>
        private static X509Certificate2 CheckAssertion(string assertion, string clientId)
        {
            string[] parts = (assertion ?? throw new ArgumentException("client_assertion is missing.")).Split('.');
            var header = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
            var payload = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
            var certificate = new X509Certificate2(Convert.FromBase64String((string)header["x5c"]));
            bool signed = (string)header["alg"] == "RS256" && certificate.GetRSAPublicKey().VerifyData(
                Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]), FromBase64Url(parts[2]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            if (!signed || (string)payload["iss"] != clientId)
            {
                throw new ArgumentException("client_assertion is not signed by its x5c certificate or not issued by client_id.");
            }

            return certificate;
        }

        private static byte[] FromBase64Url(string text)
        {
            text = text.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(text.PadRight(text.Length + ((4 - (text.Length % 4)) % 4), '='));
        }
    }
}
