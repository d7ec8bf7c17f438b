/*
 * Primary message handler for the IS4Admin named HttpClient. It decompresses gzip and deflate
 * responses, does not follow redirects, and accepts a server certificate only when the platform
 * reports no TLS policy errors.
 */
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace IdentityServer.Client.Infrastructures
{
    internal class IS4AdminHttpClientHandler : HttpClientHandler
    {
        private readonly ILogger<IS4AdminHttpClientHandler> logger;

        public IS4AdminHttpClientHandler(ILogger<IS4AdminHttpClientHandler> logger)
        {
            // Client certificates are never picked automatically, and none are added here.
            ClientCertificateOptions = ClientCertificateOption.Manual;
            ServerCertificateCustomValidationCallback = ValidateServerCertificate;

            this.logger = logger;

            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            // A 3xx response reaches the caller unchanged.
            AllowAutoRedirect = false;


        }

        private bool ValidateServerCertificate(
                  HttpRequestMessage httpRequestMessage,
                  X509Certificate2 cert,
                  X509Chain certChain,
                  SslPolicyErrors policyErrors)
        {
            // A rejected certificate is logged with its subject and validity dates before the
            // handshake fails.
            if (policyErrors != SslPolicyErrors.None)
            {
                logger.LogWarning($"[{policyErrors}] {cert?.Subject} valid from {cert?.GetEffectiveDateString()} to {cert?.GetExpirationDateString()}");
            }
            return policyErrors == SslPolicyErrors.None;
        }
    }
}
