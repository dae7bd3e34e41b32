// Stand-in for the Windows Runtime HTTP stack (Windows.Web.Http and the Windows.Foundation,
// Windows.Storage.Streams and certificate types it uses), which only Windows has. It keeps the
// members the library calls and hands the real work on to System.Net.Http.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Security.Cryptography.Certificates;
using Windows.Storage.Streams;
using Windows.Web.Http.Headers;

namespace Windows.Foundation
{
    /// <summary>An operation that is awaited for its result, and can be cancelled.</summary>
    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        TaskAwaiter<TResult> GetAwaiter();
        void Cancel();
    }

    internal sealed class TaskOperation<TResult, TProgress> : IAsyncOperationWithProgress<TResult, TProgress>
    {
        private readonly Task<TResult> _task;
        private readonly CancellationTokenSource _cancellation;

        internal TaskOperation(Task<TResult> task, CancellationTokenSource cancellation = null)
        {
            _task = task;
            _cancellation = cancellation;
        }

        public TaskAwaiter<TResult> GetAwaiter()
        {
            return _task.GetAwaiter();
        }

        public void Cancel()
        {
            // Only operations built with a CancellationTokenSource can be cancelled; the content
            // reads of ReceivedContent pass none, so Cancel, and the token given to AsTask, leave
            // those reads running, whereas Windows Runtime operations stop on Cancel.
            _cancellation?.Cancel();
        }
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        /// <summary>Awaits the operation, cancelling it when the token is cancelled.</summary>
        public static async Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> source, CancellationToken cancellationToken)
        {
            using (cancellationToken.Register(source.Cancel))
            {
                return await source;
            }
        }
    }
}

namespace Windows.Storage.Streams
{
    public enum UnicodeEncoding
    {
        Utf8
    }

    public interface IBuffer
    {
        uint Length { get; }
    }

    internal sealed class ByteBuffer : IBuffer
    {
        internal readonly byte[] Bytes;

        internal ByteBuffer(byte[] bytes)
        {
            Bytes = bytes;
        }

        public uint Length => (uint)Bytes.Length;
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static Stream AsStream(this IBuffer source)
        {
            // Only buffers made by this stub convert: any other IBuffer fails the cast with
            // InvalidCastException, unlike the Windows Runtime extension, which takes any buffer.
            return new MemoryStream(((ByteBuffer)source).Bytes, false);
        }
    }
}

namespace Windows.Security.Cryptography.Certificates
{
    public enum ChainValidationResult
    {
        Untrusted,
        Expired,
        IncompleteChain,
        InvalidName
    }
}

namespace Windows.Web.Http.Headers
{
    public sealed class HttpMediaTypeHeaderValue
    {
        public HttpMediaTypeHeaderValue(string mediaType)
        {
            MediaType = mediaType;
        }

        public string MediaType { get; }
    }

    public sealed class HttpContentHeaderCollection
    {
        private readonly System.Net.Http.Headers.HttpContentHeaders _headers;

        internal HttpContentHeaderCollection(System.Net.Http.Headers.HttpContentHeaders headers)
        {
            _headers = headers;
        }

        public HttpMediaTypeHeaderValue ContentType
        {
            get => _headers.ContentType == null ? null : new HttpMediaTypeHeaderValue(_headers.ContentType.MediaType);
            set => _headers.ContentType = value == null ? null : new System.Net.Http.Headers.MediaTypeHeaderValue(value.MediaType);
        }
    }

    public sealed class HttpRequestHeaderCollection
    {
        private readonly System.Net.Http.Headers.HttpRequestHeaders _headers;

        internal HttpRequestHeaderCollection(System.Net.Http.Headers.HttpRequestHeaders headers)
        {
            _headers = headers;
        }

        public DateTimeOffset? IfModifiedSince
        {
            get => _headers.IfModifiedSince;
            set => _headers.IfModifiedSince = value;
        }

        public void Add(string name, string value)
        {
            _headers.Add(name, value);
        }

