/*
 * xUnit tests that send requests through HttpRequest to LoopbackServer instances on both stacks:
 * the default (Windows Runtime) stack, and System.Net.Http, chosen by setting
 * HttpRequest.ProxyInfomation. Each test reads what the server received from its Requests and what
 * the handler reported from an Outcome, whose Result is one line such as "response {...}" or
 * "error ...". Tests change process-wide state (ProxyInfomation, Cookie, HttpClient.DefaultProxy,
 * LiteAppEnv.Env), and Dispose puts it back; xUnit builds and disposes a new instance per test and
 * runs the tests of one class one at a time, so this state is not shared while a test runs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using VoipLiteTransport.Services;
using VoipLiteUtilities.Models.Network;
using Xunit;
using Reply = VoipLiteUtilities.Tests.LoopbackServer.Reply;
using VerbTypes = VoipLiteUtilities.Models.Network.HttpHead.VerbTypes;

namespace VoipLiteUtilities.Tests
{
    /// <summary>
    /// Requests as the app sends them, to loopback servers. White-listed hosts do not resolve here,
    /// so they are reached through a loopback proxy: ProxyInfomation for System.Net.Http, the
    /// system proxy for the default stack.
    /// </summary>
    public class HttpRequestTests : IDisposable
    {
        /// <summary>
        /// Each verb paired with the method name the server must see, so a loop over it checks that
        /// VerbType picks the HTTP method.
        /// </summary>
        private static readonly (VerbTypes Verb, string Method)[] Verbs =
        {
            (VerbTypes.VERB_TYPE_GET, "GET"), (VerbTypes.VERB_TYPE_POST, "POST"), (VerbTypes.VERB_TYPE_DELETE, "DELETE")
        };

        /// <summary>
        /// Captured at construction, before a test can change it, so Dispose can restore the
        /// process-wide default proxy.
        /// </summary>
        private readonly IWebProxy _systemProxy = System.Net.Http.HttpClient.DefaultProxy;

        public HttpRequestTests()
        {
            TestServices.EnsureConfigured();
        }

        public void Dispose()
        {
            // A default ProxyInfo has no server set, which returns later tests to the default
            // stack.
            HttpRequest.ProxyInfomation = new ProxyInfo();
            HttpRequest.Cookie = "";
            System.Net.Http.HttpClient.DefaultProxy = _systemProxy;
            LiteAppEnv.Env = LiteAppEnv.ServerEnv.Production;
        }

        private static HttpHead Head(string uri, VerbTypes verb = VerbTypes.VERB_TYPE_GET)
        {
            var head = new HttpHead { VerbType = verb };
            Assert.True(head.TryCreateUri(uri));
            return head;
        }

        /// <summary>
        /// Blocks in SendApiRequestSync, passing maxRetries on (5 unless given), and returns the
        /// single line the API handler reported.
        /// </summary>
        private static string Send(HttpHead head, int maxRetries = 5)
        {
            var outcome = new Outcome();
            HttpRequest.SendApiRequestSync(head, outcome.ApiHandler(), maxRetries);
            return outcome.Result;
        }

        private static Reply Json(string body)
        {
            return new Reply(200, body, "Content-Type: application/json");
        }

        [Fact]
        public void DefaultStackSendsEachVerb()
        {
            // The server puts the request method into its JSON reply, so each response shows which
            // verb arrived.
            using var server = new LoopbackServer(r => Json($"{{\"code\":\"SUCCESS\",\"verb\":\"{r.Method}\"}}"));
            foreach (var (verb, method) in Verbs)
            {
                var head = Head(server.Url + "/v1/items", verb);
                // Only the POST (requests[1]) has its body and Content-Type checked: the anonymous
                // object must arrive as {"text":"hi","count":2} with application/json; GET and
                // DELETE carry the same PayLoad, but their bodies are not asserted.
                head.PayLoad = new { text = "hi", count = 2 };
                Assert.Equal($"response {{\"code\":\"SUCCESS\",\"verb\":\"{method}\"}}", Send(head));
            }
            var requests = server.Requests.ToArray();
            Assert.Equal(new[] { "GET", "POST", "DELETE" }, requests.Select(r => r.Method));
            Assert.Equal("{\"text\":\"hi\",\"count\":2}", requests[1].Body);
            Assert.Equal("application/json", requests[1].Headers["Content-Type"]);
        }

        [Fact]
        public void ProxyWithCredentialsCarriesEachVerb()
        {
            // The proxy answers 407 with a Basic challenge until it sees exactly these
            // credentials, so a reply naming the verb proves the credentials reached it for that
            // method.
            var credentials = "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:secret"));
            using var proxy = new LoopbackServer(r => r.Headers.GetValueOrDefault("Proxy-Authorization") == credentials
                ? Json($"{{\"verb\":\"{r.Method}\"}}")
                : new Reply(407, "", "Proxy-Authenticate: Basic realm=\"proxy\""));
            HttpRequest.ProxyInfomation = new ProxyInfo
            {
                ProxyServer = proxy.Authority, ProxyType = ProxyInfo.ProxyTypeEnum.HTTP, UserName = "user", Password = "secret"
            };
            foreach (var (verb, method) in Verbs)
            {
                // Uri is set directly instead of through TryCreateUri, and this host does not
                // resolve, so a reply can only come through the proxy.
                var head = new HttpHead { VerbType = verb, Uri = new Uri("http://api.messenger.example/v1/items") };
                Assert.Equal($"response {{\"verb\":\"{method}\"}}", Send(head, maxRetries: 1));
            }
            // Only requests that carried Proxy-Authorization are kept, dropping any
            // unauthenticated attempt that drew a 407; exactly one per verb must remain, each with
            // the absolute URI as its target, as an HTTP proxy receives it.
            var carried = proxy.Requests.Where(r => r.Headers.ContainsKey("Proxy-Authorization")).ToArray();
            Assert.Equal(new[] { "GET", "POST", "DELETE" }, carried.Select(r => r.Method));
            Assert.All(carried, r => Assert.Equal("http://api.messenger.example/v1/items", r.Target));
        }

        [Fact]
        public void SessionHeadersGoOnlyToWhiteListedHosts()
        {
            var sessionHeaders = new[] { "Cookie", "User-Agent", "device-language", "x-ocn", "x-request-id", "x-extra" };
            using var server = new LoopbackServer(r => Json("{}"));
            HttpRequest.Cookie = "sid=abc; theme=dark";
            // One pass per stack: false points the system proxy at the server for the default
            // stack, true sets ProxyInfomation for System.Net.Http; either way the server receives
            // the request for the white-listed host.
            foreach (var systemNetHttp in new[] { false, true })
            {
                if (systemNetHttp)
                    HttpRequest.ProxyInfomation = new ProxyInfo { ProxyServer = server.Authority };
                else
                    System.Net.Http.HttpClient.DefaultProxy = new WebProxy(server.Url);

                var head = new HttpHead
                {
                    Uri = new Uri("http://chat.messenger.example/v1/me"),
                    AppendHeaders = new List<Tuple<string, string>> { Tuple.Create("x-extra", "1") }
                };
                Assert.Equal("response {}", Send(head));
                var sent = server.Requests.Last();
                // The order of cookies is not fixed, so the header is split on "; " and sorted
                // before both cookies of HttpRequest.Cookie are compared.
                Assert.Equal(new[] { "sid=abc", "theme=dark" }, sent.Headers["Cookie"].Split("; ").OrderBy(c => c));
                Assert.Equal(LiteAppEnv.UserAgent, sent.Headers["User-Agent"]);
                Assert.Equal(LiteAppEnv.DeviceLanguage, sent.Headers["device-language"]);
                Assert.Equal(LiteAppEnv.ApiVersion, sent.Headers["x-ocn"]);
                Assert.Equal(head.RequestID, sent.Headers["x-request-id"]);
                Assert.Equal("1", sent.Headers["x-extra"]);

                // The loopback address, and chat.notmessenger.example, whose name only ends in the
                // same letters as the white-listed one, must get none of the session headers.
                Assert.Equal("response {}", Send(Head(server.Url + "/v1/me")));
                Assert.DoesNotContain(sessionHeaders, server.Requests.Last().Headers.ContainsKey);
                Assert.Equal("response {}", Send(new HttpHead { Uri = new Uri("http://chat.notmessenger.example/v1/me") }));
                Assert.DoesNotContain(sessionHeaders, server.Requests.Last().Headers.ContainsKey);
            }
        }

        [Fact]
        public void EachRequestReleasesItsConnection()
        {
            // The test waits up to 5 s for ClosedByClient to reach 2, one for each stack; the
            // first send goes through the default stack, the second through ProxyInfomation.
            using var server = new LoopbackServer(r => Json("{}")) { KeepOpen = true };
            foreach (var systemNetHttp in new[] { false, true })
            {
                if (systemNetHttp)
                    HttpRequest.ProxyInfomation = new ProxyInfo { ProxyServer = server.Authority };
                Assert.Equal("response {}", Send(Head(server.Url + "/v1/me")));
            }
            Assert.True(SpinWait.SpinUntil(() => server.ClosedByClient == 2, 5000));
        }

        [Fact]
        public void StalledRequestGivesUpAfterItsTimeout()
        {
            // The server sleeps 4 s before replying; with a single try and timeout: 500, each send
            // must return between 0.5 s and 3 s, well before that reply.
            using var server = new LoopbackServer(r =>
            {
                Thread.Sleep(4000);
                return Json("{}");
            });
            foreach (var systemNetHttp in new[] { false, true })
            {
                if (systemNetHttp)
                    HttpRequest.ProxyInfomation = new ProxyInfo { ProxyServer = server.Authority };
                var clock = Stopwatch.StartNew();
                HttpRequest.SendApiRequestSync(Head(server.Url + "/v1/me"), new Outcome().ApiHandler(), maxRetries: 1, timeout: 500);
                Assert.InRange(clock.ElapsedMilliseconds, 500, 3000);
            }
        }

        [Fact]
        public void CookieStringIsSplitIntoValues()
        {
            // The last part, "c", has no '=': GetCookieValue gives "" for it, as it does for any
            // name when Cookie is empty, and CreateCookieCollection drops it; a space after ';' is
            // optional.
            HttpRequest.Cookie = "a=1; b=2;c";
            Assert.Equal(new[] { "1", "2", "" }, new[] { "a", "b", "c" }.Select(HttpRequest.GetCookieValue));
            Assert.Equal(new[] { "a=1", "b=2" }, HttpRequest.CreateCookieCollection("a=1; b=2;c").Select(c => c.ToString()));
            HttpRequest.Cookie = "";
            Assert.Equal("", HttpRequest.GetCookieValue("a"));
        }

        [Fact]
        public void CertificateErrorsAreAcceptedOnlyOnAlphaAndStage()
        {
            // Self-signed and valid from a day ago to a day ahead, so an expired certificate is
            // not what this test is about.
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            using var server = new LoopbackServer(r => Json("{}"), certificate);
            // Alpha and Stage must accept the certificate and Production refuse it; in every case
            // OnResponse must be called, with a null response when the connection was refused.
            foreach (var (env, accepted) in new[]
            {
                (LiteAppEnv.ServerEnv.Alpha, true), (LiteAppEnv.ServerEnv.Stage, true), (LiteAppEnv.ServerEnv.Production, false)
            })
            {
                LiteAppEnv.Env = env;
                var handler = new RecordingHandler();
                HttpRequest.SendApiRequestSync(Head(server.Url + "/"), handler, maxRetries: 1);
                Assert.True(handler.Called);
                Assert.Equal(accepted, handler.Response != null);
            }
        }

        /// <summary>
        /// OnResponse2 throws and never sets Called, so a request that goes through System.Net.Http
        /// fails the Called assertion.
        /// </summary>
        private sealed class RecordingHandler : IResponseHandler
        {
            public bool Called;
            public Windows.Web.Http.HttpResponseMessage Response;

            public void OnResponse(HttpHead head, Windows.Web.Http.HttpResponseMessage responseMsg)
            {
                Called = true;
                Response = responseMsg;
            }

            public void OnResponse2(HttpHead head, System.Net.Http.HttpResponseMessage responseMsg)
            {
                throw new InvalidOperationException("the default stack was expected");
            }
        }

        [Fact]
        public async Task RequestGetUriFollowsRedirects()
        {
            // Only /start redirects, with a relative Location; RequestGetUri must return the final
            // absolute address, and null for empty, relative or non-http input.
            using var server = new LoopbackServer(r => r.Target == "/start" ? new Reply(302, "", "Location: /final") : Json("{}"));
            Assert.Equal(new Uri(server.Url + "/final"), await HttpRequest.RequestGetUri(server.Url + "/start"));
            Assert.Null(await HttpRequest.RequestGetUri(""));
            Assert.Null(await HttpRequest.RequestGetUri("start"));
            Assert.Null(await HttpRequest.RequestGetUri("ftp://127.0.0.1/start"));
        }

        [Fact]
        public void DownloadSavesServedBytesOnBothStacks()
        {
            // 5000 bytes of i*7 truncated to a byte, which repeats every 256 bytes, so the saved
            // file shows both its length and its order.
            var bytes = Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray();
            using var server = new LoopbackServer(r => new Reply(200, bytes));
            foreach (var systemNetHttp in new[] { false, true })
            {
                if (systemNetHttp)
                    HttpRequest.ProxyInfomation = new ProxyInfo { ProxyServer = server.Authority };
                var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
                var head = Head(server.Url + "/file.bin");
                head.SaveFilePath = path;
                var outcome = new Outcome();
                HttpRequest.SendApiRequestSync(head, outcome.DownloadHandler());
                Assert.Equal("saved " + path, outcome.Result);
                Assert.Equal(bytes, File.ReadAllBytes(path));
                File.Delete(path);
            }
        }

        [Fact]
        public void DownloadReportsMissingFileAndMissingPath()
        {
            using var server = new LoopbackServer(r => r.Target == "/missing" ? new Reply(404, "not here") : new Reply(200, "data"));
            // A 404 must report "Request_Failed" with an empty message and leave no file at the
            // save path.
            var missing = Head(server.Url + "/missing");
            missing.SaveFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin");
            var outcome = new Outcome();
            HttpRequest.SendApiRequestSync(missing, outcome.DownloadHandler());
            Assert.Equal("error Request_Failed ", outcome.Result);
            Assert.False(File.Exists(missing.SaveFilePath));

            outcome = new Outcome();
            // A 200 is still an error for the download handler when no SaveFilePath is set.
            HttpRequest.SendApiRequestSync(Head(server.Url + "/file"), outcome.DownloadHandler());
            Assert.Equal("error Request_Respose_Illage save path file empty", outcome.Result);
        }

        [Fact]
        public void DownloadRetryWritesTheWholeBody()
        {
            var bytes = Encoding.UTF8.GetBytes("downloaded body");
            var head = new HttpHead { SaveFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin") };
            var outcome = new Outcome();
            // No server is involved: the handler's System.Net.Http path gets a 200 whose content
            // is a FailingOnceStream over the bytes, and the file must end up holding the whole
            // body.
            outcome.DownloadHandler().OnResponse2(head, new System.Net.Http.HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new System.Net.Http.StreamContent(new FailingOnceStream(bytes))
            });
            Assert.Equal("saved " + head.SaveFilePath, outcome.Result);
            Assert.Equal(bytes, File.ReadAllBytes(head.SaveFilePath));
            File.Delete(head.SaveFilePath);
        }
    }
}
