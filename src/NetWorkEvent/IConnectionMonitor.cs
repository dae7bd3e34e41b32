namespace VoipLiteUtilities.Models.NetWorkEvent
{
    /// <summary>
    /// Told by NetworkMonitorTask when connectivity is found working or broken; the library's
    /// caller implements it.
    /// </summary>
    public interface IConnectionMonitor
    {
        void NetworkWorking();

        void NetworkError();
    }
}
