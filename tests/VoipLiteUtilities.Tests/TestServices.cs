using System;
using CommunityToolkit.Mvvm.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using VoipLiteTransport.Services;
using Xunit;

// HttpRequest's cookie and proxy, LiteAppEnv, the system proxy and Ioc.Default are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VoipLiteUtilities.Tests
{
    /// <summary>
    /// Configures Ioc.Default once, as the app does at start, with a NamedPipeClient for PipeName.
    /// </summary>
    public static class TestServices
    {
        public static readonly string PipeName = "voiplite-tests-" + Environment.ProcessId;

        static TestServices()
        {
            Ioc.Default.ConfigureServices(new ServiceCollection()
                .AddSingleton(new NamedPipeClient(PipeName))
                .BuildServiceProvider());
        }

        public static void EnsureConfigured()
        {
        }
    }
}
