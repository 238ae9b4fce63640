using System.Windows.Forms;
using System.Net.Sockets;

using System.IO.MemoryMappedFiles;
using System.Collections;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;

using Instrumentor.Lib;

namespace Instrumentor
{
    public static class TraceLoggerServer
    {
        public delegate void OnMessageReceivedDelegate(string message);

        private static IpcChannel _channel;
        private static TraceLoggerMessage _message;

        /// <summary>
        /// Registers the IPC channel TraceLoggerServer and publishes one TraceLoggerMessage at
        /// TraceLoggerMessage.rem, where TraceLogger sends its records; attach to its
        /// OnMessageReceived.
        /// </summary>
        public static TraceLoggerMessage Start()
        {
            Hashtable properties = new Hashtable();
            // portName names the pipe clients connect to, and name identifies the channel when it
            // is registered and unregistered.
            properties["name"] = "TraceLoggerServer";
            properties["portName"] = "TraceLoggerServer";
            _channel = new IpcChannel(properties, null, null);
            ChannelServices.RegisterChannel(_channel, false);
            _message = new TraceLoggerMessage();
            // Marshal publishes this existing instance, so every client call lands on the same
            // object whose OnMessageReceived the caller attaches to.
            RemotingServices.Marshal(_message, "TraceLoggerMessage.rem");
            return _message;
        }

        public static void Stop()
        {
            // The object is disconnected before its channel is unregistered, and both fields are
            // cleared so a later Start creates fresh ones.
            RemotingServices.Disconnect(_message);
            ChannelServices.UnregisterChannel(_channel);
            _message = null;
            _channel = null;
        }
    }
}
