using System;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using VoipLiteUtilities.LogUtil;

namespace VoipLiteTransport.Services
{
    /// <summary>
    /// Posts messages to the host process over a named pipe, one line of JSON a message. It never
    /// throws: a host that does not answer is logged and the message dropped.
    /// </summary>
    public class NamedPipeClient
    {
        private const int ConnectTimeout = 1000;

        private readonly string _pipeName;

        public NamedPipeClient(string pipeName)
        {
            _pipeName = pipeName;
        }

        public void PostMessage(string message, string action)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", _pipeName, PipeDirection.Out))
                {
                    pipe.Connect(ConnectTimeout);
                    var line = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { message, action }) + "\n");
                    pipe.Write(line, 0, line.Length);
                    pipe.Flush();
                }
            }
            catch (Exception e)
            {
                Logger.Write(LogLevel.WARN, $"NamedPipeClient: {action} not posted to {_pipeName}: {e.Message}");
            }
        }
    }
}
