/*
 * Sets up global Flurl HTTP behaviour and works out a local file name for a download URL. Config
 * installs process-wide settings: a five-minute timeout, Debug logging of request and response
 * bodies on errors and after each call, and a JSON serializer that omits null properties.
 * GetDownloadedFileName first issues a GET that stops once the headers are read and takes the name
 * from Content-Disposition. If the header has no name, it uses the last path segment of the
 * request URI. If that request fails with FlurlHttpException or gives a blank name, the name is
 * parsed straight from the URL text. Any failure is wrapped in BrinefenException.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Flurl;
using Flurl.Http;
using Flurl.Http.Configuration;
using Flurl.Util;
using Newtonsoft.Json;
using Serilog;
using EvroBex.Core.Tools;
using Brinefen.Agent.IPC.NamedPipe.Exceptions;

namespace EvroBex.Core.Tools
{
    public static class FlurlTools
    {
        /// <summary>
        /// Must be called before requests that should pick up these settings, because it changes
        /// the global FlurlHttp configuration.
        /// </summary>
        public static void Config()
        {
            FlurlHttp.Configure(settings =>
            {
                settings.Timeout = TimeSpan.FromMinutes(5);
                settings.OnErrorAsync = async call =>
                {
                    await ActionExtensions.SafeInvokeAsync(
                        async () =>
                        {
                            // Request and response bodies are read as strings only to build the
                            // log line, and the reads run inside SafeInvokeAsync together with the
                            // logging.
                            var requestBody = call.Request?.Content == null ? null : await call.Request.Content.ReadAsStringAsync();
                            var content = call.Response?.Content == null ? null : await call.Response.Content.ReadAsStringAsync();
                            Log.Debug("error on call {requestUri} [{statusCode}]: {content}, request body: {requestBody}",
                                call.Request?.RequestUri, call.Response?.StatusCode, content, requestBody);
                        });
                };

                settings.AfterCallAsync = async call =>
                {
                    await ActionExtensions.SafeInvokeAsync(
                        async () =>
                        {
                            var requestBody = call.RequestBody;
                            var content = call.Response?.Content == null ? null : await call.Response.Content.ReadAsStringAsync();
                            Log.Debug("response {requestUri} [{statusCode}]: {content}, request body: {requestBody}",
                                call.Request?.RequestUri, call.Response?.StatusCode, content, requestBody);
                        });
                };

                settings.BeforeCall += call => { Log.Debug("call begin: {url}", call.Request.RequestUri); };
                settings.AfterCall += call => { Log.Debug("call end {url}: {result}", call.Request.RequestUri, call.Response); };

                // NullValueHandling.Ignore drops null-valued properties from serialized request
                // bodies.
                var serializerSettings = new JsonSerializerSettings
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                };

                settings.JsonSerializer = new NewtonsoftJsonSerializer(serializerSettings);
            });
        }

        public static async Task<string> GetDownloadedFileName(this Uri url)
        {
            return await GetDownloadedFileName(url?.ToString());
        }

        public static async Task<string> GetDownloadedFileName(this string url)
        {
            try
            {
                var name = await GetDownloadedFileNameFromHttpResponse(url);

                if (string.IsNullOrWhiteSpace(name))
                {
                    // try to get from url
                    name = GetDownloadedFileNameFromUrlItself(url);
                }

                return name;
            }
            catch (Exception exception)
            {
                throw new BrinefenException("Can't get downloaded file name", exception);
            }
        }

        private static async Task<string> GetDownloadedFileNameFromHttpResponse(string url)
        {
            try
            {
                // ResponseHeadersRead lets the call complete once the headers arrive, so the file
                // body isn't downloaded just to learn its name.
                using var response = await url.GetAsync(cancellationToken: default, completionOption: HttpCompletionOption.ResponseHeadersRead);
                var contentHeader = response.Content?.Headers.ContentDisposition;
                // FileNameStar is the RFC 6266 filename* parameter, which can carry non-ASCII
                // names, so it is preferred when both are present.
                var name = contentHeader?.FileNameStar ?? contentHeader?.FileName; //filename* has higher priority

                if (!string.IsNullOrEmpty(name))
                {
                    name = name.StripQuotes();
                    name = MakeValidName(name);
                    return name;
                }

                // make file name from url, last url.Path segment
                name = Url.Decode(new Url(response.RequestMessage.RequestUri.ToString()).Path
                    .Split('/')
                    .Last(), false); // from flurl

                name = MakeValidName(name);

                return name;
            }
            catch (FlurlHttpException)
            {
                // Only Flurl HTTP failures return null; other exceptions propagate to
                // GetDownloadedFileName and are wrapped there.
                return null;
            }
        }

        private static string GetDownloadedFileNameFromUrlItself(string url)
        {
            Uri uri = new Uri(url);
            return System.IO.Path.GetFileName(uri.GetLeftPart(UriPartial.Path));
        }

        /// <summary>
        /// Splits on every invalid file-name character and rejoins with "_", so "a:b?.txt" becomes
        /// "a_b_.txt".
        /// </summary>
        private static string MakeValidName(string s)
        {
            return string.Join("_", s.Split(Path.GetInvalidFileNameChars()));
        }
    }
}
