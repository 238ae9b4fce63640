/*
 * Records method entries, exits and call sites of an instrumented program as indented lines in
 * text log files, and sends matching records to another process over .NET Remoting IPC. The static
 * constructor registers a client IPC channel and loads the log folder and enable flag from an XML
 * config file, found through the registry or beside the assembly. Entry and exit calls share one
 * depth counter and one list of entered methods, both guarded by a lock on that list, and together
 * they set each line's indentation. Call-site methods read a parent's stored depth back from the
 * same list. Several writers also send a pipe-delimited record through a remote proxy that is
 * created on first use and abandoned for the rest of the process after its first failure.
 */
using System;
using System.Diagnostics;
using System.IO;     // used for Path/File
using Microsoft.Win32;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Reflection;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Reflection.Emit;
using System.Data;
using System.Data.SqlClient;
using System.IO.IsolatedStorage;

namespace TraceLogger
{
    /// <summary>
    /// Static tracer shared by every thread of the process; the depth counter, call list and log
    /// file writes are locked on funcList.
    /// </summary>
    public class TraceLogger
    {
        /// <summary>
        /// Spaces per indent level used by getTabs. Changing it changes the indentation of every
        /// file line and of the IPC records built from the same indent string.
        /// </summary>
        const int TABS = 3;

        /// <summary>
        /// Current indent depth, raised on each "Entered" and lowered only when a matching name is
        /// found in funcList.
        /// </summary>
        static int tabCount = 0;

        /// <summary>
        /// Entered calls in order; exits remove the first entry with the same name, call-site logs
        /// read the last one.
        /// </summary>
        static List<FuncData> funcList = new List<FuncData>();

        /// <summary>
        /// Remoting proxy for the trace server, shared by CallIPCFunc and CheckIPCAvailable. It is
        /// created on first use and reset to null after any connect or send failure.
        /// </summary>
        static ITraceLoggerIPC ipcclient = null;

        static IpcChannel ipc = null;

        /// <summary>
        /// Once set, no further connection attempt is made for the life of the process.
        /// </summary>
        static bool ipcError = false;
        /// <summary>
        /// Used both as the registry subkey name under HKLM\SOFTWARE and as the base name of the
        /// fallback config file beside the DLL.
        /// </summary>
        static String _prodName = "AppCodeTrace";

        //log path
        public static String _logPath = "";
        //logging enable diable flag
        public static bool _logEnable = false;
        
        /// <summary>
        /// Registers the client IPC channel and loads configuration once per process, before any
        /// logging call runs.
        /// </summary>
        static TraceLogger()
        {
            // The parameterless IpcChannel is client-only, so this process opens no server port.
            // An exception here or in RegisterChannel fails the type initializer, and every later
            // use of TraceLogger then throws TypeInitializationException.
            ipc = new IpcChannel();
            // Registering the same channel name twice in one application domain throws. The static
            // constructor runs only once per domain, so this call is not repeated.
            ChannelServices.RegisterChannel(ipc, false);
            ipcError = false;
            
            // A non-empty result means the registry-referenced config file was read; otherwise the
            // config beside this assembly is tried.
            string configPath = GetLogPath("SOFTWARE\\" + _prodName);

            // Fallback file sits next to the DLL, e.g. "<dll folder>\\AppCodeTrace.config".
            if (configPath.Length <= 0)
            {
                // This branch also runs when the registry config was read but had no logPath
                // element, because GetLogPath then returns "". In that case the loggingEnable
                // value in the file beside the DLL can overwrite the one already read.
                string dllPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                string configFile = dllPath + "\\" + _prodName + ".config";

                if (File.Exists(configFile) == true)
                {
                    Trace.WriteLine("TraceLogger => : config file does exist");
                    // The return value is ignored here; ReadConfiguration sets _logPath and
                    // _logEnable directly.
                    ReadConfiguration(configFile);
                }
                else
                {
                    Trace.WriteLine("TraceLogger => : config file doesn't exist, " + configFile);
                }
            }
            else 
            {
                Trace.WriteLine("TraceLogger => : configuration read");
            }

            // _logPath stays "" when neither file supplied it, and LogUserFnDetailsCommon then
            // skips the per-thread file lookup.
            Trace.WriteLine("TraceLogger => Logfile path: " + _logPath);
        }

        /// <summary>
        /// Three spaces per level, e.g. count 2 gives six spaces; zero or negative gives an empty
        /// string.
        /// </summary>
        public static string getTabs(int count)
        {
            if (count > 0)
            {
                return new string(' ', TABS * count);
            }
            return "";
        }

