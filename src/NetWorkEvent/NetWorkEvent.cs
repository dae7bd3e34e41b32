/*
 * Watches Windows network connectivity and reports it to an IConnectionMonitor through
 * NetworkWorking or NetworkError calls. AppNetworkListManagerEvent registers itself as the COM
 * event sink of a NetworkListManager, so connectivity changes arrive in ConnectivityChanged; it
 * can also poll the manager on demand. NetworkMonitorTask builds that sink and subscribes it, then
 * reconciles the wininet connected state with the manager's view once. It then starts a background
 * thread that runs queued actions until StopTask cancels it, after which that thread unsubscribes
 * the sink.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Threading;
using NETWORKLIST;

namespace VoipLiteUtilities.Models.NetWorkEvent
{
    public class AppNetworkListManagerEvent : INetworkListManagerEvents
    {
        /// <summary>
        /// Cookie returned by Advise; Unadvise needs this same value to detach the sink.
        /// </summary>
        private int _cookie;
        private IConnectionPoint _connectionPoint;

        private readonly INetworkListManager _networkListManger;

        private IConnectionMonitor _connectionMonitor;

        public AppNetworkListManagerEvent(IConnectionMonitor monitor)
        {
            _connectionMonitor = monitor;
            _networkListManger = new NetworkListManager();
        }

        /// <summary>
        /// Last-resort detach; UnsubscribeListenNlmEvent swallows every exception, so nothing
        /// escapes onto the finalizer thread.
        /// </summary>
        ~AppNetworkListManagerEvent()
        {
            UnsubscribeListenNlmEvent();
        }

        public void SetMonitor(IConnectionMonitor monitor)
        {
            _connectionMonitor = monitor;
        }

        /// <summary>
        /// Called by the manager once subscribed. Only the IPv4 or IPv6 internet bits count as
        /// working, so NLM_CONNECTIVITY_IPV4_LOCALNETWORK alone reports NetworkError.
        /// </summary>
        public void ConnectivityChanged(NLM_CONNECTIVITY newConnectivity)
        {
            if ((newConnectivity & NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV4_INTERNET) != 0 ||
                (newConnectivity & NLM_CONNECTIVITY.NLM_CONNECTIVITY_IPV6_INTERNET) != 0)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.INFO, "Internet connection exists.");
                _connectionMonitor?.NetworkWorking();
            }
            else
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.WARN, "No internet connection.");
                _connectionMonitor?.NetworkError();
            }
        }

        /// <summary>
        /// Any value other than exactly DISCONNECTED returns true, so local-network-only
        /// connectivity counts as connected here although ConnectivityChanged reports it as an
        /// error. An exception also returns true, treating an unknown state as connected.
        /// </summary>
        public bool GetCurrentNetworkStatusEx()
        {
            try
            {
                if (_networkListManger != null)
                    return _networkListManger.GetConnectivity() != NLM_CONNECTIVITY.NLM_CONNECTIVITY_DISCONNECTED;
                return false;
            }
            catch (COMException e)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.WARN, "GetCurrentNetworkStatusEx ComException!!!!: " + e.Message);

                return true;
            }
            catch (Exception e)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.WARN, "GetCurrentNetworkStatusEx Exception!!!!: " + e.Message);

                return true;
            }
        }

        /// <summary>
        /// Notifies only when the expected state differs from the polled one, then reports the
        /// polled state. Expected false and polled true gives NetworkWorking; expected false and
        /// polled false gives no call.
        /// </summary>
        public void CheckNetworkStatus(bool isNetworkWorking = false)
        {
            var curNetworkStatus = GetCurrentNetworkStatusEx();
            if (isNetworkWorking != curNetworkStatus)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG,
                    "Network exception : network status is not ok but maybe it's online, reset it");
                if (curNetworkStatus)
                {
                    _connectionMonitor?.NetworkWorking();
                }
                else
                {
                    _connectionMonitor?.NetworkError();
                }
            }
        }

        /// <summary>
        /// The manager is cast to IConnectionPointContainer, the connection point for the event
        /// interface's GUID is looked up, and Advise registers this object and stores the cookie.
        /// Failures are logged and swallowed, and ConnectivityChanged then never fires.
        /// </summary>
        public void SubscribeListenNlmEvent()
        {
            try
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG, "Subscribing the INetworkListManagerEvents");
                var cpc = (IConnectionPointContainer)_networkListManger;
                var guid = typeof(INetworkListManagerEvents).GUID;
                cpc.FindConnectionPoint(ref guid, out _connectionPoint);
                if (_connectionPoint != null)
                {
                    _connectionPoint.Advise(this, out _cookie);
                }
                else
                {
                    LogUtil.Logger.Write(LogUtil.LogLevel.WARN, "_connectionPoint Null !!!!");
                }
            }
            catch (COMException e)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.WARN, "SubscribeListenNlmEvent ComException!!!!: " + e.Message);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.WARN, "SubscribeListenNlmEvent Exception!!!!: " + e.Message);
            }
        }

        /// <summary>
        /// If no connection point was ever found there is nothing to detach, and only a warning is
        /// logged.
        /// </summary>
        public void UnsubscribeListenNlmEvent()
        {
            try
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.INFO, "Unsubscribing the INetworkListManagerEvents");
                if (_connectionPoint != null)
                {
                    _connectionPoint.Unadvise(_cookie);
                }
                else
                {
                    LogUtil.Logger.Write(LogUtil.LogLevel.WARN, "_connectionPoint Null !!!!");
                }
            }
            catch
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.ERROR, "Exception while unsubscribing");
            }
        }
    }

    public class NetworkMonitorTask
    {
        private readonly IConnectionMonitor _connectionMonitor;
        private readonly CancellationTokenSource _tokenSource;
        /// <summary>
        /// Drained in order by _networkThread, so actions added from any thread run one at a time
        /// there.
        /// </summary>
        private readonly BlockingCollection<Action> _queueAction;
        private AppNetworkListManagerEvent _networkListManagerEvent;
        private readonly Thread _networkThread;

        /// <summary>
        /// Used only for the startup check; the flags output is discarded and the reserved argument
        /// must be 0.
        /// </summary>
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int lpdwFlags, int dwReserved);

        public NetworkMonitorTask(IConnectionMonitor monitor)
        {
            _connectionMonitor = monitor;
            _tokenSource = new CancellationTokenSource();
            _queueAction = new BlockingCollection<Action>();
            _networkThread = new Thread(NetworkProcess)
            {
                IsBackground = true
            };
            Run();
        }

        /// <summary>
        /// Cancelling makes the blocked Take throw, which ends the worker loop so it unsubscribes
        /// the sink; Join waits at most one second. If Run returned early, the thread never started
        /// and no wait happens.
        /// </summary>
        public void StopTask()
        {
            _tokenSource?.Cancel();
            if (_networkThread.IsAlive)
                _networkThread.Join(1000);
        }

        /// <summary>
        /// The token arrives boxed as the Start argument; any other argument makes the thread exit
        /// without running the queue.
        /// </summary>
        private void NetworkProcess(object o)
        {
            if (o is CancellationToken token)
            {
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        // Blocks until an action arrives or the token is cancelled; cancellation
                        // throws, is caught below, and the loop condition then ends the loop.
                        var element = _queueAction.Take(token);
                        element?.Invoke();
                    }
                    catch (Exception e)
                    {
                        LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG, "Exception: NetworkMonitorTask; Content: " + e.Message);
                    }
                }
                _networkListManagerEvent?.UnsubscribeListenNlmEvent();
                LogUtil.Logger.Write(LogUtil.LogLevel.DEBUG, "Network Monitor quit");
            }
        }

        /// <summary>
        /// With a null monitor nothing is created or started. Otherwise the wininet result is
        /// passed as the expected state, so the monitor hears the manager's answer only when the
        /// two sources disagree.
        /// </summary>
        private void Run()
        {
            if (_connectionMonitor == null)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.ERROR, "_connectionMonitor null !!!");
                return;
            }
            _networkListManagerEvent = new AppNetworkListManagerEvent(_connectionMonitor);
            _networkListManagerEvent.SubscribeListenNlmEvent();
            var networkStatus = GetNetworkStatus();
            _networkListManagerEvent.CheckNetworkStatus(networkStatus);
            _networkThread.Start(_tokenSource.Token);
        }

        public void CheckNetworkStatus()
        {
            // Runs on the worker thread with expected false, so only NetworkWorking can result; a
            // disconnected poll produces no call.
            _queueAction?.Add(() => { _networkListManagerEvent?.CheckNetworkStatus(false); });
        }

        /// <summary>
        /// Returns false if the P/Invoke call itself throws, for example when the DLL cannot be
        /// loaded.
        /// </summary>
        public static bool GetNetworkStatus()
        {
            var isNetStatus = false;
            try
            {
                int lpdwFlags;
                isNetStatus = InternetGetConnectedState(out lpdwFlags, 0);
            }
            catch (Exception e)
            {
                LogUtil.Logger.Write(LogUtil.LogLevel.ERROR, "GetNetworkStatus failed: " + e.Message + "!!!!");
            }

            return isNetStatus;
        }
    }
}
