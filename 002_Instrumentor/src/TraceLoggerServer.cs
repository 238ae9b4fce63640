using System.Windows.Forms;
using System.Net.Sockets;

using System.IO.MemoryMappedFiles;

using Instrumentor.Lib;

namespace Instrumentor
{
    public static class TraceLoggerServer
    {
        /// <summary>
        /// Callers receive each incoming message as a single string.
        /// </summary>
        public delegate void OnMessageReceivedDelegate(string message);
    }
}
