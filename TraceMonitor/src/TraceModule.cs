/*
 * An ASP.NET HTTP module that traces chosen requests. For a local request whose "Traces" header is
 * exactly "Yes", it starts a trace file named by process and thread id when the request begins.
 * When the request ends, it writes the request and response details and that file's text to a
 * shared monitor log, returns the text gzip-compressed and base64-encoded in an X-Traces response
 * header, and deletes the file. Init reads both paths from app settings and must run before any
 * handler. The file path passes from begin to end through HttpContext.Items, and one static lock
 * orders all monitor-log writes.
 */
using System;
using System.Text;
using System.Configuration;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Web;
using System.Threading;

namespace TraceMonitor
{

public class TraceModule : IHttpModule
{
    /// <summary>
    /// Holds one request's thread id and trace file path. It lives only inside OnBeginRequest, and
    /// its values reach OnEndRequest through Context.Items.
    /// </summary>
    class ContextData
    {
        public ContextData()
        {
            _threadId = -1;
            _logTraceFilePath = string.Empty;
        }
        public int _threadId;
        public string _logTraceFilePath;
    };

    private HttpApplication httpApp;
    string _logTracePath;
    string _logMonitorPath;
    string _prodName;
    // Every instance of the module in the process writes the one monitor log.
    static readonly object _monitorLock = new object();

    // Constructor
    public TraceModule()
	{
        _logTracePath = string.Empty;
        _logMonitorPath = string.Empty;
	}

    /// <summary>
    /// Module Init, Register for App events
    /// </summary>
    /// <param name="httpApp"></param>
    public void Init(HttpApplication httpApp)
    {
        Trace.WriteLine("TraceMonitor module started..");
        this.httpApp = httpApp;
        
        NameValueCollection appSettings = ConfigurationSettings.AppSettings;
        // The indexer gives null for a missing key, so Trim throws and Init fails if either
        // setting is absent.
        _logTracePath = appSettings["TraceLogPath"].Trim();
        _logMonitorPath = appSettings["MonitorLogPath"].Trim();

        lock (_monitorLock)
        {
            // Takes the static lock because other module instances in the process may append to
            // the same log at the same moment.
            File.AppendAllText(_logMonitorPath, "Trace Monitoring started..\r\n");
        }
        Trace.WriteLine(string.Format("TraceLog path: {0}", _logTracePath));
        Trace.WriteLine(string.Format("TraceMonitor path: {0}", _logMonitorPath));

        httpApp.BeginRequest += new EventHandler(OnBeginRequest);
        httpApp.PreSendRequestContent += new EventHandler(OnPreSendRequestContent);
        httpApp.EndRequest += new EventHandler(OnEndRequest);
    }

