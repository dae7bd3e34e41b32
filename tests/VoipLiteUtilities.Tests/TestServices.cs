using System;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using VoipLiteTransport.Services;
using VoipLiteUtilities.Models.Network;
using Xunit;

// HttpRequest's cookie and proxy, LiteAppEnv, the system proxy and Ioc.Default are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoipLiteUtilities.Tests
{
    /// <summary>
    /// Does the app's start once: LiteAppEnv's values, and Ioc.Default with a NamedPipeClient for
    /// PipeName.
    /// </summary>
    public static class TestServices
    {
        public static readonly string PipeName = "voiplite-tests-" + Environment.ProcessId;

        static TestServices()
        {
            LiteAppEnv.UserAgent = "VoipLiteTests/1.0";
            LiteAppEnv.DeviceLanguage = "en-US";
            LiteAppEnv.ApiVersion = "7";
            Ioc.Default.ConfigureServices(new ServiceCollection()
                .AddSingleton(new NamedPipeClient(PipeName))
                .BuildServiceProvider());
        }

        public static void EnsureConfigured()
        {
        }
    }

    /// <summary>
    /// The first callback a handler made, as "response body", "saved path" or "error status text".
    /// </summary>
    public sealed class Outcome
    {
        private readonly TaskCompletionSource<string> _result = new TaskCompletionSource<string>();

        public MessageApiHandler ApiHandler()
        {
            return new MessageApiHandler(body => _result.TrySetResult("response " + body),
                (status, body) => _result.TrySetResult($"error {status} {body}"));
        }

        public DownloadHandler DownloadHandler()
        {
            return new DownloadHandler(path => _result.TrySetResult("saved " + path),
                (status, message) => _result.TrySetResult($"error {status} {message}"));
        }

        public string Result => _result.Task.Wait(5000) ? _result.Task.Result : "no callback";
    }

    /// <summary>
    /// A reply body whose first read fails after the stream has moved to its end, as a dropped
    /// connection leaves it; later reads work.
    /// </summary>
    public sealed class FailingOnceStream : MemoryStream
    {
        private bool _failed;

        public FailingOnceStream(byte[] bytes) : base(bytes)
        {
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_failed)
                return base.Read(buffer, offset, count);
            _failed = true;
            Position = Length;
            throw new IOException("connection dropped");
        }
    }
}
