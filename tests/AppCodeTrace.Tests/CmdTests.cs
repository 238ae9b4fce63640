/*
 * Drives the command-line patcher from start to finish through RunTool, and checks both its
 * console text and the files it leaves behind. Each test works on a fresh copy from SampleCopy,
 * usually paired with a configuration from WriteConfig, so patching one copy never touches another
 * test's files. The tests cover refused arguments, the backup and logger copy that a patch makes,
 * and the trace the patched program writes when run under Mono. They also cover the Silverlight
 * manifest edit, the -rw rewrite and the order in which options are read.
 */
using System.IO;
using Xunit;
using static AppCodeTrace.Tests.Helpers;

namespace AppCodeTrace.Tests
{
    /// <summary>AppCodeTraceCmd as its user starts it: the built exe under Mono.</summary>
    public class CmdTests
    {
        /// <summary>
        /// The usage line the tool prints whenever it refuses its arguments; the tests match it as
        /// a substring of the whole output.
        /// </summary>
        const string Usage = "AppCodeTraceCmd -input <input file> [-config <config file>] [-silverlight]";

        /// <summary>
        /// Patches app with the given configuration and returns the tool's output for the
        /// assertions.
        /// </summary>
        static string Patch(string app, string config)
        {
            return RunTool("-input " + app + " -config " + config);
        }

