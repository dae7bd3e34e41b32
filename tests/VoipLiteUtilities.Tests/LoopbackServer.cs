/*
 * Runs a loopback HTTP/1.1 test server. The constructor starts a listener on a free port and
 * launches an accept loop, which hands each connection to its own task. That task may wrap the
 * stream in TLS, parses one request byte by byte, queues it in Requests, asks the test's delegate
 * for a Reply and writes it back. Dispose stops the listener, which ends the accept loop.
 * ClosedByClient is shared across connection tasks and is updated atomically.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace VoipLiteUtilities.Tests
{
    /// <summary>
    /// An HTTP/1.1 server on 127.0.0.1 (HTTPS when given a certificate) that records each request
    /// and answers it with the test's reply, one request a connection. A request in absolute form
    /// reaches it as a proxy. With KeepOpen it leaves each connection to the client to close, and
    /// counts those closed.
    /// </summary>
    public sealed class LoopbackServer : IDisposable
    {
        /// <summary>
        /// Target keeps the request line's second field as sent, so a proxied request keeps its
        /// absolute URL. Repeated headers are joined with ", ", and the body is decoded as UTF-8.
        /// </summary>
        public sealed class Request
        {
            public string Method;
            public string Target;
            public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public string Body;
        }

        /// <summary>
        /// Each entry of Headers is a whole "Name: value" line, written verbatim after the server's
        /// own Content-Length and Connection lines.
        /// </summary>
        public sealed class Reply
        {
            /// <summary>
            /// A string body is sent as its UTF-8 bytes, so Content-Length counts bytes, not
            /// characters.
            /// </summary>
            public Reply(int status, string body, params string[] headers) : this(status, Encoding.UTF8.GetBytes(body), headers)
            {
            }

            public Reply(int status, byte[] body, params string[] headers)
            {
                Status = status;
                Body = body;
                Headers = headers;
            }

            public int Status { get; }
            public byte[] Body { get; }
            public string[] Headers { get; }
        }

        /// <summary>
        /// Port 0 lets the OS pick a free port; the real port is read from LocalEndpoint only after
        /// Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<Request, Reply> _respond;
        private readonly X509Certificate2 _certificate;

        public LoopbackServer(Func<Request, Reply> respond, X509Certificate2 certificate = null)
        {
            _respond = respond;
            _certificate = certificate;
            _listener.Start();
            Authority = "127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
            Url = (certificate == null ? "http://" : "https://") + Authority;
            // The accept loop runs in the background and is not awaited; it ends when Dispose
            // stops the listener.
            Task.Run(AcceptAsync);
        }

        public string Authority { get; }
        public string Url { get; }
        public ConcurrentQueue<Request> Requests { get; } = new ConcurrentQueue<Request>();
        public bool KeepOpen { get; set; }
        /// <summary>
        /// Updated with Interlocked because several connections can be served at once on separate
        /// tasks.
        /// </summary>
        public int ClosedByClient => _closedByClient;
        private int _closedByClient;

        public void Dispose()
        {
            _listener.Stop();
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    // Stopping the listener makes the pending accept throw, and that is the loop's
                    // only exit.
                    return;
                }
                // Each connection runs on its own task, so a slow or KeepOpen client does not hold
                // up later accepts.
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    Stream stream = client.GetStream();
                    if (_certificate != null)
                    {
                        var ssl = new SslStream(stream);
                        await ssl.AuthenticateAsServerAsync(_certificate);
                        stream = ssl;
                    }
                    // The request is queued before the delegate runs, so Requests also holds
                    // requests whose delegate threw.
                    var request = ReadRequest(stream);
                    Requests.Enqueue(request);
                    var reply = _respond(request);
                    // The reason phrase is always "Status", and Connection: close is left out only
                    // under KeepOpen. Example: Reply(200, "ok") writes "HTTP/1.1 200
                    // Status\r\nContent-Length: 2\r\nConnection: close\r\n\r\n" and then "ok".
                    var head = $"HTTP/1.1 {reply.Status} Status\r\nContent-Length: {reply.Body.Length}\r\n"
                        + (KeepOpen ? "" : "Connection: close\r\n") + string.Concat(reply.Headers.Select(h => h + "\r\n")) + "\r\n";
                    stream.Write(Encoding.ASCII.GetBytes(head));
                    stream.Write(reply.Body);
                    stream.Flush();
                    // Under KeepOpen the task blocks here until the client closes (ReadByte
                    // returns -1), and only then is it counted. A client that sends another byte
                    // instead is not counted, and disposing client closes the connection either
                    // way.
                    if (KeepOpen && stream.ReadByte() < 0)
                        Interlocked.Increment(ref _closedByClient);
                }
                catch (Exception)
                {
                    // A client that gave up, such as one refusing the certificate.
                }
            }
        }

        private static Request ReadRequest(Stream stream)
        {
            var head = new List<byte>();
            // Bytes are read one at a time so nothing past the blank line is consumed. The loop
            // stops once the last byte and the third from last are both '\n', which is the
            // "\r\n\r\n" ending; Count < 4 keeps index Count - 3 in range.
            while (head.Count < 4 || head[head.Count - 1] != '\n' || head[head.Count - 3] != '\n')
            {
                var b = stream.ReadByte();
                // A client that closes before the head ends raises EndOfStreamException, which
                // ServeAsync swallows.
                if (b < 0)
                    throw new EndOfStreamException();
                head.Add((byte)b);
            }
            var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
            var start = lines[0].Split(' ');
            var request = new Request { Method = start[0], Target = start[1] };
            foreach (var line in lines.Skip(1))
            {
                var colon = line.IndexOf(':');
                // On a header line without a colon, IndexOf returns -1 and Substring throws, which
                // ends that connection.
                var name = line.Substring(0, colon);
                var value = line.Substring(colon + 1).Trim();
                // Two lines "Accept: a" and "Accept: b" end up as the single value "a, b".
                request.Headers[name] = request.Headers.TryGetValue(name, out var earlier) ? earlier + ", " + value : value;
            }
            // With no Content-Length the body is empty; ReadExactly throws if the client sends
            // fewer bytes than it announced.
            var body = new byte[request.Headers.TryGetValue("Content-Length", out var length) ? int.Parse(length) : 0];
            stream.ReadExactly(body);
            request.Body = Encoding.UTF8.GetString(body);
            return request;
        }
    }
}
