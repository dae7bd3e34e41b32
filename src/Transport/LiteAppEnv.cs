namespace VoipLiteTransport.Services
{
    /// <summary>
    /// Values the app sets at start: what it sends with each request, and the server environment
    /// it runs against.
    /// </summary>
    public static class LiteAppEnv
    {
        public enum ServerEnv
        {
            Production,
            Alpha,
            Stage
        }

        public static string UserAgent { get; set; }
        public static string DeviceLanguage { get; set; }
        public static string ApiVersion { get; set; }
        public static ServerEnv Env { get; set; } = ServerEnv.Production;

        public static bool IsEnvAlpha()
        {
            return Env == ServerEnv.Alpha;
        }

        public static bool IsEnvStage()
        {
            return Env == ServerEnv.Stage;
        }
    }
}
