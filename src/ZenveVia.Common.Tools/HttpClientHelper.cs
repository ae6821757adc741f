using System;
using System.Net;
using System.Net.Cache;
using System.Net.Http;
namespace ZenveVia.Common.Tools
{
    /// <summary>
    /// Represents a helper class for HttpClient instances.
    /// </summary>
    public static class HttpClientHelper
    {
        // suggested by MSDN
        private static readonly Lazy<HttpClient> HttpClient = new Lazy<HttpClient>(CreateHttpClient);

        /// <summary>
        /// A default <see cref="HttpClient"/> timeout value.
        /// </summary>
        public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(100);

        /// <summary>
        /// Gets a new or current HttpClient instance depending on if its
        /// been used or not.
        /// <para>
        /// This is due to HttpClient's I/O bound nature resulting in
        /// a long life per thread causing system resource issues.
        /// </para>
        /// </summary>
        /// <returns>
        /// HttpClient.
        /// </returns>
        public static HttpClient GetHttpClient()
        {
            return HttpClient.Value;
        }

        /// <summary>
        /// Creates an HttpClient that uses the default proxy settings
        /// and automatically decompresses gzip and deflate content.
        /// </summary> 
        public static HttpClient CreateHttpClient()
        {
            // Leaves the system default in place; otherwise accepts Tls12 and any newer protocol already enabled
            var protocols = ServicePointManager.SecurityProtocol;
            if (protocols != SecurityProtocolType.SystemDefault)
            {
                ServicePointManager.SecurityProtocol = (protocols | SecurityProtocolType.Tls12)
                    & ~(SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11);
            }

            // allow option to use Default Proxy Server settings
            var proxy = WebRequest.DefaultWebProxy;
            if (proxy != null)
            {
                proxy.Credentials = CredentialCache.DefaultCredentials;
            }

            return new HttpClient(new HttpClientHandler { Proxy = proxy, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
            {
                Timeout = TimeSpan.FromMinutes(10) // set the 10 minute timeout
            };
        }

        public static HttpClient CreateNetCoreHttpClient()
        {
            // allow option to use Default Proxy Server settings
            var proxy = WebRequest.DefaultWebProxy;
            if (proxy != null)
            {
                proxy.Credentials = CredentialCache.DefaultCredentials;
            }

            return new HttpClient(new HttpClientHandler { Proxy = proxy, AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate })
            {
                Timeout = TimeSpan.FromMinutes(10) // set the 10 minute timeout
            };
        }
    }
}
