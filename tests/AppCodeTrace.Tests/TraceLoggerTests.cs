/*
 * Calls TraceLogger's static entry points in process and checks both the text written to the log
 * file and the records that reach the receiver ServerFixture starts. All tests share that one
 * fixture through the TraceLogger collection, so they run one at a time. Each constructor clears
 * the received list and resets _logEnable and _logPath, which are static and would otherwise carry
 * over between tests. The last test patches and runs the sample to see where the logger finds its
 * configuration.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Instrumentor;
using Xunit;
using static AppCodeTrace.Tests.Helpers;
using Logger = TraceLogger.TraceLogger;

namespace AppCodeTrace.Tests
{
    /// <summary>
    /// A receiver runs before any test of the collection calls TraceLogger, whose first failed
    /// send would otherwise stop IPC for the rest of the process.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// The receiver's callback adds each record while holding a lock on this list.
        /// </summary>
        public readonly List<string> Received = new List<string>();
        public readonly TraceLoggerMessage Message;

        public ServerFixture()
        {
            // Start returns the message object whose OnMessageReceived event delivers each record
            // as a string.
            Message = TraceLoggerServer.Start();
            Message.OnMessageReceived += message => { lock (Received) Received.Add(message); };
        }

        public void Dispose()
        {
            TraceLoggerServer.Stop();
        }
    }

    [CollectionDefinition("TraceLogger")]
    public class TraceLoggerCollection : ICollectionFixture<ServerFixture> { }

    [Collection("TraceLogger")]
    public class TraceLoggerTests
    {
        readonly ServerFixture server;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test writes to a log file in its own
        /// folder.
        /// </summary>
        readonly string file = Path.Combine(NewDir(), "app.dll.log");

        public TraceLoggerTests(ServerFixture server)
        {
            this.server = server;
            server.Received.Clear();
            Logger._logEnable = true;
            // An empty path sends records to the file passed with each call;
            // PerThreadFileReplacesTheCallersFile sets a folder here instead.
            Logger._logPath = "";
        }

        [Fact]
        public void J9_RecordsArriveAtTheReceiver()
        {
            Logger.LogUserFnDetails(file, "Entered", "NS.C::Run", "/src/a.cs?12?5", 7, "x");
            Logger.LogUserFnDetails(file, "Returned", "NS.C::Run", "-?-?-");

            // Received is read straight away, which relies on each send being delivered before its
            // call returns.
            TraceMessage entered = new TraceMessage(server.Received[0]);
            Assert.Equal(new object[] { (ushort)1, "NS.C::Run", "a.cs", 12, 5, "7,x" },
                new object[] { entered.Type, entered.FuncName, entered.FileName, entered.LineNo, entered.ColumnNo, entered.Values });
            TraceMessage returned = new TraceMessage(server.Received[1]);
            Assert.Equal(new object[] { (ushort)2, "NS.C::Run", 0 }, new object[] { returned.Type, returned.FuncName, returned.LineNo });
        }

        [Fact]
        public void J14_OtherRecordForms()
        {
            Logger.LogUserFnDetailsForCmd(file, "Entered", "A.Run", "x", "a.cs:1");
            Logger.LogSysFnDetailsForCmd(file, "A", "Run", "x", "a.cs", 2, 3, "Sys.Call");
            Logger.LogSysFnDetails(file, "A", "Run", "x", "a.cs", 2, 3, "Sys.Call");
            Logger.LogUserFnDetailsForCmd(file, "Returned", "A.Run", null, null);
            Logger.LogSysFnDetails(file, "A", "Run", "x", "a.cs", 4, 5, "Sys.Late");
            Logger.LogUserFnDetailsByIPC(file, "B", "Go", "y", "b.cs", 6, 7, "");
            Logger.LogSysFnDetailsByIPC(file, "B", "Go", "y", "b.cs", 6, 7, "Sys.X");

            // These forms write at the depth kept by the call list: Sys.Call sits one level under
            // A.Run, and once A.Run returns, Sys.Late is back at depth 1. The ByIPC forms write
            // without indentation. Only the Sys and ByIPC forms reach the receiver, as |-separated
            // kind (1 for a system call, 0 for a user start), name, file, line, column and caller,
            // with - when there is no caller.
            Assert.Equal(new[] {
                "   Entered A.Run [x] a.cs:1",
                "      Call Sys.Call[A.Run(x)]; a.cs; 2:3",
                "      Call Sys.Call <-- A.Run(x) - a.cs-2:3",
                "   Returned A.Run",
                "   Call Sys.Late <-- A.Run(x) - a.cs-4:5",
                "Start B.Go(y) - b.cs-6:7",
                "Call Sys.X --> B.Go(y) - b.cs-6:7" }, File.ReadAllLines(file));
            Assert.Equal(new[] {
                "1|Sys.Call|a.cs|2|3|A.Run(x)",
                "1|Sys.Late|a.cs|4|5|A.Run(x)",
                "0|B.Go(y)|b.cs|6|7|-",
                "1|Sys.X|b.cs|6|7|B.Go(y)" }, server.Received);
        }

        [Fact]
        public void DepthFollowsTheCallList()
        {
            // Each Entered adds three spaces and each Returned is written at the depth of its
            // entry. Returned for Unknown, which never entered, is written at the current depth
            // and removes no level, so Inner still returns at six spaces.
            Logger.LogUserFnDetails(file, "Entered", "Outer", "");
            Logger.LogUserFnDetails(file, "Entered", "Inner", "i.cs?1?2", null);
            Logger.LogUserFnDetails(file, "Entered", "Pair", "", null, "b");
            Logger.LogUserFnDetails(file, "Returned", "Pair", "", null, "b");
            Logger.LogUserFnDetails(file, "Returned", "Unknown", "");
            Logger.LogUserFnDetails(file, "Returned", "Inner", "");
            Logger.LogUserFnDetails(file, "Called", "Sys.Call", "");
            Logger.LogUserFnDetails(file, "Returned", "Outer", "");

            // A single null argument shows as [null], but null followed by b shows as [,b]; no
            // arguments gives no brackets, and a location is kept as given.
            Assert.Equal(new[] {
                "   Entered;Outer",
                "      Entered;Inner;i.cs?1?2;[null]",
                "         Entered;Pair;[,b]",
                "         Returned Pair",
                "      Returned Unknown",
                "      Returned Inner",
                "   Called Sys.Call",
                "   Returned Outer" }, File.ReadAllLines(file));
            // Receiver records keep the indentation, use | separators, and leave empty fields for
            // an empty location or values.
            Assert.Equal("   Entered|Outer||", server.Received[0]);
            Assert.Equal("         Entered|Pair||,b", server.Received[2]);
        }

        [Fact]
        public void ThreadsLoggingAtOnceKeepTheDepth()
        {
            List<Exception> errors = new List<Exception>();
            Thread[] threads = new Thread[4];
            for (int t = 0; t < threads.Length; t++)
            {
                string name = "T" + t;
                threads[t] = new Thread(() =>
                {
                    try
                    {
                        // Four threads each log 300 Entered/Returned pairs, 2400 lines in all.
                        for (int i = 0; i < 300; i++)
                        {
                            Logger.LogUserFnDetails(file, "Entered", name, "");
                            Logger.LogUserFnDetails(file, "Returned", name, "");
                        }
                    }
                    catch (Exception e)
                    {
                        lock (errors) errors.Add(e);
                    }
                });
                threads[t].Start();
            }
            foreach (Thread thread in threads)
                thread.Join();
            Assert.Empty(errors);

            Logger.LogUserFnDetails(file, "Entered", "After", "");
            Logger.LogUserFnDetails(file, "Returned", "After", "");
            Assert.Equal("   Entered;After", File.ReadAllLines(file)[threads.Length * 600]);
        }

        [Fact]
        public void SqlCommandArgumentShowsItsValues()
        {
            SqlCommand command = new SqlCommand("UPDATE t SET a = @a WHERE b = @b");
            command.Parameters.Add("@a", SqlDbType.Bit).Value = DBNull.Value;
            command.Parameters.Add("@b", SqlDbType.Bit).Value = true;
            Logger.LogUserFnDetails(file, "Entered", "Save", "", command);
            Logger.LogUserFnDetails(file, "Returned", "Save", "");
            // An SqlCommand argument is shown as its text, with each parameter replaced by its
            // value: DBNull becomes empty and a true bit becomes 1.
            Assert.Equal("   Entered;Save;[UPDATE t SET a =  WHERE b = 1]", File.ReadAllLines(file)[0]);
        }

        [Fact]
        public void PerThreadFileReplacesTheCallersFile()
        {
            string dir = NewDir();
            Logger._logEnable = false;
            Logger._logPath = dir;
            Logger.LogUserFnDetails(file, "Entered", "Off", "");
            Assert.False(File.Exists(file));
            Assert.Empty(server.Received);

            // The per-thread file is named <process id>.<managed thread id>.log in _logPath,
            // joined with a backslash as the logger expects.
            string perThread = dir + "\\" + Process.GetCurrentProcess().Id + "." + Thread.CurrentThread.ManagedThreadId + ".log";
            File.WriteAllText(perThread, "Trace for request\n");
            // That file's presence makes this thread log again even though _logEnable stays false,
            // and its records replace writes to the caller's file.
            Logger.LogUserFnDetails(file, "Entered", "On", "");
            Logger.LogUserFnDetails(file, "Returned", "On", "");
            Assert.False(File.Exists(file));
            // Records are appended after the existing text, with CRLF line ends.
            Assert.Equal("Trace for request\n   Entered;On\r\n   Returned On\r\n", File.ReadAllText(perThread));
        }

        [Fact]
        public void J14_ConfigurationFromRegistryElseBesideTheLogger()
        {
            string app = SampleCopy(), config = WriteConfig("0");
            // With the configuration written from "0", running the patched program leaves no log.
            RunTool("-input " + app + " -config " + config);
            string log = Path.Combine(Path.GetDirectoryName(config), "logs", "SampleApp.exe.log");

            RunMono(Path.GetDirectoryName(app), app, "");
            Assert.False(File.Exists(log));

            // A broken configuration beside the logger, and another process's TraceLogger with
            // the same TMPDIR (this one's), leave the program running.
            File.WriteAllText(Path.Combine(Path.GetDirectoryName(app), "AppCodeTrace.config"), "<AppCodeTrace><logPath>");
            Assert.Equal("5\nHello world\nskipped\n", RunMono(Path.GetDirectoryName(app), app, "", null, Path.GetTempPath()));
            Assert.False(File.Exists(log));

            // The folder follows Mono's file-based registry layout: a values.xml under
            // LocalMachine/software/appcodetrace holding the string value defaultConfig, which is
            // the path of a configuration written from "1".
            string registry = NewDir(), key = Path.Combine(registry, "LocalMachine", "software", "appcodetrace");
            Directory.CreateDirectory(key);
            File.WriteAllText(Path.Combine(key, "values.xml"), "<values><value name=\"defaultConfig\" type=\"string\">"
                + WriteConfig("1", NewDir()) + "</value></values>");
            // With that registry in use, the patched program finds the enabled configuration and
            // writes the log again.
            RunMono(Path.GetDirectoryName(app), app, "", registry);
            Assert.Contains("   Entered;System.Void SampleApp.Program::Main(System.String[]);-?-?-", File.ReadAllLines(log));
        }
    }
}
