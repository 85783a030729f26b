/*
 * Acquires an Azure AD access token for a confidential client that authenticates with a
 * certificate, retrying transient failures. Every public token method funnels into the private
 * GetAuthenticationResultAsync. On each attempt it builds a fresh MSAL request through
 * GetApplicationBuilder, and it asks IsRetryableException whether a failure warrants another try.
 * Initialize must set the shared static logger before any token call, because the loop logs
 * without a null check.
 */
namespace AadUtilities
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Web;
    using LoggerInterface;
    using Microsoft.Identity.Client;
    using Microsoft.Identity.Web;

    public static class AadUtils
    {
        /// <summary>
        /// Consulted only for WebException instances in the chain. ProtocolError is left out
        /// because it counts only together with one of the HTTP status codes below.
        /// </summary>
        private static readonly WebExceptionStatus[] RetryableWebExceptionStatus =
        {
            WebExceptionStatus.ConnectionClosed, WebExceptionStatus.Timeout,
            WebExceptionStatus.RequestCanceled, WebExceptionStatus.KeepAliveFailure,
            WebExceptionStatus.PipelineFailure, WebExceptionStatus.ReceiveFailure,
            WebExceptionStatus.ConnectFailure, WebExceptionStatus.SendFailure
        };

        private static readonly SocketError[] RetryableSocketErrorCodes =
        {
            SocketError.ConnectionRefused, SocketError.TimedOut,
        };

        private static readonly HttpStatusCode[] RetryableHttpStatusErrorCodes =
        {
            HttpStatusCode.InternalServerError, HttpStatusCode.Conflict,
            HttpStatusCode.ServiceUnavailable, HttpStatusCode.RequestTimeout,
            HttpStatusCode.GatewayTimeout, TooManyRequestsStatusCode
        };

        /// <summary>
        /// Declared const, so the static array above can use it regardless of textual order.
        /// </summary>
        private const HttpStatusCode TooManyRequestsStatusCode = (HttpStatusCode)429;

        /// <summary>
        /// With 3 attempts and a 5 second interval, a call makes at most three attempts and waits
        /// at most twice, about 10 seconds, before the last failure is rethrown.
        /// </summary>
        private const int DefaultRetriesForGettingToken = 3;

        private static readonly TimeSpan DefaultSleepIntervalBeforeRetry = TimeSpan.FromSeconds(5);

        private static ILoggerInterface logger = null;

        /// <summary>
        /// Replaces any earlier logger. Null is rejected so the token loop never runs with a
        /// missing logger after initialization.
        /// </summary>
        public static void Initialize(ILoggerInterface logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            AadUtils.logger = logger;
        }

        /// <summary>
        /// <para>In most cases you should probably use <see cref="GetAuthTokenAsync(AadConfiguration)"/> instead.</para>
        /// This method is provided for support for .NET projects targeting .NET versions that do not support asynchronous programming
        /// </summary>
        /// <param name="aadConfig"></param>
        /// <returns></returns>
        public static string GetAuthToken(AadConfiguration aadConfig)
        {
            return GetAuthToken(aadConfig, DefaultRetriesForGettingToken, DefaultSleepIntervalBeforeRetry);
        }

        /// <summary>
        /// Asynchronously gets a token from AAD for requested scopes using <see cref="AadConfiguration.Scopes"/>
        /// </summary>
        /// <param name="aadConfig"></param>
        /// <returns></returns>
        public static Task<string> GetAuthTokenAsync(AadConfiguration aadConfig)
        {
            return GetAuthTokenAsync(aadConfig, DefaultRetriesForGettingToken, DefaultSleepIntervalBeforeRetry);
        }

        /// <summary>
        /// <para>In most cases you should probably use <see cref="GetAuthTokenAsync(AadConfiguration, int, TimeSpan)"/> instead.</para>
        /// This method is provided for support for .NET projects targeting .NET versions that do not support asynchronous programming
        /// </summary>
        /// <param name="aadConfig"></param>
        /// <param name="retriesForGettingToken"></param>
        /// <param name="sleepIntervalBeforeRetry"></param>
        /// <returns></returns>
        public static string GetAuthToken(AadConfiguration aadConfig, int retriesForGettingToken, TimeSpan sleepIntervalBeforeRetry)
        {
            // Blocks on the async path. GetAwaiter().GetResult() rethrows the original exception
            // instead of an AggregateException.
            return GetAuthenticationResultAsync(aadConfig, retriesForGettingToken, sleepIntervalBeforeRetry)
                .GetAwaiter().GetResult().AccessToken;
        }

        /// <summary>
        /// Asynchronously gets a token from AAD for requested scopes using <see cref="AadConfiguration.Scopes"/>
        /// </summary>
        /// <param name="aadConfig"></param>
        /// <param name="retriesForGettingToken"></param>
        /// <param name="sleepIntervalBeforeRetry"></param>
        /// <returns></returns>
        public static async Task<string> GetAuthTokenAsync(AadConfiguration aadConfig, int retriesForGettingToken, TimeSpan sleepIntervalBeforeRetry)
        {
            return (await GetAuthenticationResultAsync(aadConfig, retriesForGettingToken, sleepIntervalBeforeRetry)).AccessToken;
        }

        /// <summary>
        /// Asynchronously gets a token from AAD for requested scopes using <see cref="AadConfiguration.Scopes"/>
        /// </summary>
        /// <param name="aadConfig"></param>
        /// <returns></returns>
        public static async Task<AuthenticationResult> GetAuthenticationResultAsync(AadConfiguration aadConfig)
        {
            return await GetAuthenticationResultAsync(aadConfig, DefaultRetriesForGettingToken, DefaultSleepIntervalBeforeRetry);
        }

        private static async Task<AuthenticationResult> GetAuthenticationResultAsync(AadConfiguration aadConfig, int retriesForGettingToken, TimeSpan sleepIntervalBeforeRetry)
        {
            var validScopes = aadConfig.Scopes ?? new[] { $"{aadConfig.Audience}/.default" };

            // One id per call, reused across every attempt and sent to MSAL, so the log lines and
            // requests of all retries can be matched.
            var correlationId = Guid.NewGuid();

            int attempt = 0;

            logger.Log(Severity.Debug, correlationId, $"Getting token with config {Environment.NewLine}{aadConfig}");

            // Because this is a do-while, one attempt happens even when retriesForGettingToken is
            // zero or negative. On failure the catch sees 1 < 0 as false and rethrows.
            do
            {
                attempt++;

                try
                {
                    // True for every region value except globalaadendpoint. A null region reads as
                    // TryAutoDetect, and a name such as westus is passed through to
                    // WithAzureRegion.
                    bool useAzureRegion = string.Equals(aadConfig.AadEndpointRegion, "TryAutoDetect", StringComparison.OrdinalIgnoreCase) || !string.Equals(aadConfig.AadEndpointRegion, AadConfiguration.GlobalAadEndpoint, StringComparison.OrdinalIgnoreCase);
                    var result = await GetApplicationBuilder(aadConfig, validScopes, correlationId, useAzureRegion)
                        .ExecuteAsync();

                    logger.Log(Severity.Debug, correlationId, $"AAD Token Acquired Successfully after {attempt} attempts and is valid until {result.ExpiresOn}");

                    return result;
                }
                catch (Exception e)
                {
                    // Retries only transient failures and only while attempts remain. With 3
                    // allowed, failures on attempts 1 and 2 sleep and loop, while a failure on
                    // attempt 3 is rethrown.
                    bool retrying = IsRetryableException(e) && attempt < retriesForGettingToken;
                    if (retrying)
                    {
                        logger.Log(Severity.Debug, correlationId,
                            $"AAD Token Acquisition attempt {attempt} resulted in {e.GetType().Name} hence retrying in {sleepIntervalBeforeRetry}{Environment.NewLine} {e} hence retrying in {sleepIntervalBeforeRetry}");
                        await Task.Delay(sleepIntervalBeforeRetry);
                    }
                    else
                    {
                        logger.Log(Severity.Debug, correlationId,
                            $"AAD Token Acquisition attempt {attempt} resulted in {e.GetType().Name} hence not retrying{Environment.NewLine} {e}");
                        throw;
                    }
                }
            }
            while (attempt < retriesForGettingToken);

            throw new InvalidOperationException("This is a bug."); // Hopefully we cannot get here
        }

        /// <summary>
        /// Walks the exception and its inner exceptions depth-first on a stack, returning true at
        /// the first match and false if none matches. Types are matched by their simple Name. A
        /// derived type with a different name, such as a subclass of MsalServiceException, falls
        /// through these cases.
        /// </summary>
        private static bool IsRetryableException(Exception e)
        {
            Stack<Exception> exceptionsStack = new Stack<Exception>();
            exceptionsStack.Push(e);
            int exceptionsProcessed = 0;

            // The post-increment allows at most 10 exceptions to be examined, bounding the walk on
            // deep or wide chains.
            while (exceptionsStack.Count != 0 && exceptionsProcessed++ < 10)
            {
                Exception current = exceptionsStack.Pop();

                switch (current.GetType().Name)
                {
                    case "MsalServiceException":
                    case "TimeoutException":
                    case "TaskCanceledException":
                        return true;

                    case "SocketException":
                        SocketException socketEx = (SocketException)current;
                        if (RetryableSocketErrorCodes.Contains(socketEx.SocketErrorCode))
                        {
                            return true;
                        }

                        break;
                    case "WebException":
                        WebException webEx = (WebException)current;
                        if (RetryableWebExceptionStatus.Contains(webEx.Status))
                        {
                            return true;
                        }

                        // ProtocolError means an HTTP response arrived. It is retryable only when
                        // that response is an HttpWebResponse with a listed status, so 503 retries
                        // and 401 does not.
                        if (webEx.Status == WebExceptionStatus.ProtocolError)
                        {
                            HttpWebResponse response = webEx.Response as HttpWebResponse;
                            if (response != null && RetryableHttpStatusErrorCodes.Contains(response.StatusCode))
                            {
                                return true;
                            }
                        }

                        break;
                    case "HttpException":
                        HttpException httpEx = (HttpException)current;
                        if (RetryableHttpStatusErrorCodes.Contains((HttpStatusCode)httpEx.GetHttpCode()))
                        {
                            return true;
                        }

                        break;
                }

                // An AggregateException contributes all its InnerExceptions, pushed in order, so
                // the last one is examined first. Other exceptions contribute only their single
                // InnerException.
                if (current is AggregateException)
                {
                    foreach (Exception innerException in ((AggregateException)current).InnerExceptions)
                    {
                        exceptionsStack.Push(innerException);
                    }
                }
                else if (current.InnerException != null)
                {
                    exceptionsStack.Push(current.InnerException);
                }
            }

            return false;
        }

        /// <summary>
        /// Builds a new confidential client application on each call, so every retry attempt starts
        /// from a fresh MSAL instance.
        /// </summary>
        private static AcquireTokenForClientParameterBuilder GetApplicationBuilder(AadConfiguration aadConfiguration, string[] scopes, Guid correlationId, bool useAzureRegion)
        {
            string aadAuthorityRealmUri = string.Format(aadConfiguration.AadAuthorityFormat, aadConfiguration.TenantId);
            // An explicit Certificate takes precedence. Otherwise CertificateHelper searches the
            // current-user and then local-machine My stores, throwing ArgumentException when the
            // thumbprint is blank or not found.
            var certificate = aadConfiguration.Certificate ?? CertificateHelper.GetCertificateByThumbprint(aadConfiguration.CertificateThumbprint);

            var appBuilder = ConfidentialClientApplicationBuilder.Create(aadConfiguration.ClientId)
                .WithAuthority(new Uri(aadAuthorityRealmUri), true)
                .WithCertificate(certificate);
            if (useAzureRegion)
            {
                appBuilder.WithAzureRegion(aadConfiguration.AadEndpointRegion);
            }

            // The request is returned unexecuted, and the caller runs ExecuteAsync.
            // WithSendX5C(true) sends the certificate's x5c chain with the client assertion.
            return appBuilder.Build()
                .AddInMemoryTokenCache()
                .AcquireTokenForClient(scopes)
                .WithSendX5C(true)
                .WithCorrelationId(correlationId);
        }
    }
}
