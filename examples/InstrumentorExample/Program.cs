/*
 * A command-line example that picks one of four actions from its first argument: list classes and
 * methods, show string literals, patch with exclusions, or print live trace records. Main checks
 * both the command word and the argument count. Anything else prints the usage lines. Each action
 * builds its own objects, so the actions share no state.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Instrumentor;
using Instrumentor.Lib;

namespace InstrumentorExample
{
    /// <summary>
    /// The Instrumentor library's calls that AppCodeTraceCmd does not make: listing classes and
    /// methods, string literals, patching with exclusions, and receiving live records.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // With no arguments the command is an empty string, which matches nothing and falls
            // through to the usage text.
            string command = args.Length > 0 ? args[0] : "";
            if (command == "classes" && args.Length == 2)
                ShowClasses(args[1]);
            else if (command == "strings" && args.Length == 2)
                ShowStrings(args[1]);
            else if (command == "exclude" && args.Length >= 3)
                PatchWithExclusions(args);
            else if (command == "live")
                ShowLiveRecords();
            else
            {
                Console.WriteLine("InstrumentorExample classes <assembly>");
                Console.WriteLine("InstrumentorExample strings <assembly>");
                Console.WriteLine("InstrumentorExample exclude <assembly> <config file> [-class <name>] [-method <name>]...");
                Console.WriteLine("InstrumentorExample live");
            }
        }

        static void ShowClasses(string file)
        {
            CecilWrapper wrapper = new CecilWrapper();
            string error = string.Empty;
            // On failure the reason comes back through error, and listing stops before any class
            // is read.
            if (!wrapper.ReadFile(file, ref error))
            {
                Console.WriteLine("Error: " + error);
                return;
            }
            foreach (string className in wrapper.GetClassList())
            {
                Console.WriteLine(className);
                foreach (string method in wrapper.GetMethodList(className))
                    Console.WriteLine("    " + method);
            }
        }

        static void ShowStrings(string file)
        {
            TraceInjectorCecil injector = new TraceInjectorCecil();
            injector.StatusCallback = Console.WriteLine;
            injector.ShowStringsInFile(file);
        }

        static void PatchWithExclusions(string[] args)
        {
            ExcludedAssembly excluded = new ExcludedAssembly();
            // Options are read in pairs from index 3, and a flag other than -class or -method
            // skips its pair. A trailing flag with no value is dropped: for "exclude a.dll c.cfg
            // -class Foo -method", i=3 adds Foo, then i=5 fails 6 < 6.
            for (int i = 3; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "-class")
                    excluded.AddClass(args[i + 1]);
                else if (args[i] == "-method")
                    excluded.AddMethod(args[i + 1]);
            }

            InstrumentorConfiguration config = new InstrumentorConfiguration();
            // The exclusions are gathered before the configuration is read. A configuration that
            // can't be read ends the action after ReadConfiguration prints its reason.
            if (!config.ReadConfiguration(args[2]))
                return;
            config.ReplaceEnvVariables(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));

            TraceInjectorCecil injector = new TraceInjectorCecil();
            injector.BackupDirectoryPath = config.backupPath;
            // For traceLogPath "C:\logs" and assembly "app.dll" this gives "C:\logs\app.dll.log".
            injector.LogFilePath = config.traceLogPath + "\\" + Path.GetFileName(args[1]) + ".log";
            injector.TraceDllPath = config.traceLogDllPath;
            injector.ConfigFilePath = args[2];
            injector.StatusCallback = Console.WriteLine;
            string result;
            // The boolean result is ignored, so result is printed either way: a path on success,
            // error text on failure.
            injector.ProcessFile(args[1], ref excluded, out result);
            Console.WriteLine(result);

            // The exclusions are dumped after ProcessFile, since it received the list by ref.
            XmlTextWriter writer = new XmlTextWriter(Console.Out);
            excluded.DumpXML(writer, "\t\t");
            writer.Flush();
        }

        static void ShowLiveRecords()
        {
            TraceLoggerMessage receiver = TraceLoggerServer.Start();
            XmlTextWriter writer = new XmlTextWriter(Console.Out);
            // One writer serves every record and is flushed after each one, so each record appears
            // as soon as it arrives.
            receiver.OnMessageReceived += delegate(string message)
            {
                TraceMessage record = new TraceMessage(message);
                Console.WriteLine("{0} (type {1}) in {2} values [{3}]", record.Ftype, record.Type, record.FileName, record.Values);
                record.DumpXML(writer, "\t");
                writer.Flush();
            };
            Console.WriteLine("Receiving on ipc://TraceLoggerServer/TraceLoggerMessage.rem; press Enter to stop.");
            // Records keep arriving until Enter is pressed, and then the server is stopped.
            Console.ReadLine();
            TraceLoggerServer.Stop();
        }
    }
}
