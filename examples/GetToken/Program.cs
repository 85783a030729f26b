/*
 * Command-line example that fills an AadConfiguration from positional arguments, fetches one token
 * synchronously and prints it, returning exit code 0 on success or printing the exception message
 * and returning 1.
 */
namespace GetToken
{
    using System;
    using AadUtilities;
    using LoggerInterface;

    /// <summary>
    /// Gets a token as a caller of AadUtilities does. Arguments:
    /// authorityFormat tenantId clientId audience certificateThumbprint [region]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            AadUtils.Initialize(new ConsoleLogger());
            // At least five arguments are needed: with fewer, the indexing throws outside the try
            // below, so the process ends with an unhandled exception instead of exit code 1.
            AadConfiguration config = new AadConfiguration
            {
                AadAuthorityFormat = args[0],
                TenantId = args[1],
                ClientId = args[2],
                Audience = args[3],
                CertificateThumbprint = args[4],
            };
            if (args.Length > 5)
            {
                config.AadEndpointRegion = args[5];
            }

            try
            {
                // GetAwaiter().GetResult() blocks and rethrows the task's own exception rather
                // than an AggregateException, so the catch prints the library's message directly.
                Console.WriteLine(AadUtils.GetAuthTokenAsync(config).GetAwaiter().GetResult());
                return 0;
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Writes each entry to the console.
        /// </summary>
        private class ConsoleLogger : ILoggerInterface
        {
            public void Log(Severity severity, Guid correlationId, string message)
            {
                // Each line shows severity, then correlation id, so the entries of one token
                // request can be grouped by id.
                Console.WriteLine($"{severity} {correlationId}: {message}");
            }
        }
    }
}
