/*
 * Declares one operation that accepts a single message string for logging.
 */
namespace TraceLogger
{
    public interface ITraceLoggerIPC
    {
        void LogFuncDetails(string message);
    }
}
