/*
 * Checks that HttpHead.TryCreateUri accepts absolute http and https addresses, fills Uri and IP
 * from them, and keeps the last accepted Uri when it refuses one, and that UrlEncode escapes
 * reserved characters only.
 */
using System;
using System.Net;
using VoipLiteUtilities.Models.Network;
using Xunit;

namespace VoipLiteUtilities.Tests
{
    public class HttpHeadTests
    {
        [Fact]
        public void TryCreateUriTakesOnlyAbsoluteHttpAddresses()
        {
            var head = new HttpHead();
            Assert.True(head.TryCreateUri("https://127.0.0.1/b"));
            Assert.True(head.TryCreateUri("http://127.0.0.1:8080/a?x=1"));
            Assert.Equal(new Uri("http://127.0.0.1:8080/a?x=1"), head.Uri);
            Assert.Equal(IPAddress.Loopback, head.IP);
            // Empty, relative and ftp input each return false and must leave Uri as the last
            // accepted address.
            foreach (var refused in new[] { "", "relative/path", "ftp://127.0.0.1/file" })
            {
                Assert.False(head.TryCreateUri(refused));
                Assert.Equal(new Uri("http://127.0.0.1:8080/a?x=1"), head.Uri);
            }
        }

        [Fact]
        public void UrlEncodeEncodesReservedCharactersOnly()
        {
            Assert.Equal("a b%21%23%24%25%26%27%28%29%2A%2B%2C%2F%3A%3B%3D%3F%40%5B%5D-_.~é",
                HttpHead.UrlEncode("a b!#$%&'()*+,/:;=?@[]-_.~é"));
        }
    }
}