        public bool TryAdd(string name, string value)
        {
            return _headers.TryAddWithoutValidation(name, value);
        }
    }
}

namespace Windows.Web.Http
{
    public enum HttpStatusCode
    {
        Ok = 200
    }

    public enum HttpVersion
    {
        Http11,
        Http20
    }

    public struct HttpProgress
    {
    }

    public sealed class HttpCookie
    {
        public HttpCookie(string name, string domain, string path)
        {
            Name = name;
            Domain = domain;
            Path = path;
        }

        public string Name { get; }
        public string Domain { get; }
        public string Path { get; }
        public string Value { get; set; }
    }

    /// <summary>The cookies a filter sends and keeps, over a System.Net.CookieContainer.</summary>
    public sealed class HttpCookieManager
    {
        internal readonly CookieContainer Container = new CookieContainer();

        public void SetCookie(HttpCookie cookie)
        {
            Container.Add(new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain));
        }
    }

    public interface IHttpContent
    {
        IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync();
        IAsyncOperationWithProgress<IBuffer, ulong> ReadAsBufferAsync();
    }

    internal sealed class ReceivedContent : IHttpContent
    {
        private readonly System.Net.Http.HttpContent _content;

        internal ReceivedContent(System.Net.Http.HttpContent content)
        {
            _content = content;
        }

        public IAsyncOperationWithProgress<string, ulong> ReadAsStringAsync()
        {
            return new TaskOperation<string, ulong>(_content.ReadAsStringAsync());
        }

        public IAsyncOperationWithProgress<IBuffer, ulong> ReadAsBufferAsync()
        {
            return new TaskOperation<IBuffer, ulong>(ReadBufferAsync());
        }

        private async Task<IBuffer> ReadBufferAsync()
        {
            return new ByteBuffer(await _content.ReadAsByteArrayAsync());
        }
    }

    public sealed class HttpStringContent
    {
        internal readonly System.Net.Http.StringContent Content;

        public HttpStringContent(string content, UnicodeEncoding encoding)
        {
            Content = new System.Net.Http.StringContent(content, System.Text.Encoding.UTF8);
            Headers = new HttpContentHeaderCollection(Content.Headers);
        }

        public HttpContentHeaderCollection Headers { get; }
    }

    public sealed class HttpRequestMessage
    {
        internal HttpRequestMessage(Uri requestUri)
        {
            RequestUri = requestUri;
        }

        public Uri RequestUri { get; }
    }

    public sealed class HttpResponseMessage
    {
        private readonly System.Net.Http.HttpResponseMessage _response;

        internal HttpResponseMessage(System.Net.Http.HttpResponseMessage response)
        {
            _response = response;
            Content = new ReceivedContent(response.Content);
            // A flat list with each header's values joined by commas, where Windows offers an
            // HttpResponseHeaderCollection dictionary with typed members; only these response
            // headers are copied, not the content headers.
            Headers = response.Headers.Select(h => new KeyValuePair<string, string>(h.Key, string.Join(",", h.Value))).ToList();
            // After redirects System.Net.Http leaves the final address on its request.
            RequestMessage = new HttpRequestMessage(response.RequestMessage?.RequestUri);
        }

        public HttpStatusCode StatusCode => (HttpStatusCode)(int)_response.StatusCode;
        public bool IsSuccessStatusCode => _response.IsSuccessStatusCode;
        public IHttpContent Content { get; }
        public IReadOnlyList<KeyValuePair<string, string>> Headers { get; }
        public HttpRequestMessage RequestMessage { get; }
    }

    /// <summary>
    /// Sends through a System.Net.Http client built from the filter. A transport failure throws at
    /// the await, as on Windows.
    /// </summary>
    public sealed class HttpClient : IDisposable
    {
        private readonly System.Net.Http.HttpClient _client;

        public HttpClient(Filters.HttpBaseProtocolFilter filter)
        {
            _client = new System.Net.Http.HttpClient(filter.CreateHandler(), true)
            {
                DefaultRequestVersion = filter.MaxVersion == HttpVersion.Http20 ? System.Net.HttpVersion.Version20 : System.Net.HttpVersion.Version11
            };
            DefaultRequestHeaders = new HttpRequestHeaderCollection(_client.DefaultRequestHeaders);
        }

        public HttpRequestHeaderCollection DefaultRequestHeaders { get; }

        public IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> GetAsync(Uri uri)
        {
            return Wrap(token => _client.GetAsync(uri, token));
        }

        public IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> PostAsync(Uri uri, HttpStringContent content)
        {
            return Wrap(token => _client.PostAsync(uri, content.Content, token));
        }

        public IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> DeleteAsync(Uri uri)
        {
            return Wrap(token => _client.DeleteAsync(uri, token));
        }

        public void Dispose()
        {
            _client.Dispose();
        }

        private static IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress> Wrap(Func<CancellationToken, Task<System.Net.Http.HttpResponseMessage>> send)
        {
            var cancellation = new CancellationTokenSource();
            return new TaskOperation<HttpResponseMessage, HttpProgress>(ReceiveAsync(send(cancellation.Token)), cancellation);
        }

        private static async Task<HttpResponseMessage> ReceiveAsync(Task<System.Net.Http.HttpResponseMessage> send)
        {
            return new HttpResponseMessage(await send);
        }
    }
}

