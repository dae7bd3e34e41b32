/*
 * Sends GET, POST and DELETE API requests over one of two HTTP stacks: Windows.Web.Http when no
 * proxy server is configured, and System.Net.Http when one is. SendApiRequestAsync and
 * SendApiRequestSync pick the verb method, and that method builds a client, adds cookies and
 * default headers only for hosts in the domain list, then runs the call through a retry loop
 * (SendRequest or SendRequest2). The result, which may be null, goes to the caller's
 * IResponseHandler. The cookie string, its parsed map, the proxy settings and the domain list are
 * static, so every request reads them on whichever thread runs it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Security.Cryptography.Certificates;
using Windows.Storage.Streams;
using Windows.Web.Http;
using Windows.Web.Http.Filters;
using Windows.Web.Http.Headers;
using VoipLiteTransport.Services;
using VoipLiteUtilities.LogUtil;

namespace VoipLiteUtilities.Models.Network
{
    /// <summary>
    /// Holds process-wide cookie and proxy settings and the request pipeline, so any change to
    /// Cookie or ProxyInfomation affects every request started afterwards.
    /// </summary>
    public static class HttpRequest
    {
        /// <summary>
        /// Starts as a new ProxyInfo rather than null, and ProxyInfomation can still be set to
        /// null. Requests use the proxy path only when ProxyServer is non-empty.
        /// </summary>
        private static ProxyInfo? _proxyInfomation = new ProxyInfo();
        /// <summary>
        /// Name-to-value map rebuilt from scratch each time Cookie is set. It is used only by
        /// GetCookieValue, because requests re-parse the raw _cookie string.
        /// </summary>
        private static Dictionary<string, string> _cookies = new Dictionary<string, string>();
        /// <summary>
        /// Raw "name=value; name2=value2" string, sent as cookies on requests to hosts in the
        /// domain list.
        /// </summary>
        private static string _cookie;
        /// <summary>
        /// Hosts that may receive cookies and the app's default headers. ShouldSkipCookie accepts
        /// an exact match or any subdomain of these entries.
        /// </summary>
        private static List<string> _domainWhiteList = new List<string>()
        {
            "alpha-corp.example",
            "messenger.example",
            "messenger-net.example",
            "gov-messenger.example",
        };
        public static ProxyInfo? ProxyInfomation
        {
            get => _proxyInfomation;
            set => _proxyInfomation = value;
        }

        /// <summary>
        /// Setting this stores the raw string and refills _cookies. A null or empty value leaves
        /// the map empty.
        /// </summary>
        public static  string Cookie
        {
            get => _cookie;
            set
            {
                _cookie = value;
                _cookies.Clear();
                if (!string.IsNullOrEmpty(_cookie))
                {
                    // Splits on ';' and drops empty pieces. "a=1; b=2" gives "a=1" and " b=2",
                    // which are trimmed below to a→"1" and b→"2".
                    var cookies = _cookie.Trim().Split(';',StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in cookies)
                    {
                        if (!string.IsNullOrEmpty(item))
                        {
                            int index = item.IndexOf("=");
                            // A piece with no '=' (index -1) or with '=' first (index 0, empty
                            // name) is skipped. The container builders below only skip the first
                            // case.
                            if (index > 0)
                            {
                                var name = item.Substring(0, index).Trim();
                                // Splits at the first '=', so "t=x=y" gives name "t" and value
                                // "x=y". A repeated name keeps its last value.
                                var cookieValue = item.Substring(index+1).Trim();
                                _cookies[name] = cookieValue;
                            }
                        }
                    }
                }
                else
                {
                    _cookies.Clear();
                }
            }
        }

        /// <summary>
        /// Looks a value up in the parsed map and returns an empty string, never null, when the
        /// name is absent.
        /// </summary>
        public static string GetCookieValue(string key)
        {
            if (_cookies.ContainsKey(key)) return _cookies[key];
            return "";
        }

        /// <summary>
        /// Sends a plain GET and returns the request URI attached to the response. It adds no
        /// cookies, app headers or proxy, and it does not ignore certificate errors. It returns
        /// null for an empty or invalid URI or when every attempt fails.
        /// </summary>
        public static async Task<Uri> RequestGetUri(string uri, int maxRetries = 5, int timeout = 10000)
        {
            if (string.IsNullOrEmpty(uri))
            {
                Logger.Write(LogLevel.ERROR, "RequestGetUri: uri is null");
                return null;
            }
            // Accepts only absolute URIs with the http or https scheme. A relative path or, for
            // example, an ftp URI is logged and rejected before any client is built.
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri appUri)
           || (appUri.Scheme != Uri.UriSchemeHttp && appUri.Scheme != Uri.UriSchemeHttps))
            {
                Logger.Write(LogLevel.ERROR, "RequestGetUri: invalid uri "+uri);
                return null;
            }
            // Caps negotiation at HTTP/2. The filter belongs to this client alone and is released
            // when the using block disposes the client.
            HttpBaseProtocolFilter filter = new HttpBaseProtocolFilter();
            filter.MaxVersion = Windows.Web.Http.HttpVersion.Http20;
            using (HttpClient client = new HttpClient(filter))
            {
                var response = await SendRequest(() => client.GetAsync(new Uri(uri)), uri, maxRetries, timeout);
                // response is null when SendRequest ran out of attempts, and the null-conditional
                // chain then yields null.
                return response?.RequestMessage?.RequestUri;
            }
        }
        /// <summary>
        /// Returns at once, before the request runs. The outcome reaches the caller only through
        /// responseHandler, which receives a null response when every attempt fails.
        /// </summary>
        public static void SendApiRequestAsync(HttpHead header, IResponseHandler responseHandler, int maxRetries = 5, int timeout = 10000)
        {
            Logger.Write(LogLevel.DEBUG, "HttpRequest SendApiRequestAsync");
            // Runs the whole pipeline on the thread pool. The task is not kept, so nothing here
            // waits on it or reads its exceptions.
            Task.Run(async () =>
            {
                // With no proxy server set, the request uses the Windows.Web.Http methods, which
                // report through OnResponse. A verb type other than these three sends nothing and
                // never calls the handler.
                if (string.IsNullOrEmpty(ProxyInfomation?.ProxyServer))
                {
                    switch (header.VerbType)
                    {
                        case HttpHead.VerbTypes.VERB_TYPE_GET:
                            await GetRequest(header, responseHandler, maxRetries, timeout);
                            break;
                        case HttpHead.VerbTypes.VERB_TYPE_POST:
                            await PostRequest(header, responseHandler, maxRetries, timeout);
                            break;
                        case HttpHead.VerbTypes.VERB_TYPE_DELETE:
                            await DeleteRequest(header, responseHandler, maxRetries, timeout);
                            break;
                    }
                }
                else
                {
                    // With a proxy server set, the request uses the System.Net.Http methods,
                    // because only HttpClientHandler is given a proxy here. These report through
                    // OnResponse2.
                    switch (header.VerbType)
                    {
                        case HttpHead.VerbTypes.VERB_TYPE_GET:
                            await GetRequest2(header, responseHandler, maxRetries, timeout);
                            break;
                        case HttpHead.VerbTypes.VERB_TYPE_POST:
                            await PostRequest2(header, responseHandler, maxRetries, timeout);
                            break;
                        case HttpHead.VerbTypes.VERB_TYPE_DELETE:
                            await DeleteRequest2(header, responseHandler, maxRetries, timeout);
                            break;
                    }
                }
            });
        }
        /// <summary>
        /// Same dispatch as SendApiRequestAsync, but the caller's thread blocks until the request
        /// and the handler callback have finished.
        /// </summary>
        public static void SendApiRequestSync(HttpHead header, IResponseHandler responseHandler, int maxRetries = 5, int timeout = 10000)
        {
            Logger.Write(LogLevel.DEBUG, "HttpRequest SendApiRequestSync");
            Task.Run( async () =>
            {
                if (string.IsNullOrEmpty(ProxyInfomation?.ProxyServer))
                {
                    switch (header.VerbType)
                    {
                        case HttpHead.VerbTypes.VERB_TYPE_GET:
                            await GetRequest(header, responseHandler, maxRetries, timeout);
                            break;
                        case HttpHead.VerbTypes.VERB_TYPE_POST:
                            await PostRequest(header, responseHandler, maxRetries, timeout);
                            break;
                        case HttpHead.VerbTypes.VERB_TYPE_DELETE:
                            await DeleteRequest(header, responseHandler, maxRetries, timeout);
                            break;
                    }
                }
                else
                {
                    switch (header.VerbType)
                    {
                        case HttpHead.VerbTypes.VERB_TYPE_GET:
                            await GetRequest2(header, responseHandler, maxRetries, timeout);
                            break;
                        case HttpHead.VerbTypes.VERB_TYPE_POST:
                            await PostRequest2(header, responseHandler, maxRetries, timeout);
                            break;
                        case HttpHead.VerbTypes.VERB_TYPE_DELETE:
                            await DeleteRequest2(header, responseHandler, maxRetries, timeout);
                            break;
                    }
                }
            }).Wait();
        }
        /// <summary>
        /// Returns whether the host is outside the domain list. When it is inside and Cookie is
        /// non-empty, the cookies are written into the filter's cookie manager before the client is
        /// built.
        /// </summary>
        private static bool PrepareCookies(HttpHead header, ref HttpCookieManager cookieManager)
        {
            var skipCookie = ShouldSkipCookie(header);
            if (!skipCookie)
            {
                if (!string.IsNullOrEmpty(Cookie))
                {
                    CreateCookieContainer(header.Uri, Cookie, ref cookieManager);
                }
            }
            return skipCookie;
        }
        /// <summary>
        /// Fills the System.Net.Http client's default headers. Because these are default headers,
        /// they are sent on every retry of this client's request.
        /// </summary>
        private static void PrepareHeader2(ref System.Net.Http.HttpClient client, HttpHead header)
        {
            client.DefaultRequestHeaders.Add("host", header.Host);
            if (!string.IsNullOrEmpty(LiteAppEnv.UserAgent))
                client.DefaultRequestHeaders.TryAddWithoutValidation("user-agent", LiteAppEnv.UserAgent);
            // Only hosts in the domain list receive the device, request-id, API-version and
            // encoding headers.
            if (!ShouldSkipCookie(header))
            {
                if (!string.IsNullOrEmpty(LiteAppEnv.DeviceLanguage))
                    client.DefaultRequestHeaders.Add("device-language", LiteAppEnv.DeviceLanguage);
                client.DefaultRequestHeaders.Add("x-request-id", header.RequestID);
                if (!string.IsNullOrEmpty(LiteAppEnv.ApiVersion))
                    client.DefaultRequestHeaders.Add("x-ocn", LiteAppEnv.ApiVersion);
                else
                    Logger.Write(LogLevel.ERROR, "ApiVersion x-ocn is invalid");
                client.DefaultRequestHeaders.Add("accept-encoding", "gzip");
                client.DefaultRequestHeaders.Add("charsets", "utf-8");
            }
            // Each AppendHeaders pair is added as a header name and value after the defaults.
            if (header.AppendHeaders != null)
            {
                foreach (var tuple in header.AppendHeaders)
                    client.DefaultRequestHeaders.Add(tuple.Item1, tuple.Item2);
            }
            // Sends the current local time as If-Modified-Since on every request.
            client.DefaultRequestHeaders.IfModifiedSince = DateTime.Now;
        }

        /// <summary>
        /// Windows.Web.Http counterpart of PrepareHeader2, adding the same headers under the same
        /// host rule.
        /// </summary>
        private static void PrepareHeader(ref HttpClient client, HttpHead header)
        {
            client.DefaultRequestHeaders.Add("host", header.Host);
            if (!string.IsNullOrEmpty(LiteAppEnv.UserAgent))
                client.DefaultRequestHeaders.TryAdd("user-agent", LiteAppEnv.UserAgent);
            if (!ShouldSkipCookie(header))
            {
                if (!string.IsNullOrEmpty(LiteAppEnv.DeviceLanguage))
                    client.DefaultRequestHeaders.Add("device-language", LiteAppEnv.DeviceLanguage);
                client.DefaultRequestHeaders.Add("x-request-id", header.RequestID);
                if (!string.IsNullOrEmpty(LiteAppEnv.ApiVersion))
                    client.DefaultRequestHeaders.Add("x-ocn", LiteAppEnv.ApiVersion);
                else
                    Logger.Write(LogLevel.ERROR, "ApiVersion x-ocn is invalid");
                client.DefaultRequestHeaders.Add("accept-encoding", "gzip");
                client.DefaultRequestHeaders.Add("charsets", "utf-8");
            }
            if (header.AppendHeaders != null)
            {
                foreach (var tuple in header.AppendHeaders)
                    client.DefaultRequestHeaders.Add(tuple.Item1, tuple.Item2);
            }
            client.DefaultRequestHeaders.IfModifiedSince = DateTime.Now;
        }

        /// <summary>
        /// GET over Windows.Web.Http. The order is filter, then cookies, then client, then headers,
        /// then send, and cookies must sit in the filter's manager before the client is created
        /// over that filter.
        /// </summary>
        private static async Task GetRequest(HttpHead header, IResponseHandler responseHandler, int maxRetries, int timeout)
        {
            Logger.Write(LogLevel.DEBUG, "HttpRequest GetRequest");
            HttpBaseProtocolFilter filter = new HttpBaseProtocolFilter();
            // In alpha or stage environments, untrusted, wrongly named, expired and
            // incomplete-chain certificates do not fail the connection.
            if (LiteAppEnv.IsEnvAlpha() || LiteAppEnv.IsEnvStage())
            {
                filter.IgnorableServerCertificateErrors.Add(ChainValidationResult.Untrusted);
                filter.IgnorableServerCertificateErrors.Add(ChainValidationResult.InvalidName);
                filter.IgnorableServerCertificateErrors.Add(ChainValidationResult.Expired);// Expired certificate and signed to unknown certificate
                filter.IgnorableServerCertificateErrors.Add(ChainValidationResult.IncompleteChain);
            }
            filter.MaxVersion = Windows.Web.Http.HttpVersion.Http20;
            var cookieManager = filter.CookieManager;
            var skipCookie = PrepareCookies(header, ref cookieManager);
            HttpClient client = new HttpClient(filter);
            // For a host outside the domain list, PrepareHeader is not called at all. The request
            // then carries none of the header, user-agent or AppendHeaders entries set there.
            if (!skipCookie)
                PrepareHeader(ref client, header);
            // The lambda calls GetAsync again on each attempt, and timeout is the per-attempt
            // cancellation in milliseconds.
            var response = await SendRequest(() => client.GetAsync(header.Uri), header.Uri?.ToString(), maxRetries, timeout);
            // The handler is called even when response is null after failed attempts. The client
            // is disposed only after OnResponse returns.
            responseHandler?.OnResponse(header, response);
            client.Dispose();
        }

        /// <summary>
        /// GET over System.Net.Http with the configured proxy. The flow mirrors GetRequest but uses
        /// a handler in place of the filter.
        /// </summary>
        private static async Task GetRequest2(HttpHead header, IResponseHandler responseHandler, int maxRetries, int timeout)
        {
            Logger.Write(LogLevel.DEBUG, "HttpRequest GetRequest2");
            // Accepts gzip and deflate responses and decompresses them transparently, and limits
            // the TLS version to 1.2.
            var handler = new System.Net.Http.HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12
            };
            // In alpha or stage, the callback accepts every server certificate and logs a warning
            // whenever the platform reported policy errors.
            if (LiteAppEnv.IsEnvAlpha() || LiteAppEnv.IsEnvStage())
            {
                // Bypass SSL certificate validation errors
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                {
                    if (errors != System.Net.Security.SslPolicyErrors.None)
                    {
                        Logger.Write(LogLevel.WARN, $"GetRequest2: SSL validation error bypassed for {header.Uri}: {errors}");
                    }
                    return true; // Bypass SSL certificate validation errors
                };
            }
            // Cookies and proxy must be set on the handler before the client is created over it.
            var skipCookie = PrepareCookies2(header, ref handler);
            PrepareProxy(ref handler);

            // Passing true makes the client own the handler, so client.Dispose also disposes the
            // handler.
            var client = new System.Net.Http.HttpClient(handler, true);
            // Applies timeout to each send. Expiry surfaces as TaskCanceledException, which
            // SendRequest2 logs as a timeout and retries.
            client.Timeout = TimeSpan.FromMilliseconds(timeout);
            if (!skipCookie)
                PrepareHeader2(ref client, header);

            // SendRequest2 uses timeout only in its log text, because the limit itself comes from
            // client.Timeout above.
            var response = await SendRequest2(() => client.GetAsync(header.Uri), header.Uri?.ToString(), maxRetries, timeout);
            responseHandler?.OnResponse2(header, response);
            client.Dispose();
        }

        /// <summary>
        /// Returns the skip flag like PrepareCookies. If no container could be built, the handler
        /// keeps its own default container.
        /// </summary>
        private static bool PrepareCookies2(HttpHead header, ref System.Net.Http.HttpClientHandler handler)
        {
            var skipCookie = ShouldSkipCookie(header);
            if (!skipCookie)
            {
                if (!string.IsNullOrEmpty(Cookie))
                {
                    var cookies = CreateCookieContainer2(header.Uri, Cookie);
                    if(cookies != null)
                    {
                        handler.CookieContainer = cookies;
                    }
                }
            }
            return skipCookie;
        }

        /// <summary>
        /// Builds a WebProxy from ProxyInfomation. Any failure is logged and leaves handler.Proxy
        /// unchanged, so the request still goes ahead.
        /// </summary>
        private static void PrepareProxy(ref System.Net.Http.HttpClientHandler handler)
        {
            if (!string.IsNullOrEmpty(ProxyInfomation?.ProxyServer))
            {
                try
                {
                    var uriStr = ProxyInfomation.Value.ProxyServer;
                    switch (ProxyInfomation?.ProxyType)
                    {
                        case ProxyInfo.ProxyTypeEnum.HTTP:
                            if (!(uriStr.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                                uriStr.StartsWith("https://", StringComparison.OrdinalIgnoreCase)))
                            {
                                uriStr = "http://" + uriStr;
                            }
                            break;
                        case ProxyInfo.ProxyTypeEnum.SOCKS5:
                            if (!uriStr.StartsWith("socks5://", StringComparison.OrdinalIgnoreCase))
                            {
                                uriStr = "socks5://" + uriStr;
                            }
                            break;
                    }

                    // A string that still is not an absolute URI is logged, and the method returns
                    // without setting a proxy.
                    if (!Uri.TryCreate(uriStr, UriKind.Absolute, out Uri appUri))
                    {
                        Logger.Write(LogLevel.ERROR, "PrepareProxy: invalid uri " + uriStr);
                        return;
                    }

                    var proxy = new WebProxy
                    {
                        Address = new Uri(uriStr),
                        BypassProxyOnLocal = false,
                        UseDefaultCredentials = false,
                    };
                    // Credentials are attached only when both user name and password are
                    // non-empty. Otherwise the proxy is used without credentials, since default
                    // credentials are off.
                    if (!string.IsNullOrEmpty(ProxyInfomation?.UserName) && !string.IsNullOrEmpty(ProxyInfomation?.Password))
                    {
                        proxy.Credentials = new NetworkCredential(ProxyInfomation?.UserName, ProxyInfomation?.Password);
                    }
                    handler.Proxy = proxy;
                }
                catch (Exception e)
                {
                    // Catches failures from building the proxy, such as a bad address, so a broken
                    // proxy setting cannot abort the request.
                    Logger.Write(LogLevel.ERROR, $"PrepareProxy Exception: {e},  uri: {ProxyInfomation?.ProxyServer}");
                }
            }
        }

        /// <summary>
        /// POST over Windows.Web.Http. It follows GetRequest but sends header.PayLoad as a JSON
        /// body.
        /// </summary>
        private static async Task PostRequest(HttpHead header, IResponseHandler responseHandler, int maxRetries, int timeout)
        {
            Logger.Write(LogLevel.DEBUG, $"HttpRequest PostRequest {header.Uri}");
            HttpBaseProtocolFilter filter = new HttpBaseProtocolFilter();
            if (LiteAppEnv.IsEnvAlpha() || LiteAppEnv.IsEnvStage())
            {
                filter.IgnorableServerCertificateErrors.Add(ChainValidationResult.Untrusted);
                filter.IgnorableServerCertificateErrors.Add(ChainValidationResult.InvalidName);
                filter.IgnorableServerCertificateErrors.Add(ChainValidationResult.Expired);// Expired certificate and signed to unknown certificate
                filter.IgnorableServerCertificateErrors.Add(ChainValidationResult.IncompleteChain);
            }
            filter.MaxVersion = Windows.Web.Http.HttpVersion.Http20;
            var cookieManager = filter.CookieManager;
            var skipCookie = PrepareCookies(header, ref cookieManager);

            HttpClient client = new HttpClient(filter);

            if (!skipCookie)
                PrepareHeader(ref client, header);
            // IncludeFields makes public fields of the payload serialize as well as properties. A
            // null payload serializes as "null".
            var json = JsonSerializer.Serialize(header.PayLoad, new JsonSerializerOptions { IncludeFields = true });
            // The body is UTF-8, and the content type is then replaced with a plain
            // application/json value.
            var httpContent = new HttpStringContent(json, Windows.Storage.Streams.UnicodeEncoding.Utf8);
            httpContent.Headers.ContentType = new HttpMediaTypeHeaderValue("application/json");

            // The same content object is passed to PostAsync on each attempt.
            var response = await SendRequest(() => client.PostAsync(header.Uri, httpContent), header.Uri?.ToString(), maxRetries, timeout);
            responseHandler?.OnResponse(header, response);
            client.Dispose();
        }

        /// <summary>
        /// POST over System.Net.Http with the configured proxy. It builds the same JSON body as
        /// PostRequest, sent as UTF-8 with the application/json media type.
        /// </summary>
        private static async Task PostRequest2(HttpHead header, IResponseHandler responseHandler, int maxRetries, int timeout)
        {
            Logger.Write(LogLevel.DEBUG, "HttpRequest PostRequest2");
            var handler = new System.Net.Http.HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12
            };
            if (LiteAppEnv.IsEnvAlpha() || LiteAppEnv.IsEnvStage())
            {
                // Bypass SSL certificate validation errors
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                {
                    if (errors != System.Net.Security.SslPolicyErrors.None)
                    {
                        Logger.Write(LogLevel.WARN, $"PostRequest2: SSL validation error bypassed for {header.Uri}: {errors}");
                    }
                    return true; // Bypass SSL certificate validation errors
                };
            }
            var skipCookie = PrepareCookies2(header, ref handler);
            PrepareProxy(ref handler);

            var client = new System.Net.Http.HttpClient(handler, true);
            client.Timeout = TimeSpan.FromMilliseconds(timeout);
            if (!skipCookie)
                PrepareHeader2(ref client, header);

            var json = JsonSerializer.Serialize(header.PayLoad, new JsonSerializerOptions { IncludeFields = true });
            var payLoad = new System.Net.Http.StringContent(json, System.Text.Encoding.UTF8, "application/json");

            var response = await SendRequest2(() => client.PostAsync(header.Uri, payLoad), header.Uri?.ToString(), maxRetries, timeout);
            responseHandler?.OnResponse2(header, response);
            client.Dispose();
        }

        /// <summary>
        /// Parses the cookie string into a container bound to address. It returns null for a null
        /// address or empty string, which PrepareCookies2 treats as having no cookies to set.
        /// </summary>
        private static System.Net.CookieContainer CreateCookieContainer2(System.Uri address, string cookie)
        {
            if (address == null || string.IsNullOrEmpty(cookie))
            {
                return null;
            }

            var cookieContainer = new System.Net.CookieContainer();
            var kvArray = cookie.Trim().Split(';',StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in kvArray)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    int index = item.IndexOf("=");
                    // Pieces without '=' are skipped. A piece like "=x" passes and produces an
                    // empty cookie name.
                    if (index < 0) continue;
                    var name = item.Substring(0, index).Trim();
                    var value = item.Substring(index+1).Trim();
                    var newCookie = new System.Net.Cookie(name, value);
                    // Adding with the request URI scopes each cookie to that URI's host.
                    cookieContainer.Add(address, newCookie);
                }
            }

            return cookieContainer;
        }

        /// <summary>
        /// Windows.Web.Http counterpart of CreateCookieContainer2, writing straight into the
        /// filter's cookie manager.
        /// </summary>
        private static void CreateCookieContainer(System.Uri address, string cookie, ref HttpCookieManager cookieManager)
        {
            if (address == null || string.IsNullOrEmpty(cookie))
            {
                return;
            }
            var kvArray = cookie.Trim().Split(';',StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in kvArray)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    int index = item.IndexOf("=");
                    if (index < 0) continue;
                    var name = item.Substring(0, index).Trim();
                    var value = item.Substring(index+1).Trim();
                    var newCookie = new HttpCookie(name, address.Host, address.AbsolutePath);
                    newCookie.Value = value;
                    cookieManager.SetCookie(newCookie);
                }
            }
        }
        /// <summary>
        /// Parses a cookie string into a collection with no domain set. An empty or null string
        /// gives an empty collection, never null.
        /// </summary>
        public static System.Net.CookieCollection CreateCookieCollection(string cookie)
        {
            var cookieCollection= new System.Net.CookieCollection();
            if(string.IsNullOrEmpty(cookie))
            {
                return cookieCollection;
            }
            var kvArray= cookie.Trim().Split(';',StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in kvArray)
            {
                if (!string.IsNullOrEmpty(item))
                {
                    int index = item.IndexOf("=");
                    if (index < 0) continue;
                    var name = item.Substring(0, index).Trim();
                    var value = item.Substring(index+1).Trim();
                    var newCookie = new System.Net.Cookie(name, value);
                    cookieCollection.Add(newCookie);
                }
            }

            return cookieCollection;
        }
        /// <summary>
        /// Returns false only for hosts in the domain list, so only those receive cookies and app
        /// headers. An empty host is skipped.
        /// </summary>
        private static bool ShouldSkipCookie(HttpHead header)
        {
            string host = header.Host;
            if (string.IsNullOrEmpty(host)) return true;
            // Case-sensitive match. With "d.example" listed, "d.example" and "api.d.example" pass,
            // while "xd.example" fails because the suffix must start with a dot.
            if(_domainWhiteList.Any(domain => host == domain || host.EndsWith("." + domain))) return false;
            return true;//Skip cookies for all other domains
        }

        /// <summary>
        /// Retry loop for Windows.Web.Http. It returns the first response that completes, whatever
        /// its status code, or null when all attempts fail or maxRetries is below 1.
        /// </summary>
        private static async Task<HttpResponseMessage> SendRequest(Func<IAsyncOperationWithProgress<HttpResponseMessage, HttpProgress>> sendRequest,string uri,int maxRetries = 5, int timeout = 5000)
        {
            HttpResponseMessage response = null;
            int attempt = 1;
            // With the callers' defaults of 5 attempts and 10000 ms, a request that keeps timing
            // out takes about 5 × (10 s + 1 s) = 55 s before null is returned.
            while (attempt <= maxRetries)
            {
                try
                {
                    // Each attempt gets a fresh token that cancels the operation after timeout
                    // milliseconds, and the using declaration releases it at the end of the
                    // attempt.
                    using var cancellation = new CancellationTokenSource(timeout);
                    response = await sendRequest().AsTask(cancellation.Token);
                    // Any completed response ends the loop, so 4xx and 5xx responses are not
                    // retried.
                    break;
                }
                catch (TaskCanceledException)
                {
                    Logger.Write(LogLevel.ERROR, $"SendRequest timeout: {timeout},  uri: {uri}, tryCount: {attempt}");
                }
                catch (Exception e)
                {
                    Logger.Write(LogLevel.ERROR, $"SendRequest Exception: {e},  uri: {uri}, tryCount: {attempt}");
                }
                // Blocks the current thread for one second after every failed attempt, including
                // the last one.
                Thread.Sleep(1000);
                attempt++;
            }

            return response;
        }

        /// <summary>
        /// Same loop as SendRequest for System.Net.Http, but with no token of its own. The
        /// per-attempt limit is the client's Timeout.
        /// </summary>
        private static async Task<System.Net.Http.HttpResponseMessage> SendRequest2(Func<Task<System.Net.Http.HttpResponseMessage>> sendRequest,string uri,int maxRetries = 5, int timeout = 5000)
        {
            System.Net.Http.HttpResponseMessage response = null;
            int attempt = 1;
            while (attempt <= maxRetries)
            {
                try
                {
                    // Invokes the lambda again on each attempt, so each attempt is a new send on
                    // the same client.
                    response = await sendRequest();
                    break;
                }
                catch (TaskCanceledException)
                {
                    // The HttpClient timeout arrives here as TaskCanceledException and is logged
                    // with the timeout value passed in.
                    Logger.Write(LogLevel.ERROR, $"SendRequest2 timeout: {timeout},  uri: {uri}, tryCount: {attempt}");
                }
                catch (Exception e)
                {
                    Logger.Write(LogLevel.ERROR, $"SendRequest2 Exception: {e},  uri: {uri}, tryCount: {attempt}");
                }
                Thread.Sleep(1000);
                attempt++;
            }

            return response;
        }


        /// <summary>
        /// DELETE over Windows.Web.Http. It has the same setup as GetRequest and sends no body.
        /// </summary>
        private static async Task DeleteRequest(HttpHead header, IResponseHandler responseHandler, int maxRetries, int timeout)
        {
            Logger.Write(LogLevel.DEBUG, $"HttpRequest DeleteRequest {header.Uri}");
            HttpBaseProtocolFilter filter = new HttpBaseProtocolFilter();
            if (LiteAppEnv.IsEnvAlpha() || LiteAppEnv.IsEnvStage())
            {
                filter.IgnorableServerCertificateErrors.Add(ChainValidationResult.Untrusted);
                filter.IgnorableServerCertificateErrors.Add(ChainValidationResult.InvalidName);
                filter.IgnorableServerCertificateErrors.Add(ChainValidationResult.Expired);// Expired certificate and signed to unknown certificate
                filter.IgnorableServerCertificateErrors.Add(ChainValidationResult.IncompleteChain);
            }
            filter.MaxVersion = Windows.Web.Http.HttpVersion.Http20;
            var cookieManager = filter.CookieManager;
            var skipCookie = PrepareCookies(header, ref cookieManager);
            HttpClient client = new HttpClient(filter);
            if (!skipCookie)
                PrepareHeader(ref client, header);

            // Only a completed response stops the retries. A null result still reaches OnResponse.
            var response = await SendRequest(() => client.DeleteAsync(header.Uri), header.Uri?.ToString(), maxRetries, timeout);
            responseHandler?.OnResponse(header, response);
            client.Dispose();
        }

        /// <summary>
        /// DELETE over System.Net.Http with the configured proxy. It has the same setup as
        /// GetRequest2 and sends no body.
        /// </summary>
        private static async Task DeleteRequest2(HttpHead header, IResponseHandler responseHandler, int maxRetries, int timeout)
        {
            Logger.Write(LogLevel.DEBUG, "HttpRequest DeleteRequest2");
            var handler = new System.Net.Http.HttpClientHandler()
            {
                AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate,
                SslProtocols = System.Security.Authentication.SslProtocols.Tls12
            };
            if (LiteAppEnv.IsEnvAlpha() || LiteAppEnv.IsEnvStage())
            {
                // Bypass SSL certificate validation errors
                handler.ServerCertificateCustomValidationCallback = (message, cert, chain, errors) =>
                {
                    if (errors != System.Net.Security.SslPolicyErrors.None)
                    {
                        Logger.Write(LogLevel.WARN, $"DeleteRequest2: SSL validation error bypassed for {header.Uri}: {errors}");
                    }
                    return true; // Bypass SSL certificate validation errors
                };
            }
            var skipCookie = PrepareCookies2(header, ref handler);
            PrepareProxy(ref handler);

            var client = new System.Net.Http.HttpClient(handler, true);
            client.Timeout = TimeSpan.FromMilliseconds(timeout);
            if (!skipCookie)
                PrepareHeader2(ref client, header);

            // The client's Timeout bounds each attempt, and OnResponse2 receives null if every
            // attempt fails.
            var response = await SendRequest2(() => client.DeleteAsync(header.Uri), header.Uri?.ToString(), maxRetries, timeout);
            responseHandler?.OnResponse2(header, response);
            client.Dispose();
        }


    }

}
