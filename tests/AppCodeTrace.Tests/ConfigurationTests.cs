/*
 * Checks that InstrumentorConfiguration reads each XML setting into its fields. It also checks
 * that ReplaceEnvVariables expands environment references and resolves a bare logger file name
 * against a given folder. A missing or malformed file must be refused, with its path printed to
 * the console.
 */
using System;
using System.IO;
using Instrumentor;
using Xunit;
using static AppCodeTrace.Tests.Helpers;

namespace AppCodeTrace.Tests
{
    public class ConfigurationTests
    {
        [Fact]
        public void ReadsEachSettingAndExpandsPaths()
        {
            string file = Path.Combine(NewDir(), "a.config");
            File.WriteAllText(file, "<AppCodeTrace><backupPath>%ACT_TEST_ROOT%/backup</backupPath>"
                + "<traceLogPath>/var/logs</traceLogPath><traceLogDllPath>TraceLogger.dll</traceLogDllPath>"
                + "<traceSysCalls>0</traceSysCalls><PatchType>2</PatchType><loggingEnable>1</loggingEnable></AppCodeTrace>");
            // The variable only needs to exist by the time ReplaceEnvVariables runs.
            Environment.SetEnvironmentVariable("ACT_TEST_ROOT", "/srv/act");

            InstrumentorConfiguration config = new InstrumentorConfiguration();
            Assert.True(config.ReadConfiguration(file));
            // A setting of 0 reads as false, and the number 2 is kept as PatchType.
            Assert.False(config.traceSysCalls);
            Assert.Equal(2, config.PatchType);

            config.ReplaceEnvVariables("/opt/tool");
            Assert.Equal("/srv/act/backup", config.backupPath);
            Assert.Equal("/var/logs", config.traceLogPath);
            // The relative logger name is joined to the given folder with a backslash, even on
            // this platform; an absolute path such as /var/logs is left unchanged.
            Assert.Equal("/opt/tool\\TraceLogger.dll", config.traceLogDllPath);
        }

        [Fact]
        public void UnreadableFileIsRefusedWithItsReason()
        {
            StringWriter console = new StringWriter();
            TextWriter old = Console.Out;
            // Console output is captured so the refusal messages can be checked; the finally block
            // restores it even when an assertion throws.
            Console.SetOut(console);
            try
            {
                Assert.False(new InstrumentorConfiguration().ReadConfiguration(Path.Combine(NewDir(), "none.config")));
                string broken = Path.Combine(NewDir(), "broken.config");
                // PatchType must parse as a number, so a word there makes reading fail.
                File.WriteAllText(broken, "<AppCodeTrace><PatchType>high</PatchType></AppCodeTrace>");
                Assert.False(new InstrumentorConfiguration().ReadConfiguration(broken));
            }
            finally
            {
                Console.SetOut(old);
            }
            Assert.Contains("none.config", console.ToString());
            Assert.Contains("broken.config", console.ToString());
        }
    }
}