        /// <summary>
        /// Overloads for 0 to 16 arguments; argument values are recorded only on "Entered" and
        /// joined with commas.
        /// </summary>
        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails)
        {
            // No arguments, so values stays empty and the common method adds no bracketed section
            // to the line.
            string values = string.Empty;
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1)
        {
            string values = string.Empty;
            // The comparison is ordinal and case-sensitive. Any other call type, such as "Exited"
            // or "entered", is treated as an exit by LogUserFnDetailsCommon, and its arguments are
            // not formatted.
            if (callType == "Entered")
            {
                // Only the single-argument overload formats through ConvertObjectToString; the
                // others use ToString and write null as an empty field.
                values = string.Join(",", new string[] { ConvertObjectToString(arg1) });
            }
            // Every call type goes through the common method, so exits follow the same file
            // selection and depth bookkeeping as entries.
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2)
        {
            string values = string.Empty;
            if (callType == "Entered")
            {
                // Example: arguments (null, 5) become ",5", and the common method writes the
                // section "[,5]".
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "", arg2 != null ? arg2.ToString() : ""});
            }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2, object arg3)
        {
            string values = string.Empty;
            if (callType == "Entered")
            {
                // Each position keeps its slot even when its argument is null. Three nulls give
                // ",," and the section "[,,]", so the field count still matches the argument
                // count.
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "",
                                                         arg2 != null ? arg2.ToString() : "",
                                                         arg3 != null ? arg3.ToString() : ""});
            }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2, object arg3, object arg4)
        {
            string values = string.Empty;
            if (callType == "Entered")
            {
                // The overloads from four to sixteen arguments repeat this pattern. Only the
                // argument count changes.
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "", 
                                                         arg2 != null ? arg2.ToString() : "", 
                                                         arg3 != null ? arg3.ToString() : "", 
                                                         arg4 != null ? arg4.ToString() : ""});
            }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2, object arg3, object arg4, object arg5)
        {
            string values = string.Empty;        
            if (callType == "Entered")
            {
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "", 
                                                         arg2 != null ? arg2.ToString() : "", 
                                                         arg3 != null ? arg3.ToString() : "", 
                                                         arg4 != null ? arg4.ToString() : "", 
                                                         arg5 != null ? arg5.ToString() : ""});
            }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2, object arg3, object arg4, object arg5, object arg6)
        {
            string values = string.Empty;
            if (callType == "Entered")
            {
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "", 
                                                         arg2 != null ? arg2.ToString() : "", 
                                                         arg3 != null ? arg3.ToString() : "", 
                                                         arg4 != null ? arg4.ToString() : "", 
                                                         arg5 != null ? arg5.ToString() : "", 
                                                         arg6 != null ? arg6.ToString() : ""});
             }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2, object arg3, object arg4, object arg5, object arg6, object arg7)
        {
            string values = string.Empty;
            if (callType == "Entered")
            {
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "", 
                                                         arg2 != null ? arg2.ToString() : "", 
                                                         arg3 != null ? arg3.ToString() : "", 
                                                         arg4 != null ? arg4.ToString() : "", 
                                                         arg5 != null ? arg5.ToString() : "", 
                                                         arg6 != null ? arg6.ToString() : "", 
                                                         arg7 != null ? arg7.ToString() : ""});
            }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2, object arg3, object arg4, object arg5, object arg6, object arg7, object arg8)
        {
            string values = string.Empty;
            if (callType == "Entered")
            {
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "", 
                                                         arg2 != null ? arg2.ToString() : "", 
                                                         arg3 != null ? arg3.ToString() : "", 
                                                         arg4 != null ? arg4.ToString() : "", 
                                                         arg5 != null ? arg5.ToString() : "", 
                                                         arg6 != null ? arg6.ToString() : "", 
                                                         arg7 != null ? arg7.ToString() : "", 
                                                         arg8 != null ? arg8.ToString() : ""});
            }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2, object arg3, object arg4, object arg5, object arg6, object arg7, object arg8, object arg9)
        {
            string values = string.Empty;
            if (callType == "Entered")
            {
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "", 
                                                         arg2 != null ? arg2.ToString() : "", 
                                                         arg3 != null ? arg3.ToString() : "", 
                                                         arg4 != null ? arg4.ToString() : "", 
                                                         arg5 != null ? arg5.ToString() : "", 
                                                         arg6 != null ? arg6.ToString() : "", 
                                                         arg7 != null ? arg7.ToString() : "", 
                                                         arg8 != null ? arg8.ToString() : "", 
                                                         arg9 != null ? arg9.ToString() : ""});
            }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2, object arg3, object arg4, object arg5, object arg6, object arg7, object arg8, object arg9, object arg10)
        {
            string values = string.Empty;
            if (callType == "Entered")
            {
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "", 
                                                         arg2 != null ? arg2.ToString() : "", 
                                                         arg3 != null ? arg3.ToString() : "", 
                                                         arg4 != null ? arg4.ToString() : "", 
                                                         arg5 != null ? arg5.ToString() : "", 
                                                         arg6 != null ? arg6.ToString() : "", 
                                                         arg7 != null ? arg7.ToString() : "", 
                                                         arg8 != null ? arg8.ToString() : "", 
                                                         arg9 != null ? arg9.ToString() : "", 
                                                         arg10 != null ? arg10.ToString() : ""});
            }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2, object arg3, object arg4, object arg5, object arg6, object arg7, object arg8, object arg9, object arg10, object arg11)
        {
            string values = string.Empty;
            if (callType == "Entered")
            {
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "", 
                                                         arg2 != null ? arg2.ToString() : "", 
                                                         arg3 != null ? arg3.ToString() : "", 
                                                         arg4 != null ? arg4.ToString() : "", 
                                                         arg5 != null ? arg5.ToString() : "", 
                                                         arg6 != null ? arg6.ToString() : "", 
                                                         arg7 != null ? arg7.ToString() : "", 
                                                         arg8 != null ? arg8.ToString() : "", 
                                                         arg9 != null ? arg9.ToString() : "", 
                                                         arg10 != null ? arg10.ToString() : "", 
                                                         arg11 != null ? arg11.ToString() : ""});
            }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2, object arg3, object arg4, object arg5, object arg6, object arg7, object arg8, object arg9, object arg10, object arg11, object arg12)
        {
            string values = string.Empty;
            if (callType == "Entered")
            {
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "", 
                                                         arg2 != null ? arg2.ToString() : "", 
                                                         arg3 != null ? arg3.ToString() : "", 
                                                         arg4 != null ? arg4.ToString() : "", 
                                                         arg5 != null ? arg5.ToString() : "", 
                                                         arg6 != null ? arg6.ToString() : "", 
                                                         arg7 != null ? arg7.ToString() : "", 
                                                         arg8 != null ? arg8.ToString() : "", 
                                                         arg9 != null ? arg9.ToString() : "", 
                                                         arg10 != null ? arg10.ToString() : "", 
                                                         arg11 != null ? arg11.ToString() : "", 
                                                         arg12 != null ? arg12.ToString() : ""});
            }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2, object arg3, object arg4, object arg5, object arg6, object arg7, object arg8, object arg9, object arg10, object arg11, object arg12, object arg13)
        {
            string values = string.Empty;
            if (callType == "Entered")
            {
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "", 
                                                         arg2 != null ? arg2.ToString() : "", 
                                                         arg3 != null ? arg3.ToString() : "", 
                                                         arg4 != null ? arg4.ToString() : "", 
                                                         arg5 != null ? arg5.ToString() : "", 
                                                         arg6 != null ? arg6.ToString() : "", 
                                                         arg7 != null ? arg7.ToString() : "", 
                                                         arg8 != null ? arg8.ToString() : "", 
                                                         arg9 != null ? arg9.ToString() : "", 
                                                         arg10 != null ? arg10.ToString() : "", 
                                                         arg11 != null ? arg11.ToString() : "", 
                                                         arg12 != null ? arg12.ToString() : "", 
                                                         arg13 != null ? arg13.ToString() : ""});
            }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2, object arg3, object arg4, object arg5, object arg6, object arg7, object arg8, object arg9, object arg10, object arg11, object arg12, object arg13, object arg14)
        {
            string values = string.Empty;
            if (callType == "Entered") 
            {
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "", 
                                                         arg2 != null ? arg2.ToString() : "", 
                                                         arg3 != null ? arg3.ToString() : "", 
                                                         arg4 != null ? arg4.ToString() : "", 
                                                         arg5 != null ? arg5.ToString() : "", 
                                                         arg6 != null ? arg6.ToString() : "", 
                                                         arg7 != null ? arg7.ToString() : "", 
                                                         arg8 != null ? arg8.ToString() : "", 
                                                         arg9 != null ? arg9.ToString() : "", 
                                                         arg10 != null ? arg10.ToString() : "", 
                                                         arg11 != null ? arg11.ToString() : "", 
                                                         arg12 != null ? arg12.ToString() : "", 
                                                         arg13 != null ? arg13.ToString() : "", 
                                                         arg14 != null ? arg14.ToString() : "" });
            }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2, object arg3, object arg4, object arg5, object arg6, object arg7, object arg8, object arg9, object arg10, object arg11, object arg12, object arg13, object arg14, object arg15)
        {
            string values = string.Empty;
            if (callType == "Entered") 
            {
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "", 
                                                         arg2 != null ? arg2.ToString() : "", 
                                                         arg3 != null ? arg3.ToString() : "", 
                                                         arg4 != null ? arg4.ToString() : "", 
                                                         arg5 != null ? arg5.ToString() : "", 
                                                         arg6 != null ? arg6.ToString() : "", 
                                                         arg7 != null ? arg7.ToString() : "", 
                                                         arg8 != null ? arg8.ToString() : "", 
                                                         arg9 != null ? arg9.ToString() : "", 
                                                         arg10 != null ? arg10.ToString() : "", 
                                                         arg11 != null ? arg11.ToString() : "", 
                                                         arg12 != null ? arg12.ToString() : "", 
                                                         arg13 != null ? arg13.ToString() : "", 
                                                         arg14 != null ? arg14.ToString() : "", 
                                                         arg15 != null ? arg15.ToString() : "" });
            }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }

        public static void LogUserFnDetails(String fileName, String callType, string methodName, string lineDetails, object arg1, object arg2, object arg3, object arg4, object arg5, object arg6, object arg7, object arg8, object arg9, object arg10, object arg11, object arg12, object arg13, object arg14, object arg15, object arg16)
        {
            string values = string.Empty;
            if (callType == "Entered")
            {
                // Sixteen arguments is the largest overload. A traced method with more parameters
                // has no matching entry point in this class.
                values = string.Join(",", new string[] { arg1 != null ? arg1.ToString() : "", 
                                                         arg2 != null ? arg2.ToString() : "", 
                                                         arg3 != null ? arg3.ToString() : "", 
                                                         arg4 != null ? arg4.ToString() : "", 
                                                         arg5 != null ? arg5.ToString() : "", 
                                                         arg6 != null ? arg6.ToString() : "", 
                                                         arg7 != null ? arg7.ToString() : "", 
                                                         arg8 != null ? arg8.ToString() : "", 
                                                         arg9 != null ? arg9.ToString() : "", 
                                                         arg10 != null ? arg10.ToString() : "", 
                                                         arg11 != null ? arg11.ToString() : "", 
                                                         arg12 != null ? arg12.ToString() : "", 
                                                         arg13 != null ? arg13.ToString() : "", 
                                                         arg14 != null ? arg14.ToString() : "", 
                                                         arg15 != null ? arg15.ToString() : "", 
                                                         arg16 != null ? arg16.ToString() : "" });
            }
            LogUserFnDetailsCommon(fileName, callType, methodName, lineDetails, values);
        }


        /// <summary>
        /// Writes one indented line to the file for this process and thread, then forwards the same
        /// record over IPC.
        /// </summary>
        public static void LogUserFnDetailsCommon(String fileName, String callType, string methodName, string lineDetails, string values)
        {
            // Stays null unless the per-thread file already exists. This is what lets a
            // pre-created file switch logging on for one thread while the config flag is off.
            string path = null;
            if (_logPath.Length > 0)
            {
                // File name is "<logPath>\\<process id>.<thread id>.log"; it is used only if it
                // already exists and is never created here.
                String logFileName = string.Format("{0}\\{1}.{2}.log", _logPath, Convert.ToString(Process.GetCurrentProcess().Id), Convert.ToString(Thread.CurrentThread.ManagedThreadId));
                // Example: _logPath "C:\logs", process 4120 and managed thread 7 give
                // "C:\logs\4120.7.log". ManagedThreadId is the CLR's thread number, not the
                // operating system's.
                if (File.Exists(logFileName) == true)
                {
                    path = logFileName;
                    Trace.WriteLine("TraceLogger => logfile: " + path);
                }
                else
                {
                    Trace.WriteLine("TraceLogger => logfile doesn't exist " + logFileName);
                }
            }
            else
            {
                Trace.WriteLine("TraceLogger => Logfile path is null or empty");
            }

            // Logging proceeds when the enable flag is set, or when the per-thread log file
            // exists, which then replaces the caller's file name.
            bool perform = true;
            // If logging is enabled, lines go to the caller's fileName even when a per-thread file
            // exists. If it is disabled and a per-thread file exists, lines go to that file. If it
            // is disabled and there is no such file, the method returns before the depth counter
            // or the list is touched.
            if ((perform == true) && (_logEnable))
            {
                perform = false;
            }

            if ((perform == true) && (null != path))
            {
                // fileName now points at the per-thread file. Both the append below and
                // CallIPCFunc, including its error files, use this path.
                fileName = path;
                perform = false;
            }

            if ((true == perform))
            {
                return;
            }
            
            // With logging enabled and no per-thread file, the caller's file name is used as
            // given; null here would throw.
            fileName = fileName.Trim();
            // A whitespace-only name becomes empty after Trim and is dropped, again without any
            // change to the depth.
            if (fileName.Length <= 0)
            {
                return;
            }
            string logStr = string.Empty;
            string tabString = string.Empty;
            // Depth rises before the line is built, so the first entered method is indented one
            // level.
            lock (funcList)
            {
                // All threads share one depth counter and one list. Calls from interleaved threads
                // therefore indent one another: thread A entering at depth 1 and then thread B
                // entering gives B's line depth 2.
                if (callType == "Entered")
                {
                    tabCount++;
                    // The stored depth is what the call-site methods read back through LastIndexOf
                    // when they indent calls made from inside this method.
                    FuncData data = new FuncData(methodName, tabCount);
                    funcList.Add(data);
                    tabString = getTabs(tabCount);
                    // Example: the first entry of Foo with line details "a.cs:10" and values "1,2"
                    // gives "   Entered;Foo;a.cs:10;[1,2]", with three leading spaces.
                    logStr = tabString + callType + ";" + methodName;
                    if (lineDetails != null && lineDetails.Length > 0)
                    {
                      logStr += ";" + lineDetails;
                    }
                    // values must not be null here. The overloads always pass a string, but a
                    // direct caller passing null would throw on Length.
                    if (values.Length > 0)
                    {
                       logStr += ";" + "[" + values + "]";
                    }
                    logStr += "\r\n";
                }
                else
                {
                    // Exit lines use the depth before it is lowered, so they align with the matching
                    // "Entered" line.
                    tabString = getTabs(tabCount);
                    // Exit lines separate the call type from the name with a space instead of ";"
                    // and never carry argument values. An exit of Foo at depth 1 gives "   Exited
                    // Foo" when the call type is "Exited".
                    logStr = tabString + callType + " " + methodName;
                    if (lineDetails != null && lineDetails.Length > 0)
                    {
                        logStr += ";" + lineDetails;
                    }
                    logStr += "\r\n";
                    // Unmatched exits leave the depth unchanged; with recursion the earliest
                    // same-named entry is the one removed.
                    FuncData foundFunc = funcList.Find(fdata => fdata.funcName == methodName);
                    // Example of recursion: Foo is entered at depths 1 and 2. The first exit finds
                    // the depth-1 entry, lowers the depth to 1 and removes that entry. The list
                    // then still holds the depth-2 record, and call-site lookups for Foo read
                    // depth 2.
                    if (foundFunc != null)
                    {
                        tabCount--;
                        funcList.Remove(foundFunc);
                    }
                }
                // AppendAllText creates the file if it is missing, but throws if the folder does
                // not exist. Any exception reaches the traced method after the depth and list have
                // already changed. Holding the lock keeps lines from different threads from mixing
                // inside the file.
                File.AppendAllText(fileName, logStr);
            }
            // IPC record: "<indent><callType>|<method>|<line details>|<values>".
            logStr = string.Format("{0}|{1}|{2}|{3}", tabString + callType, methodName, lineDetails, values);
            // The record is sent outside the lock, so IPC records from different threads can reach
            // the server in a different order than the file lines. Example record: "
            // Entered|Foo|a.cs:10|1,2".
            CallIPCFunc(fileName, logStr);
        }

        /// <summary>
        /// Same depth tracking as LogUserFnDetailsCommon but writes straight to the given file with
        /// no enable check or IPC.
        /// </summary>
        public static void LogUserFnDetailsForCmd(String fileName, String callType, string methodName,  object values, string lineDetails)
        {
            // values is one object formatted with ToString. An array therefore shows its type
            // name, such as "System.Object[]", rather than its elements.
            string logStr = string.Empty;
            lock (funcList)
            {
                if (callType == "Entered")
                {
                    tabCount++;
                    FuncData data = new FuncData(methodName, tabCount);
                    funcList.Add(data);
                    // Entry lines here use spaces instead of ";". Depth 1, method Foo, values "x"
                    // and details "L5" give "   Entered Foo [x] L5".
                    logStr = getTabs(tabCount) + callType + " " + methodName;
                    if (values != null)
                    {
                        string valueStr = values.ToString();
                        logStr = logStr + " " + "[" + valueStr + "]";
                    }
                    if (lineDetails != null && lineDetails.Length > 0)
                    {
                        logStr += " " + lineDetails;
                    }
                    logStr += "\r\n";
                }
                else
                {
                    // Exit lines in this variant drop lineDetails entirely, unlike
                    // LogUserFnDetailsCommon.
                    logStr = getTabs(tabCount) + callType + " " + methodName + "\r\n";

                    FuncData foundFunc = funcList.Find(fdata => fdata.funcName == methodName);
                    if (foundFunc != null)
                    {
                        tabCount--;
                        funcList.Remove(foundFunc);
                    }
                }
                // There is no file-existence check. The file is created if missing, and an
                // exception propagates to the caller after the depth has already changed.
                File.AppendAllText(fileName, logStr);
            }
        }

        /// <summary>
        /// Has no effect of its own. Calling it forces the static constructor to run, which
        /// registers the channel and loads the configuration.
        /// </summary>
        public static void TestLib()
        {

        }

        /// <summary>
        /// Updates the call list and depth only; the built line is not written. Unlike the other
        /// entry paths, the stored depth is the one before the increment.
        /// </summary>
        public static void LogUserFnDetailsEmpty(String fileName, String typeName, string methodName, string argList, String codeFileName, int codeLineNumber, int codeColumnNumber, string extraArg)
        {
            String logLine = getTabs(tabCount) + "Start " + typeName + "." + methodName + "(" + argList + "); " + codeFileName + "; " + codeLineNumber.ToString() + ":" + codeColumnNumber.ToString() + "\r\n";
            lock (funcList)
            {
                // The stored name has the form "<type>.<method>", the same form the call-site
                // methods build when they search for a parent.
                FuncData data = new FuncData(typeName + "." + methodName, tabCount);
                funcList.Add(data);
                // Because the depth is stored before the increment, a call site under this entry
                // is indented to the stored depth plus one. That equals the new depth: entering at
                // depth 0 stores 0, the depth becomes 1, and the call site gets level 1.
                tabCount++;
            }
        }

        /// <summary>
        /// Indents a call-site line one level below the latest logged entry of the parent method,
        /// or at level 1 when the parent is not in the list.
        /// </summary>
        public static void LogSysFnDetails(String fileName, String parentTypeName, string parentMethodName, string argList, String codeFileName, int codeLineNumber, int codeColumnNumber, string methodName)
        {
            int tabVal = 0;
            // Only the index returned by the search is used, and matching goes through FuncData's
            // equality. The probe's own depth value does not set the indent.
            FuncData data = new FuncData(parentTypeName + "." + parentMethodName, tabVal);
            lock (funcList)
            {
                // Searching from the end picks the most recently added matching entry, so the
                // latest logged call of the parent sets the indent.
                int index = funcList.LastIndexOf(data);
                if (index != -1)
                {
                    tabVal = funcList[index].tabValue;
                }
                // Example: a parent stored at depth 2 gives level 3, which is nine spaces. A
                // parent that is not found gives level 1, which is three spaces.
                tabVal++;
                String logLine = getTabs(tabVal) + "Call " + methodName + " <-- " + parentTypeName + "." + parentMethodName + "(" + argList + ") - " + codeFileName + "-" + codeLineNumber.ToString() + ":" + codeColumnNumber.ToString() + "\r\n";
                // There is no enable check and no per-thread file selection; the caller's path is
                // appended to directly.
                File.AppendAllText(fileName, logLine);
            }

            string ipcMessage = string.Format("1|{0}|{1}|{2}|{3}|{4}.{5}({6})", methodName, codeFileName, codeLineNumber, codeColumnNumber, parentTypeName, parentMethodName, argList );
            CallIPCFunc(fileName, ipcMessage);

        }

        /// <summary>
        /// Uses the same parent lookup and indent as LogSysFnDetails, but puts the parent in
        /// brackets, uses ";" separators and sends no IPC record. Example: "Call Bar[Ns.Foo(int
        /// x)]; a.cs; 12:5".
        /// </summary>
        public static void LogSysFnDetailsForCmd(String fileName, String parentTypeName, string parentMethodName, string argList, String codeFileName, int codeLineNumber, int codeColumnNumber, string methodName)
        {
            int tabVal = 0;
            FuncData data = new FuncData(parentTypeName + "." + parentMethodName, tabVal);
            lock (funcList)
            {
                int index = funcList.LastIndexOf(data);
                if (index != -1)
                {
                    tabVal = funcList[index].tabValue;
                }
                tabVal++;
                string logLine = getTabs(tabVal) + "Call " + methodName + "[" + parentTypeName + "." + parentMethodName + "(" + argList + ")]; " + codeFileName + "; " + codeLineNumber.ToString() + ":" + codeColumnNumber.ToString() + "\r\n";
                File.AppendAllText(fileName, logLine);
            }

        }

        /// <summary>
        /// Computes the line only; nothing is written or sent.
        /// </summary>
        public static void LogSysFnDetailsEmpty(String fileName, String parentTypeName, string parentMethodName, string argList, String codeFileName, int codeLineNumber, int codeColumnNumber, string methodName)
        {
            int tabVal = 0;
            FuncData data = new FuncData(parentTypeName + "." + parentMethodName, tabVal);
            lock (funcList)
            {
                // Only the lookup runs under the lock. The indent is then computed from a local
                // copy of the depth.
                int index = funcList.LastIndexOf(data);
                if (index != -1)
                {
                    tabVal = funcList[index].tabValue;
                }
            }
            tabVal++;
            String logLine = getTabs(tabVal) + "Call " + methodName + "[" + parentTypeName + "." + parentMethodName + "(" + argList + ")]; " + codeFileName + "; " + codeLineNumber.ToString() + ":" + codeColumnNumber.ToString() + "\r\n";

        }

        /// <summary>
        /// No indentation or depth tracking; IPC record type 0 ends with a "-" field.
        /// </summary>
        public static void LogUserFnDetailsByIPC(String fileName, String typeName, string methodName, string argList, String codeFileName, int codeLineNumber, int codeColumnNumber, string extraArg)
        {
            string logLine = "Start " + typeName + "." + methodName + "(" + argList + ") - " + codeFileName + "-" + codeLineNumber.ToString() + ":" + codeColumnNumber.ToString() + "\r\n";
            // The lock orders this append with the other writers, although no depth or list state
            // is touched.
            lock (funcList)
            {
                File.AppendAllText(fileName, logLine);
            }

            // Record type 0 has the form "0|Ns.C.Foo(int x)|a.cs|12|5|-". That is six fields, the
            // same count as a type 1 record.
            string ipcMessage = string.Format("0|{0}.{1}({2})|{3}|{4}|{5}|-", typeName, methodName, argList, codeFileName, codeLineNumber, codeColumnNumber );
            CallIPCFunc(fileName, ipcMessage);
        }

        public static void LogSysFnDetailsByIPC(String fileName, String parentTypeName, string parentMethodName, string argList, String codeFileName, int codeLineNumber, int codeColumnNumber, string methodName)
        {
            // The arrow here is "-->", while LogSysFnDetails writes "<--", and no indent is added.
            // The IPC record is built exactly as in LogSysFnDetails.
            String logLine = "Call " + methodName + " --> " + parentTypeName + "." + parentMethodName + "(" + argList + ") - " + codeFileName + "-" + codeLineNumber.ToString() + ":" + codeColumnNumber.ToString() + "\r\n";
            lock (funcList)
            {
                File.AppendAllText(fileName, logLine);
            }
            string ipcMessage = string.Format("1|{0}|{1}|{2}|{3}|{4}.{5}({6})", methodName, codeFileName, codeLineNumber, codeColumnNumber, parentTypeName, parentMethodName, argList);
            CallIPCFunc(fileName, ipcMessage);
        }

        /// <summary>
        /// Connects lazily on first use. Any failure to connect or send sets ipcError, which stops
        /// later attempts, and writes the exception text to a file.
        /// </summary>
        public static void CallIPCFunc(string fileName, string message)
        {
            Trace.WriteLine("TraceLogger => CallIPCFunc called " + fileName);
            // ipcError is checked first. After one failure, every later call skips the connect
            // step and returns at the null check below without retrying.
            if (ipcclient == null && ipcError == false)
            {
                // The URL names the server's IPC port "TraceLoggerServer" and the object URI
                // "TraceLoggerMessage.rem". A server has to publish the object under both names
                // for sends to succeed.
                try
                {
                    // Activator.GetObject returns a proxy without contacting the server, so a
                    // missing server usually shows up on the first send, not here.
                    ipcclient = (ITraceLoggerIPC)Activator.GetObject(typeof(ITraceLoggerIPC), "ipc://TraceLoggerServer/TraceLoggerMessage.rem");
                }
                catch (Exception e)
                {
                    Trace.WriteLine("TraceLogger => exception found in connect" + e.ToString());
                    // Connect failures are appended to the log file itself, while send failures
                    // below go to a separate "<fileName>.error" file. Neither write takes the
                    // funcList lock.
                    File.AppendAllText(fileName, e.ToString());                   
                    ipcError = true;
                    ipcclient = null;
                }
            }
            if (ipcclient == null)
            {
                Trace.WriteLine("TraceLogger => ipcclient is null");
                return;
            }
            try
            {
                // This is where an absent or unreachable server usually surfaces, as an exception
                // from the proxy call.
                ipcclient.LogFuncDetails(message);
            }
            catch (Exception e)
            {
                Trace.WriteLine("TraceLogger => exception found in log" + e.ToString());                
                // Example: fileName "C:\logs\4120.7.log" puts the exception text in
                // "C:\logs\4120.7.log.error".
                File.AppendAllText(fileName + ".error", e.ToString());
                // Setting the flag disables IPC for the rest of the process. File logging carries
                // on unaffected.
                ipcError = true;
                ipcclient = null;
            }
        }

        /// <summary>
        /// Returns true once a proxy exists; this does not prove the server is reachable.
        /// </summary>
        public static bool CheckIPCAvailable()
        {
            // Shares the same fields as CallIPCFunc, so a proxy created here is reused by the next
            // send.
            if (ipcclient == null && ipcError == false)
            {
                try
                {
                    ipcclient = (ITraceLoggerIPC)Activator.GetObject(typeof(ITraceLoggerIPC), "ipc://TraceLoggerServer/TraceLoggerMessage.rem");
                    return true;
                }
                catch (Exception)
                {
                    ipcError = true;
                    ipcclient = null;
                }
            }
            else if( ipcclient != null)
            {
                return true;
            }
            // Returns false only when a failure has set ipcError. Nothing here clears that flag,
            // so once false the result stays false.
            return false;
        }
        /// <summary>
        /// Builds readable SQL text by replacing each parameter name in CommandText with its value.
        /// The command is not executed; the string is only returned for logging.
        /// </summary>
        private static string SqlCommandToString(object obj)
        {
            // The cast throws for any other type. ConvertObjectToString calls this method only
            // when the runtime type's full name is exactly SqlCommand.
            SqlCommand command = (SqlCommand)obj;
            string cmdStr = command.CommandText;
            // Longer names go first, so "@p10" is not taken for "@p1" followed by "0".
            foreach (SqlParameter para in command.Parameters.Cast<SqlParameter>().OrderByDescending(p => p.ParameterName.Length))
            {
                // string.Replace is ordinal and case-sensitive and replaces every occurrence.
                // "@ID" in the text is therefore not matched by a parameter named "@id".
                switch (para.SqlDbType)
                {
                    case SqlDbType.Bit:
                        // Bit values are written as 1 or 0; a DBNull value is written as the other
                        // types write it.
                        object bitValue = (para.Value is Boolean) ? (object)(((Boolean)para.Value) ? 1 : 0) : para.Value;
                        // Example: a Bit parameter @active with value true turns "active=@active"
                        // into "active=1".
                        cmdStr = cmdStr.Replace(para.ParameterName, string.Format("{0}", bitValue));
                        break;
                    case SqlDbType.Int:
                        // Int values are inserted unquoted. A null value formats as an empty
                        // string, leaving "a=" in the text.
                        cmdStr = cmdStr.Replace(para.ParameterName, string.Format("{0}", para.Value));
                        break;
                    case SqlDbType.VarChar:
                        // Example: a VarChar parameter @name with value "abc" turns "name=@name"
                        // into "name='abc'".
                        cmdStr = cmdStr.Replace(para.ParameterName, string.Format("\'{0}\'", para.Value));
                        break;
                    default:
                        // Every other type is quoted, numeric types such as Decimal included.
                        // Values use string.Format with the current culture, so dates and decimals
                        // follow local formatting.
                        cmdStr = cmdStr.Replace(para.ParameterName, string.Format("\'{0}\'", para.Value));
                        break;
                }
                
            }
            // Example: "a=@p1 AND b=@p10" with @p1 Int 5 and @p10 VarChar "x". @p10 is replaced
            // first, giving "b='x'", and then @p1 gives "a=5".
            return cmdStr;
        }

        /// <summary>
        /// Every element, the last one included, is followed by a comma. {1, null} gives "1,null,",
        /// and an empty array gives "".
        /// </summary>
        private static string ArrayToString(object obj)
        {
            string str = "";
            System.Array arr = (System.Array)obj;
            // foreach over System.Array visits every element of any rank in row order, so a 2x2
            // array is flattened with no row breaks. Nested arrays recurse through
            // ConvertObjectToString.
            foreach (Object element in arr)
            {
                str = str + ConvertObjectToString(element) + "," ;
            }
            return str;
        }

        /// <summary>
        /// Used by the single-argument overload and, recursively, by ArrayToString. null becomes
        /// the word "null", where the other overloads write an empty field.
        /// </summary>
        private static string ConvertObjectToString(object obj)
        {
            string str = "";
            if (obj == null)
            {
                return "null";
            }

            // Matches on the exact runtime type name; every array is taken as "System.Array".
            switch (obj is System.Array ? "System.Array" : obj.GetType().FullName)
            {
                // Only this exact full name matches. Any type with a different full name falls
                // through to the default ToString.
                case "System.Data.SqlClient.SqlCommand":
                    str = SqlCommandToString(obj);
                    break;
                case "System.Array":
                    str = ArrayToString(obj);
                    break;

                // Strings pass through unchanged, so an empty string argument contributes nothing
                // to the line.
                case "System.String":
                    str = (string)obj;
                    break;

                default:
                    // The default ToString of many types, such as lists and dictionaries, returns
                    // only the type name.
                    str = obj.ToString();
                    break;
            }
            return str;
        }

        /// <summary>
        /// Reads the config file path from the HKLM "defaultConfig" value and returns the log path
        /// read from that file, or "" on any failure.
        /// </summary>
        public static String GetLogPath(string regPath)
        {
            String productInstallationPath = string.Empty;
            RegistryKey key = null;
            try
            {
                // Opens the HKLM key read-only. On 64-bit Windows, a 32-bit process reads the
                // WOW6432Node view of this key.
                key = Registry.LocalMachine.OpenSubKey(regPath, /* writable */ false);
                if (key != null)
                {
                    // A missing value gives null, and File.Exists then returns false.
                    productInstallationPath = (string)key.GetValue("defaultConfig");
                    Trace.WriteLine("TraceLogger => Configfile path: " + productInstallationPath);
                    if (File.Exists(productInstallationPath) == true)
                    {
                        // Returns _logPath as it stands after the read. A config file without
                        // logPath therefore yields "", and the constructor then also tries the
                        // file beside the DLL.
                        return ReadConfiguration(productInstallationPath);
                    }
                    else
                    {
                        Trace.WriteLine("TraceLogger => config file doesn't exist!");
                        return "";
                    }
                }
                else
                {
                    Trace.WriteLine("TraceLogger => Failed to open subkey");
                }
                
            }
            catch (Exception e)
            {
                // Registry errors, such as missing read access, end here and produce "".
                Trace.WriteLine("TraceLogger => Exception while opening registry " + e.Message);
            }
            finally
            {
                // finally closes the key on every path, including the early returns above.
                if (key != null) key.Close();
            }
            return "";
        }

        /// <summary>
        /// Sets _logPath and _logEnable from the text of the logPath and loggingEnable elements and
        /// stops once both have been seen.
        /// </summary>
        private static string ReadConfiguration(string configFile)
        {
            FileInfo fileInfo = new FileInfo(configFile);
            if (fileInfo.Exists == true)
            {
                XmlTextReader reader = null;
                String elementName = string.Empty;
                bool logPathRead = false;
                bool logEnableRead = false;
                try
                {
                    // XmlTextReader reads forward only, and the file stays open until the finally
                    // block closes it.
                    reader = new XmlTextReader(configFile);
                    // Clearing the resolver stops external entities and DTDs from being fetched
                    // while parsing.
                    reader.XmlResolver = null;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {

                            case XmlNodeType.Element: // The node is an element.
                                // reader.Name includes any prefix, so a prefixed element such as
                                // "cfg:logPath" does not match the names tested below.
                                elementName = reader.Name;
                                break;

                            // XmlTextReader reports indentation between elements as Whitespace
                            // nodes and CDATA content as CDATA nodes, not Text. Layout whitespace
                            // never reaches this case, and a value wrapped in CDATA is ignored.
                            case XmlNodeType.Text:
                                // elementName holds the most recent element name, so text is assigned
                                // to the innermost element opened before it.
                                if (elementName == "logPath")
                                {
                                    // The value is kept as-is, without trimming, so "<logPath>
                                    // C:\logs </logPath>" keeps its surrounding spaces.
                                    _logPath = reader.Value;
                                    logPathRead = true;
                                }
                                else if (elementName == "loggingEnable")
                                {
                                    // Marked as seen whatever the text is, so a value such as " 1"
                                    // or "true" still counts and leaves logging off.
                                    logEnableRead = true;
                                    // Only the exact text "1" enables logging.
                                    if (reader.Value == "1")
                                    {
                                        _logEnable = true;
                                    }
                                    else
                                    {
                                        _logEnable = false;
                                    }
                                }
                                break;

                            case XmlNodeType.Attribute:
                                break;
                            case XmlNodeType.EndElement:
                                break;
                        }
                        // Reading stops at the first point where both elements have been seen. A
                        // repeat of either element after that point is not read, but a repeat that
                        // comes before the other element overwrites the first value.
                        if (logPathRead == true && logEnableRead == true) break;
                    }
                }
                catch (Exception e)
                {
                    // A broken file leaves what was read before the fault.
                    Trace.WriteLine("TraceLogger => Exception while reading " + configFile + " " + e.Message);
                }
                finally
                {
                    // Close releases the file even when parsing threw part-way through.
                    if (reader != null) reader.Close();
                }
            }

            // Returns the current _logPath even if the file lacked logPath, so an earlier value or
            // "" comes back.
            return _logPath;
        }
    }
}
