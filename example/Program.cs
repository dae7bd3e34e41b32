/*
 * Command-line example that sets the request values in LiteAppEnv, registers a NamedPipeClient for
 * the pipe "voiplite-host" in the Ioc container and creates a NetworkMonitorTask whose
 * IConnectionMonitor prints each network state. It then sends one GET to the API address and,
 * given three arguments, a second GET whose reply is saved to a file. Send builds each handler
 * from a factory that receives a report action; that action prints the handler's line and releases
 * a wait, so the main thread blocks on each request until its first report or until CallbackLimit
 * passes. The monitor is stopped only after both requests, and the exit code is 0 whatever the
 * requests did, or 2 for a wrong argument count.
 */
using System;
using System.Threading;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using VoipLiteTransport.Services;
using VoipLiteUtilities.Models.Network;
using VoipLiteUtilities.Models.NetWorkEvent;

namespace VoipLiteUtilities.Example
{
    /// <summary>
    /// The app's part: its settings, its services and its connection monitor, then one API request
    /// and, when asked, one download.
    /// Usage: dotnet run --project example -- api-url [download-url file]
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Upper bound on the wait for each request's report; when it runs out, Send prints a
        /// notice and returns, so a handler that never reports costs 30 s instead of blocking
        /// forever.
        /// </summary>
        private static readonly TimeSpan CallbackLimit = TimeSpan.FromSeconds(30);

        private sealed class ConsoleMonitor : IConnectionMonitor
        {
            public void NetworkWorking()
            {
                Console.WriteLine("network: working");
            }

            public void NetworkError()
            {
                Console.WriteLine("network: error");
            }
        }

        public static int Main(string[] args)
        {
            // One argument means the API request only, and three add a download URL and a target
            // file; any other count, including zero, gets the usage line and exit code 2.
            if (args.Length != 1 && args.Length != 3)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <api-url> [<download-url> <file>]");
                return 2;
            }

            LiteAppEnv.UserAgent = "VoipLite/1.0 (example)";
            LiteAppEnv.DeviceLanguage = "en-US";
            LiteAppEnv.ApiVersion = "1";
            Ioc.Default.ConfigureServices(new ServiceCollection()
                .AddSingleton(new NamedPipeClient("voiplite-host"))
                .BuildServiceProvider());
            var monitor = new NetworkMonitorTask(new ConsoleMonitor());

            Send("api", args[0], new HttpHead(), report => new MessageApiHandler(
                body => report($"api: response {body}"),
                (status, body) => report($"api: error {status} {body}")));
            if (args.Length == 3)
            {
                Send("download", args[1], new HttpHead { SaveFilePath = args[2] }, report => new DownloadHandler(
                    path => report($"download: saved {path}"),
                    (status, message) => report($"download: error {status} {message}")));
            }

            monitor.StopTask();
            return 0;
        }

        /// <summary>
        /// Sends a GET of url to a handler whose callbacks print one line, and waits for that line.
        /// </summary>
        private static void Send(string job, string url, HttpHead head, Func<Action<string>, IResponseHandler> createHandler)
        {
            if (!head.TryCreateUri(url))
            {
                Console.WriteLine($"{job}: not an http or https address: {url}");
                return;
            }
            var done = new ManualResetEventSlim();
            HttpRequest.SendApiRequestSync(head, createHandler(line => { Console.WriteLine(line); done.Set(); }));
            if (!done.Wait(CallbackLimit))
                Console.WriteLine($"{job}: no callback within {CallbackLimit.TotalSeconds} s");
        }
    }
}
