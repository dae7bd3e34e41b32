namespace VoipLiteUtilities.Models.Network
{
    /// <summary>
    /// The proxy the user configured; an empty ProxyServer means none.
    /// </summary>
    public struct ProxyInfo
    {
        public enum ProxyTypeEnum
        {
            HTTP,
            SOCKS5
        }

        public string ProxyServer { get; set; }
        public ProxyTypeEnum ProxyType { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
