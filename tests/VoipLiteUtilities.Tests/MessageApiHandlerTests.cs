/*
 * Checks how MessageApiHandler.OnResponse2 sorts HTTP replies. Each test builds a response
 * message, hands it to a handler made by Outcome, and compares the single recorded callback,
 * "response body" or "error status body". The constructor forces TestServices' one-time setup, so
 * LiteAppEnv and the named-pipe client in Ioc.Default are in place before any handler runs. The
 * last test listens on that pipe for the logout message sent on unauthorized replies.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using VoipLiteUtilities.Models.Network;
using Xunit;

namespace VoipLiteUtilities.Tests
{
    public class MessageApiHandlerTests
    {
        public MessageApiHandlerTests()
        {
            TestServices.EnsureConfigured();
        }

        /// <summary>Hands a reply to OnResponse2 and gives the delegate it reached.</summary>
        private static string Decode(HttpStatusCode status, string body)
        {
            var outcome = new Outcome();
            // HttpHead is passed empty. Result waits up to five seconds and gives "no callback" if
            // neither delegate ran.
            outcome.ApiHandler().OnResponse2(new HttpHead(), new HttpResponseMessage(status) { Content = new StringContent(body) });
            return outcome.Result;
        }

        /// <summary>
        /// Expected here: a "code" succeeds only as exactly "SUCCESS" or "200", and case matters. A
        /// "returnCode" of 0 succeeds as a number or a string. A failing "code" outweighs a zero
        /// returnCode, and a zero returnCode outweighs message "Unauthorized". A non-empty array,
        /// or an object with none of these keys, succeeds; an empty array fails.
        /// </summary>
        [Theory]
        [InlineData("{\"code\":\"SUCCESS\"}", true)]
        [InlineData("{\"code\":\"200\"}", true)]
        [InlineData("{\"code\":\"AUCENTICATION_FAIL\"}", false)]
        [InlineData("{\"code\":\"success\"}", false)]
        [InlineData("{\"returnCode\":0}", true)]
        [InlineData("{\"returnCode\":\"0\"}", true)]
        [InlineData("{\"returnCode\":90}", false)]
        [InlineData("{\"returnCode\":\"7\"}", false)]
        [InlineData("{\"message\":\"Unauthorized\"}", false)]
        [InlineData("{\"message\":\"hello\"}", false)]
        [InlineData("{\"code\":\"500\",\"returnCode\":\"0\"}", false)]
        [InlineData("{\"returnCode\":\"0\",\"message\":\"Unauthorized\"}", true)]
        [InlineData("[{\"id\":1}]", true)]
        [InlineData("[]", false)]
        [InlineData("{\"items\":[]}", true)]
        public void DecodesJsonReplies(string body, bool success)
        {
            var expected = success ? "response " + body : "error Request_Complete " + body;
            Assert.Equal(expected, Decode(HttpStatusCode.OK, body));
        }

        /// <summary>
        /// Blank text, the valid JSON literal true and broken JSON are all expected as
        /// Request_Respose_Illage with the body, since none is an object or array.
        /// </summary>
        [Theory]
        [InlineData("   ")]
        [InlineData("true")]
        [InlineData("{\"code\":}")]
        public void RepliesThatAreNotJsonAreIllegal(string body)
        {
            Assert.Equal("error Request_Respose_Illage " + body, Decode(HttpStatusCode.OK, body));
        }

        [Fact]
        public void NonOkStatusFailsWithoutBody()
        {
            // Only 200 counts: a 201 with a success body fails, and the body is not passed on.
            Assert.Equal("error Request_Failed ", Decode(HttpStatusCode.Created, "{\"code\":\"SUCCESS\"}"));
        }

        [Fact]
        public void BodyThatCannotBeReadFails()
        {
            var outcome = new Outcome();
            // The first read throws and leaves the stream at its end, so a retry would read an
            // empty body. The handler must report Request_Failed with no body.
            var body = new StreamContent(new FailingOnceStream(Encoding.UTF8.GetBytes("{\"code\":\"SUCCESS\"}")));
            outcome.ApiHandler().OnResponse2(new HttpHead(), new HttpResponseMessage(HttpStatusCode.OK) { Content = body });
            Assert.Equal("error Request_Failed ", outcome.Result);
        }

        [Fact]
        public async Task UnauthorizedRepliesPostLogoutToTheHost()
        {
            foreach (var body in new[] { "{\"code\":\"AUCENTICATION_FAIL\"}", "{\"returnCode\":\"90\"}" })
            {
                // A pipe server serves one connection, so a fresh one, under the name the
                // Ioc.Default client uses, is opened for each body before the handler runs.
                using var pipe = new NamedPipeServerStream(TestServices.PipeName, PipeDirection.In);
                var lines = Task.Run(async () =>
                {
                    await pipe.WaitForConnectionAsync();
                    var reader = new StreamReader(pipe);
                    // Two lines are read. The first must carry logout_host, and the second must be
                    // null, meaning the client sent one line and closed the pipe.
                    return new[] { reader.ReadLine(), reader.ReadLine() };
                });
                Assert.Equal("error Request_Complete " + body, Decode(HttpStatusCode.OK, body));
                // The timeout keeps the test from hanging if no message ever reaches the pipe.
                var sent = await lines.WaitAsync(TimeSpan.FromSeconds(5));
                Assert.Contains("logout_host", sent[0]);
                Assert.Null(sent[1]);
            }

            // With no host serving the pipe the error is still reported, and nothing throws.
            Assert.Equal("error Request_Complete {\"message\":\"Unauthorized\"}", Decode(HttpStatusCode.OK, "{\"message\":\"Unauthorized\"}"));
        }
    }
}