        [Fact]
        public void J1_HelpForMissingArguments()
        {
            // With no arguments at all, the tool prints its usage.
            Assert.Contains(Usage, RunTool(""));
            string app = SampleCopy();

            string output = RunTool("-input " + app + ".missing");
            Assert.Contains("Input file doesn't exist", output);
            Assert.Contains(Usage, output);

            // The configuration path names a file that was never written, so the tool refuses it
            // before patching.
            output = RunTool("-input " + app + " -config " + app + ".config");
            Assert.Contains("Configuration file doesn't exist", output);
            Assert.Contains(Usage, output);
            // A refused run must not copy TraceLogger.dll beside the input.
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(app), "TraceLogger.dll")));
        }

        [Fact]
        public void J2_PatchBacksUpAndCopiesTheLogger()
        {
            string app = SampleCopy(), config = WriteConfig("1");
            string dir = Path.GetDirectoryName(app), configDir = Path.GetDirectoryName(config);

            // A successful patch keeps the original as SampleApp.exe.bak under backup beside the
            // configuration. It puts TraceLogger.dll and AppCodeTrace.config beside the input, and
            // rewrites the input so that its bytes differ from the backup.
            Assert.Contains(app + " patched successfully", Patch(app, config));
            Assert.True(File.Exists(Path.Combine(configDir, "backup", "SampleApp.exe.bak")));
            Assert.True(File.Exists(Path.Combine(dir, "TraceLogger.dll")));
            Assert.True(File.Exists(Path.Combine(dir, "AppCodeTrace.config")));
            Assert.NotEqual(File.ReadAllBytes(app), File.ReadAllBytes(Path.Combine(configDir, "backup", "SampleApp.exe.bak")));

            // A second run on the same file reports it as already patched.
            Assert.Contains("is already patched", Patch(app, config));

            // A configuration already beside the input stays as it is.
            app = SampleCopy();
            string beside = Path.Combine(Path.GetDirectoryName(app), "AppCodeTrace.config");
            File.Copy(config, beside);
            Assert.Contains(app + " patched successfully", Patch(app, beside));
            // The contents are compared, so copying the configuration onto its own path must leave
            // the text whole.
            Assert.Equal(File.ReadAllText(config), File.ReadAllText(beside));
        }

        [Fact]
        public void J3_PatchedProgramWritesItsTrace()
        {
            string app = SampleCopy(), config = WriteConfig("1");
            Patch(app, config);

            // Patching must not change what the program prints.
            Assert.Equal("5\nHello world\nskipped\n", RunMono(Path.GetDirectoryName(app), app, ""));

            // The trace log is written under logs beside the configuration, named after the input
            // file with .log added.
            string log = Path.Combine(Path.GetDirectoryName(config), "logs", "SampleApp.exe.log");
            string[] lines = File.ReadAllLines(log);
            // Records are indented three spaces per call depth, so Main is at depth 1 and the
            // methods it calls are at depth 2. An Entered record carries the signature, the
            // location field (here -?-?-) and, for a method with arguments, their values in
            // brackets, e.g. [2,3] for Add(2,3). A generic method logs its parameter type as T.
            Assert.Equal("   Entered;System.Void SampleApp.Program::Main(System.String[]);-?-?-", lines[0]);
            Assert.Contains("      Entered;System.Int32 SampleApp.Calculator::Add(System.Int32,System.Int32);-?-?-;[2,3]", lines);
            Assert.Contains("      Returned System.Int32 SampleApp.Calculator::Add(System.Int32,System.Int32);-?-?-", lines);
            Assert.Contains("   Called System.Int32 SampleApp.Calculator::Add(System.Int32,System.Int32);-?-?-", lines);
            Assert.Contains("      Entered;System.String SampleApp.Calculator::Greet(System.String);-?-?-;[world]", lines);
            Assert.Contains("      Entered;T SampleApp.Program::Echo(T);-?-?-;[5]", lines);
            Assert.Contains("      Returned System.Void SampleApp.Program::Check(System.Int32);-?-?-", lines);
            Assert.Equal("   Returned System.Void SampleApp.Program::Main(System.String[]);-?-?-", lines[lines.Length - 1]);

            // No receiver runs: the first send fails, is written once, and no later send is tried.
            string error = File.ReadAllText(log + ".error");
            // Splitting on the exception name and subtracting one counts its occurrences.
            Assert.Equal(1, error.Split(new[] { "RemotingException" }, System.StringSplitOptions.None).Length - 1);
        }

        [Fact]
        public void J4_SilverlightManifestGainsOneLoggerPart()
        {
            string app = SampleCopy();
            string manifest = Path.Combine(Path.GetDirectoryName(app), "AppManifest.xaml");
            // A minimal manifest with a single AssemblyPart, for the application itself.
            File.WriteAllText(manifest, "<Deployment xmlns=\"http://schemas.microsoft.com/client/2007/deployment\" "
                + "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"><Deployment.Parts>"
                + "<AssemblyPart x:Name=\"SampleApp\" Source=\"SampleApp.exe\" /></Deployment.Parts></Deployment>");

            // Without -config, -silverlight uses the tool's own configuration and writes it beside
            // the input as AppCodeTrace.Config, spelled with that capital C.
            Assert.Contains("patched successfully", RunTool("-input " + app + " -silverlight"));
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(app), "AppCodeTrace.Config")));
            // A second run shows the manifest edit adds the logger part only once across runs.
            RunTool("-input " + app + " -silverlight");

            string text = File.ReadAllText(manifest);
            // Counting the Source attribute the same way as above must give exactly one logger
            // part.
            Assert.Equal(1, text.Split(new[] { "Source=\"TraceLogger.dll\"" }, System.StringSplitOptions.None).Length - 1);
            Assert.Contains("<AssemblyPart x:Name=\"TraceLogger\" Source=\"TraceLogger.dll\" />", text);
        }

        [Fact]
        public void J5_ReadWriteKeepsTheProgramRunning()
        {
            string app = SampleCopy();
            // -rw reads the assembly and writes it back; the rewritten program must behave as
            // before, and no logger is copied beside it.
            Assert.Contains(app + " written successfully", RunTool("-input " + app + " -rw -config " + WriteConfig("1")));
            Assert.Equal("5\nHello world\nskipped\n", RunMono(Path.GetDirectoryName(app), app, ""));
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(app), "TraceLogger.dll")));
        }

        [Fact]
        public void ArgumentsParseInOrder()
        {
            string app = SampleCopy(), config = WriteConfig("1");

            // A -config after -silverlight wins over the silverlight configuration.
            RunTool("-input " + app + " -silverlight -config " + config);
            // The backup beside the WriteConfig configuration proves the later -config was the one
            // used.
            Assert.True(File.Exists(Path.Combine(Path.GetDirectoryName(config), "backup", "SampleApp.exe.bak")));

            // An unknown option ends parsing, and -input with no value leaves no input.
            Assert.Contains(Usage, RunTool("-bogus -input " + app));
            // -input given as the last argument has no value to take, so the tool prints its
            // usage.
            Assert.Contains(Usage, RunTool("-input"));
        }
    }
}
