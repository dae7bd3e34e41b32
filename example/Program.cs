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

            var api = new HttpHead();
            if (api.TryCreateUri(args[0]))
            {
                var done = new ManualResetEventSlim();
                var handler = new MessageApiHandler(
                    body => { Console.WriteLine($"api: response {body}"); done.Set(); },
                    (status, body) => { Console.WriteLine($"api: error {status} {body}"); done.Set(); });
                HttpRequest.SendApiRequestSync(api, handler);
                Wait(done, "api");
            }
            else
            {
                Console.WriteLine($"api: not an http or https address: {args[0]}");
            }

            if (args.Length == 3)
            {
                var download = new HttpHead { SaveFilePath = args[2] };
                if (download.TryCreateUri(args[1]))
                {
                    var done = new ManualResetEventSlim();
                    var handler = new DownloadHandler(
                        path => { Console.WriteLine($"download: saved {path}"); done.Set(); },
                        (status, message) => { Console.WriteLine($"download: error {status} {message}"); done.Set(); });
                    HttpRequest.SendApiRequestSync(download, handler);
                    Wait(done, "download");
                }
                else
                {
                    Console.WriteLine($"download: not an http or https address: {args[1]}");
                }
            }

            monitor.StopTask();
            return 0;
        }

        private static void Wait(ManualResetEventSlim done, string job)
        {
            if (!done.Wait(CallbackLimit))
                Console.WriteLine($"{job}: no callback within {CallbackLimit.TotalSeconds} s");
        }
    }
}