    /// <summary>
    /// Event handler for app begin request
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="a"></param>
    private void OnBeginRequest(Object sender, EventArgs a)
    {
        HttpApplication httpApp = (HttpApplication)sender;
        HttpRequest request = httpApp.Context.Request;

        Trace.WriteLine("Begin Request called on " + request.Url.ToString());

        ContextData reqData = new ContextData();
        reqData._threadId = Thread.CurrentThread.ManagedThreadId;
        // Check if Traces is enabled in the request; traces go only to clients on this machine
        string traceEnabled = request.Headers["Traces"];
        // The match is case-sensitive and needs a local client. Any other request gets no Items
        // entry, so OnEndRequest skips it.
        if (traceEnabled != null && traceEnabled == "Yes" && request.IsLocal)
        {
            // With _logTracePath "C:\logs", process 4120 and thread 7, the path is
            // "C:\logs\4120.7.log". Every request served on the same managed thread of the process
            // maps to this same name.
            reqData._logTraceFilePath = string.Format("{0}\\{1}.{2}.log", _logTracePath, Convert.ToString(Process.GetCurrentProcess().Id), Convert.ToString(Thread.CurrentThread.ManagedThreadId));
            httpApp.Context.Items["ThreadId"] = reqData._threadId;
            httpApp.Context.Items["LogTracePath"] = reqData._logTraceFilePath;

            if (File.Exists(reqData._logTraceFilePath))
            {
                // Delete the file if exists.
                try
                {
                    // A failed delete is only traced; WriteAllText below still replaces the file's
                    // contents.
                    File.Delete(reqData._logTraceFilePath);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error while deleting file.\n" + ex.ToString());
                }
            }
            // The file is made anew with the request line, whether or not an old one was there.
            {
                Trace.WriteLine(string.Format("Creating file {0}", reqData._logTraceFilePath));
                try
                {
                    File.WriteAllText(reqData._logTraceFilePath, "Trace for request: " + request.Url.ToString() + "\n");
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex.Message);
                }
            }
        }
    }
    /// <summary>
    /// Event Handler for Pre response
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="a"></param>
    private void OnPreSendRequestContent(Object sender, EventArgs a)
    {
    }
    /// <summary>
    /// Event handler for end request
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="a"></param>
    private void OnEndRequest(Object sender, EventArgs a)
    {
        Trace.WriteLine("OnEndRequest called ");
        HttpApplication httpApp = (HttpApplication)sender;
        if (httpApp != null)
        {
            HttpContext context = httpApp.Context;
            if (context != null)
            {
                // This entry is set only when OnBeginRequest took the traced branch, so untraced
                // requests end here.
                object logTracePathObj = context.Items["LogTracePath"];
                if (logTracePathObj != null)
                {
                    string logTraceFilePath = logTracePathObj.ToString();
                    // The lock spans the whole append, so the blocks written by concurrent
                    // requests never interleave in the monitor log.
                    lock (_monitorLock)
                    {
                        AppendTraceInResponse(context.Request, context.Response, logTraceFilePath);
                    }
                }
            }
        }
    }
    /// <summary>
    /// Appends Traces in /response if the request has traces enabled
    /// </summary>
    /// <param name="request"></param>
    /// <param name="response"></param>
    private void AppendTraceInResponse(HttpRequest request, HttpResponse response, string logTraceFilePath)
    {
        Trace.WriteLine("OnPreSendRequestContent called, " + request.Url.ToString() + ":" + response.StatusCode);

        // Monitor this request
        try
        {
            // Any exception here is caught and only traced, for example a missing trace file or
            // headers that can no longer be added. Lines already appended stay in the log, and the
            // trace file is not deleted.
            File.AppendAllText(_logMonitorPath, "***********************************\r\n");

            File.AppendAllText(_logMonitorPath, "Request: \r\n");

            File.AppendAllText(_logMonitorPath, request.HttpMethod + " " + request.Url.ToString() + "\r\n");
            // Request referrer
            File.AppendAllText(_logMonitorPath, "Referer: " + request.UrlReferrer + "\r\n");
            // Request parameters
            File.AppendAllText(_logMonitorPath, "Form Parameters: " + request.Form.ToString() + "\r\n");

            // Response info
            File.AppendAllText(_logMonitorPath, "Response Code: " + response.StatusCode.ToString() + "\r\n");
            
            File.AppendAllText(_logMonitorPath, "Traces: \r\n");

            // Read the file
            string text = File.ReadAllText(logTraceFilePath);
            if (response != null)
            {
                Trace.WriteLine(text);
                byte[] bytes = Encoding.UTF8.GetBytes(text);
                MemoryStream memstream = new MemoryStream();
                // Closing the GZipStream writes the remaining compressed data into memstream, so
                // Close must come before ToArray. MemoryStream.ToArray still works after its
                // stream is closed.
                GZipStream zipStream = new GZipStream(memstream, CompressionMode.Compress);
                zipStream.Write(bytes, 0, bytes.Length);
                zipStream.Close();

                // Base64 lets the binary gzip bytes travel as a header value. A client decodes
                // base64, gunzips, then reads the result as UTF-8.
                string output = Convert.ToBase64String(memstream.ToArray());
                response.AppendHeader("X-Traces", output);
                memstream.Close();
                zipStream.Dispose();
                memstream.Dispose();
            }
            File.AppendAllText(_logMonitorPath, text + "\r\n");
            // The file is removed only after its text is copied to the monitor log, so the next
            // traced request on this thread starts with a fresh file.
            File.Delete(logTraceFilePath);
            File.AppendAllText(_logMonitorPath, "***********************************\r\n");
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex.ToString());
        }
    }
    /// <summary>
    /// Module dispose
    /// </summary>
    public void Dispose()
    {
        // Uses the same lock as the request logging so the exit line does not land inside another
        // request's block.
        lock (_monitorLock)
        {
            File.AppendAllText(_logMonitorPath, "TraceMonitor module exited..\r\n");
        }
        Trace.WriteLine("TraceMonitor module exited..");
    }
}

}// namespace
