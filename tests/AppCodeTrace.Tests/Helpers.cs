using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// TraceLogger keeps its depth, call list and IPC state in statics: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AppCodeTrace.Tests
{
    static class Helpers
    {
        public static readonly string OutDir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string ToolExe = Path.Combine(OutDir, "AppCodeTraceCmd.exe");
        public static readonly string RepoDir = Path.GetFullPath(Path.Combine(OutDir, "../../../../.."));

        // The build makes the shipped configuration's folders beside AppCodeTraceCmd.exe; the tests
        // run the copy of the tool in their own folder.
        static Helpers()
        {
            Directory.CreateDirectory(Path.Combine(OutDir, "backup"));
            Directory.CreateDirectory(Path.Combine(OutDir, "logs"));
        }

        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "act-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>A copy of SampleApp.exe alone in a new folder.</summary>
        public static string SampleCopy()
        {
            string target = Path.Combine(NewDir(), "SampleApp.exe");
            File.Copy(Path.Combine(OutDir, "SampleApp.exe"), target);
            return target;
        }

        /// <summary>A configuration whose folders lie in a new folder; returns its path.</summary>
        public static string WriteConfig(string loggingEnable, string logPath = "")
        {
            string dir = NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "backup"));
            Directory.CreateDirectory(Path.Combine(dir, "logs"));
            string file = Path.Combine(dir, "AppCodeTrace.config");
            File.WriteAllText(file, "<AppCodeTrace><backupPath>" + dir + "/backup</backupPath><traceLogPath>" + dir
                + "/logs</traceLogPath><traceLogDllPath>TraceLogger.dll</traceLogDllPath><logPath>" + logPath
                + "</logPath><loggingEnable>" + loggingEnable + "</loggingEnable></AppCodeTrace>");
            return file;
        }

        /// <summary>
        /// Runs a program under Mono with MONO_IOMAP=all and a TMPDIR of its own unless one is given;
        /// returns what it printed.
        /// </summary>
        public static string RunMono(string workDir, string exe, string args, string registry = null, string tmp = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "\"" + exe + "\" " + args);
            info.WorkingDirectory = workDir;
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            info.EnvironmentVariables["TMPDIR"] = tmp ?? NewDir();
            if (registry != null)
                info.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process proc = Process.Start(info))
            {
                string output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                Assert.True(proc.ExitCode == 0, exe + " exited with " + proc.ExitCode + ": " + output);
                return output;
            }
        }

        public static string RunTool(string args)
        {
            return RunMono(OutDir, ToolExe, args);
        }
    }
}
