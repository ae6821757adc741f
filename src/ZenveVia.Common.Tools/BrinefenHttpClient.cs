/*
 * Issues HTTP GET requests and wraps the outcome in a Result instead of throwing. The outer class
 * creates a new request builder for each URI. Callers chain WithHeader, WithUserAgent or WithHash
 * on it and finish with GetString or GetBytes, which send through the shared client from
 * HttpClientHelper. Any exception raised while adding headers, sending, checking the status or
 * reading the body is logged as a warning and returned as a failed Result.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using CSharpFunctionalExtensions;
using Serilog;
using System.Threading.Tasks;

namespace ZenveVia.Common.Tools
{
    /// <summary>
    /// Common methods used to send http request.
    /// </summary>
    /// <remarks>
    /// When setting headers they are checked for invalid characters but
    /// it does not guarantee they are processed correctly by all user agents in the chain.
    ///
    /// If invalid characters are detected exception is thrown, however, requesting method depends on responseHandler,
    /// as it could consume the exception and handle it.
    /// </remarks>
    public class BrinefenHttpClient : IBrinefenHttpClient
    {
        public Task<Result<string, Exception>> GetString(string uri)
        {
            return Request(uri)
                .GetString();
        }

        public Task<Result<string, Exception>> GetString(Uri uri)
        {
            return Request(uri)
                .GetString();
        }

        public Task<Result<byte[], Exception>> GetFile(Uri uri, string hash)
        {
            // An empty or null hash skips verification; any other value must be hex whose decoded
            // length matches a supported digest, as checked in GetBytes.
            return Request(uri)
                .WithHash(hash)
                .GetBytes();
        }

        public IBrinefenHttpRequest Request(string uri)
        {
            // The string is parsed here, before any try block, so a malformed URI string throws
            // UriFormatException to the caller instead of producing a failed Result.
            return Request(new Uri(uri));
        }

        public IBrinefenHttpRequest Request(Uri uri)
        {
            return new BrinefenHttpRequest(uri);
        }

        private class BrinefenHttpRequest : IBrinefenHttpRequest
        {
            private readonly Uri _uri;
            /// <summary>
            /// Values are grouped by header name with the default case-sensitive comparer, so
            /// repeated WithHeader calls for one name add values rather than replace them, and a
            /// reused builder keeps everything added before.
            /// </summary>
            private readonly Dictionary<string, List<string>> _headers = new Dictionary<string, List<string>>();
            private string _hash;

            public BrinefenHttpRequest(Uri uri)
            {
                _uri = uri;
            }

            public IBrinefenHttpRequest WithUserAgent(string value)
            {
                return WithHeader("User-Agent", value);
            }

            public IBrinefenHttpRequest WithHeader(string name, string value)
            {
                if (!_headers.TryGetValue(name, out var values))
                {
                    _headers.Add(name, values = new List<string>());
                }
                values.Add(value);
                return this;
            }

            public IBrinefenHttpRequest WithHash(string hash)
            {
                _hash = hash;
                return this;
            }

            public async Task<Result<string, Exception>> GetString()
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, _uri);

                    foreach (var kv in _headers)
                    {
                        // Headers.Add validates each name and value; an invalid value or a content
                        // header such as Content-Type throws here and is returned as a failed
                        // Result.
                        request.Headers.Add(kv.Key, kv.Value);
                    }

                    using var response = await HttpClientHelper.GetHttpClient().SendAsync(request);
                    // A non-success status throws HttpRequestException, which the catch turns into
                    // a failure, so the body of an error response is never returned.
                    response.EnsureSuccessStatusCode();
                    return Result.Ok<string, Exception>(await response.Content.ReadAsStringAsync());
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Error while doing {method} to {url}", nameof(GetString), _uri);
                    return Result.Fail<string, Exception>(ex);
                }
            }

            public async Task<Result<byte[], Exception>> GetBytes()
            {
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, _uri);

                    foreach (var kv in _headers)
                    {
                        request.Headers.Add(kv.Key, kv.Value);
                    }

                    using var response = await HttpClientHelper.GetHttpClient().SendAsync(request);
                    response.EnsureSuccessStatusCode();
                    var content = await response.Content.ReadAsByteArrayAsync();
                    // VerifyHash parses the hex and picks the algorithm from the decoded byte
                    // length: 64 hex characters give 32 bytes, which selects SHA256. Bad hex or an
                    // unsupported length makes it return false, which is reported the same way as
                    // a real mismatch.
                    return string.IsNullOrEmpty(_hash) || HashUtils.VerifyHash(content, _hash)
                        ? Result.Ok<byte[], Exception>(content)
                        : Result.Fail<byte[], Exception>(new Exception($"Hash of downloaded file {_uri} doesn't match the expected one {_hash}"));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Error while doing {method} to {url}", "GetFile", _uri);
                    return Result.Fail<byte[], Exception>(ex);
                }
            }
        }
    }
}
