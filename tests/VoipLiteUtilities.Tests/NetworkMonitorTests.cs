/*
 * Tests NetworkMonitorTask and AppNetworkListManagerEvent against a RecordingMonitor that queues
 * every IConnectionMonitor call, so each check can take calls in order with a timeout. Expected
 * results come from the machine's live state as read through the Windows NetworkListManager, so
 * the tests hold whether or not the machine is connected.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Threading;
using NETWORKLIST;
using VoipLiteUtilities.Models.NetWorkEvent;
using Xunit;

namespace VoipLiteUtilities.Tests
{
    public class NetworkMonitorTests
    {
        private sealed class RecordingMonitor : IConnectionMonitor
        {
            /// <summary>
            /// A BlockingCollection, because calls can arrive from the monitor's own thread while
            /// the test waits in Next.
            /// </summary>
            private readonly BlockingCollection<string> _calls = new BlockingCollection<string>();

            public void NetworkWorking()
            {
                _calls.Add("working");
            }

            public void NetworkError()
            {
                _calls.Add("error");
            }

            /// <summary>The next call, or null when none came within the wait.</summary>
            public string Next(int milliseconds = 0)
            {
                // With the default 0 it does not wait, which checks either that a call has already
                // been made synchronously or that none is pending.
                return _calls.TryTake(out var call, milliseconds) ? call : null;
            }
        }

        /// <summary>
        /// Any state other than disconnected, even local network only, counts as connected.
        /// </summary>
        private static bool Connected => new NetworkListManager().GetConnectivity() != NLM_CONNECTIVITY.NLM_CONNECTIVITY_DISCONNECTED;

        [Fact]
        public void MonitorTaskReportsThisMachineAndStops()
        {
            // Only a connected machine is expected to produce a call, and the constructor must
            // make it before returning.
            var working = Connected ? "working" : null;
            var monitor = new RecordingMonitor();
            var task = new NetworkMonitorTask(monitor);
            Assert.Equal(working, monitor.Next());

            task.CheckNetworkStatus();
            // Waits long for an expected call but only half a second to confirm that none comes.
            // The null that follows shows exactly one call per check.
            Assert.Equal(working, monitor.Next(working == null ? 500 : 5000));
            Assert.Null(monitor.Next());

            task.StopTask();
            // Reads the private _networkThread by reflection to prove that StopTask ended it. A
            // later CheckNetworkStatus must then report nothing.
            var thread = (Thread)typeof(NetworkMonitorTask).GetField("_networkThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(task);
            Assert.False(thread.IsAlive);
            task.CheckNetworkStatus();
            Assert.Null(monitor.Next(500));
        }

        [Fact]
        public void ConnectivityChangesAndChecksTellTheMonitor()
        {
            var monitor = new RecordingMonitor();
            var events = new AppNetworkListManagerEvent(monitor);
            // Internet access on IPv4 or IPv6 reports working; local network only, or
            // disconnected, reports error.
            events.ConnectivityChanged(NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET);
            events.ConnectivityChanged(NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_INTERNET | NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_LOCALNETWORK);
            events.ConnectivityChanged(NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_LOCALNETWORK | NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_LOCALNETWORK);
            events.ConnectivityChanged(NLM_CONNECTIVITY.NLM_CONNECTIVITY_DISCONNECTED);
            Assert.Equal(new[] { "working", "working", "error", "error" }, new[] { monitor.Next(), monitor.Next(), monitor.Next(), monitor.Next() });

            var connected = Connected;
            // Here the flag matches the live state, so nothing is reported. With the flag flipped,
            // the call made follows the live state, not the flag.
            events.CheckNetworkStatus(connected);
            Assert.Null(monitor.Next());
            events.CheckNetworkStatus(!connected);
            Assert.Equal(connected ? "working" : "error", monitor.Next());
        }
    }
}