namespace Windows.Web.Http.Filters
{
    /// <summary>
    /// Settings of the Windows HTTP stack: its cookies, the highest HTTP version, and the server
    /// certificate errors to accept. It follows redirects, decompresses gzip and deflate and uses
    /// the system proxy (System.Net.Http.HttpClient.DefaultProxy).
    /// </summary>
    public sealed class HttpBaseProtocolFilter
    {
        public HttpVersion MaxVersion { get; set; } = HttpVersion.Http20;
        public IList<ChainValidationResult> IgnorableServerCertificateErrors { get; } = new List<ChainValidationResult>();
        public HttpCookieManager CookieManager { get; } = new HttpCookieManager();

        internal System.Net.Http.HttpClientHandler CreateHandler()
        {
            // The proxy is whatever System.Net.Http.HttpClient.DefaultProxy holds when a client is
            // built from this filter, so changing that property affects only clients built
            // afterwards; Windows takes the proxy from the system settings instead.
            return new System.Net.Http.HttpClientHandler
            {
                CookieContainer = CookieManager.Container,
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                Proxy = System.Net.Http.HttpClient.DefaultProxy,
                ServerCertificateCustomValidationCallback = AcceptCertificate
            };
        }

        /// <summary>Accepts a certificate when each of its errors is listed as ignorable.</summary>
        private bool AcceptCertificate(System.Net.Http.HttpRequestMessage request, X509Certificate2 certificate, X509Chain chain, SslPolicyErrors errors)
        {
            if ((errors & SslPolicyErrors.RemoteCertificateNotAvailable) != 0)
                return false;
            if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0 && !IgnorableServerCertificateErrors.Contains(ChainValidationResult.InvalidName))
                return false;
            // Chain statuses other than an untrusted root, a time outside the validity period and
            // a partial chain map to null, so a chain carrying any other status, such as a
            // revocation, is refused whatever the list holds; Windows has ChainValidationResult
            // values of its own for more of these errors.
            if ((errors & SslPolicyErrors.RemoteCertificateChainErrors) != 0)
                return chain.ChainStatus.All(s => ToChainValidationResult(s.Status) is ChainValidationResult result && IgnorableServerCertificateErrors.Contains(result));
            return true;
        }

        private static ChainValidationResult? ToChainValidationResult(X509ChainStatusFlags status)
        {
            switch (status)
            {
                case X509ChainStatusFlags.UntrustedRoot:
                    return ChainValidationResult.Untrusted;
                case X509ChainStatusFlags.NotTimeValid:
                    return ChainValidationResult.Expired;
                case X509ChainStatusFlags.PartialChain:
                    return ChainValidationResult.IncompleteChain;
                default:
                    return null;
            }
        }
    }
}
