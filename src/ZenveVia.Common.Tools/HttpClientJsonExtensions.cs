/*
 * Sends JSON GET, POST and PUT calls through a caller-supplied HttpClient and returns the
 * deserialized body together with the raw response message. Each public method builds either a
 * query string or a JSON body and passes it to the Uri overload of MakeJsonRequest. That overload
 * sets an Accept header, applies a timeout linked with the caller's token, optionally enforces a
 * success status and deserializes the content with Json.NET. Cancellation caused by its own timer
 * surfaces as TimeoutException.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Serilog;
using UrlCombineLib;

namespace ZenveVia.Common.Tools
{
    /// <summary>
    /// Item1 holds the deserialized body and Item2 the HttpResponseMessage, which is not disposed
    /// here, so the caller owns it.
    /// </summary>
    public class Response<T> : Tuple<T, HttpResponseMessage>
    {
        public Response(T content, HttpResponseMessage httpResponseMessage) : base(content, httpResponseMessage)
        {
        }
    }

    public static class HttpClientJsonExtensions
    {
        public static async Task<Response<T>> GetJsonAsync<T>(this HttpClient httpClient, Uri url,
            object query = null,
            TimeSpan? timeout = null, CancellationToken? cancellationToken = null,
            bool? ensureSuccessStatusCode = null)
        {
            // Only GET turns an object into query parameters; POST and PUT serialize the payload
            // as the request body.
            return await MakeJsonRequest<T>(httpClient, CreateUrlWithParams(url, query), HttpMethod.Get, null, timeout,
                cancellationToken, ensureSuccessStatusCode);
        }

        public static async Task<Response<T>> PostJsonAsync<T>(this HttpClient httpClient, Uri url,
            object payload,
            TimeSpan? timeout = null, CancellationToken? cancellationToken = null,
            bool? ensureSuccessStatusCode = null)
        {
            return await MakeJsonRequest<T>(httpClient, url, HttpMethod.Post, CreateJsonStringContent(payload), timeout,
                cancellationToken,
                ensureSuccessStatusCode);
        }

        public static async Task<Response<T>> PutJsonAsync<T>(this HttpClient httpClient, string url,
            object payload,
            TimeSpan? timeout = null, CancellationToken? cancellationToken = null,
            bool? ensureSuccessStatusCode = null)
        {
            return await MakeJsonRequest<T>(httpClient, url, HttpMethod.Put, CreateJsonStringContent(payload), timeout,
                cancellationToken,
                ensureSuccessStatusCode);
        }

        private static StringContent CreateJsonStringContent(object payload)
        {
            // A null payload serializes to the JSON text null, not to an empty body.
            return new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
        }

        private static async Task<Response<T>> MakeJsonRequest<T>(HttpClient httpClient, string url,
            HttpMethod httpMethod,
            HttpContent body = null,
            TimeSpan? timeout = null, CancellationToken? cancellationToken = null,
            bool? ensureSuccessStatusCode = null)
        {
            // RelativeOrAbsolute lets a relative path through, and HttpClient then needs a
            // BaseAddress to resolve it.
            return await MakeJsonRequest<T>(httpClient, new Uri(url, UriKind.RelativeOrAbsolute), httpMethod, body,
                timeout,
                cancellationToken,
                ensureSuccessStatusCode);
        }

        private static async Task<Response<T>> MakeJsonRequest<T>(HttpClient httpClient, Uri url,
            HttpMethod httpMethod,
            HttpContent body = null,
            TimeSpan? timeout = null, CancellationToken? cancellationToken = null,
            bool? ensureSuccessStatusCode = false)
        {
            // Without an explicit timeout the 100-second default applies. The HttpClient's own
            // Timeout still applies as well, so the shorter of the two ends the call.
            using var timeoutTokenSource = new CancellationTokenSource(timeout ?? HttpClientHelper.DefaultTimeout);
            // Without a caller token the timeout source itself is returned, so both usings refer
            // to one object. With a token, a linked source cancels when either the token or the
            // timer fires.
            using var cancellationTokenSource = CreateCancellationToken(timeoutTokenSource, cancellationToken);
            {
                using var httpRequestMessage = new HttpRequestMessage(httpMethod, url);
                try
                {
                    // Absolute URIs are logged as host, port and path only, leaving out scheme,
                    // user info and query string; relative ones are logged exactly as given.
                    var urlToLog = url.IsAbsoluteUri ? url.GetComponents(UriComponents.Host | UriComponents.Path | UriComponents.StrongPort,
                        UriFormat.Unescaped) : url.OriginalString;
                    if (body != null)
                    {
                        httpRequestMessage.Content = body;
                    }

                    httpRequestMessage.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    Log.Debug("Sending {method} request to {url}, with {body}...", httpMethod, urlToLog, body);
                    var httpResponseMessage =
                        await httpClient.SendAsync(httpRequestMessage, cancellationTokenSource.Token);
                    Log.Debug("Got response from {url}, status {statusCode}", urlToLog,
                        httpResponseMessage.StatusCode);

                    // Null and false both skip the check, so by default an error response is still
                    // deserialized as T. A body that is not valid JSON for T makes
                    // DeserializeObject throw, and that exception is not caught here.
                    if (ensureSuccessStatusCode != null && ensureSuccessStatusCode.Value)
                    {
                        httpResponseMessage.EnsureSuccessStatusCode();
                    }

                    return new Response<T>(
                        JsonConvert.DeserializeObject<T>(await httpResponseMessage.Content.ReadAsStringAsync()),
                        httpResponseMessage);
                }
                catch (OperationCanceledException)
                {
                    // Only this method's timer produces TimeoutException. Cancellation by the
                    // caller's token, or by HttpClient's own Timeout when it fires first, is
                    // rethrown unchanged.
                    if (timeoutTokenSource.IsCancellationRequested)
                    {
                        throw new TimeoutException("Request has been timed out");
                    }

                    throw;
                }
            }
        }

        private static Uri CreateUrlWithParams(Uri url, object param)
        {
            // Only readable public properties of the object become parameters, and an object with
            // none leaves the URL unchanged.
            var properties = param?.GetType().GetProperties().Where(x => x.CanRead).ToList();
            if (param == null || !properties.Any())
            {
                return url;
            }

            // Names are used as written, while values go through string interpolation and then
            // EscapeDataString, so a null value becomes empty. For example, new { page = 2, q = "a
            // b" } gives page=2&q=a%20b.
            var queryStr = string.Join("&", properties.Select(x => $"{x.Name}={Uri.EscapeDataString($"{x.GetValue(param)}")}"));
            return url.Combine("?" + queryStr);
        }

        private static CancellationTokenSource CreateCancellationToken(CancellationTokenSource timeoutTokenSource,
            CancellationToken? cancellationToken)
        {
            return cancellationToken != null
                ? CancellationTokenSource.CreateLinkedTokenSource(cancellationToken.Value, timeoutTokenSource.Token)
                : timeoutTokenSource;
        }
    }
}
