/*
 * Tests the instrumentation library directly, on copies of the sample assembly. CecilWrapper lists
 * classes and methods. TraceInjectorCecil patches a file while honouring ExcludedAssembly, and the
 * result is read back with Mono.Cecil to look for calls to TraceLogger::LogUserFnDetails. Other
 * tests cover a failed patch that leaves the input untouched, exclusion matching, listing string
 * literals through StatusCallback, single-method injection, tree and map helpers, and parsing
 * trace lines into TraceMessage.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using Instrumentor;
using Instrumentor.Lib;
using Instrumentor.UI;
using Mono.Cecil;
using Xunit;
using static AppCodeTrace.Tests.Helpers;

namespace AppCodeTrace.Tests
{
    public class InstrumentorTests
    {
        [Fact]
        public void J6_ClassesAndMethods()
        {
            CecilWrapper wrapper = new CecilWrapper();
            string error = string.Empty;
            Assert.True(wrapper.ReadFile(SampleCopy(), ref error));
            // Class names come back without their namespace and are sorted before comparing.
            // Method names keep declaration order, with the constructor listed as .ctor.
            Assert.Equal(new[] { "Calculator", "Excluded", "Program" }, wrapper.GetClassList().OrderBy(n => n));
            Assert.Equal(new[] { "Add", "Greet", ".ctor" }, wrapper.GetMethodList("Calculator"));
            // An unknown class gives null, not an empty list.
            Assert.Null(wrapper.GetMethodList("Missing"));

            string notAssembly = Path.Combine(NewDir(), "notes.dll");
            File.WriteAllText(notAssembly, "not an assembly");
            Assert.False(wrapper.ReadFile(notAssembly, ref error));
            // A file that is not an assembly is refused, and the reason is placed in the ref error
            // string.
            Assert.Contains("invalid", error);
        }

        static bool CallsLogger(MethodDefinition method)
        {
            // A method counts as patched if any instruction's operand, in string form, names the
            // logger entry point; no reference to the logger's types is needed.
            return method.Body.Instructions.Any(i => i.Operand != null && i.Operand.ToString().Contains("TraceLogger::LogUserFnDetails"));
        }

        /// <summary>
        /// Builds an injector that writes its backup beside config and its log into a fresh folder,
        /// using the given logger assembly.
        /// </summary>
        static TraceInjectorCecil Injector(string config, string logger)
        {
            TraceInjectorCecil injector = new TraceInjectorCecil();
            injector.BackupDirectoryPath = Path.Combine(Path.GetDirectoryName(config), "backup");
            injector.LogFilePath = Path.Combine(NewDir(), "SampleApp.exe.log");
            injector.TraceDllPath = logger;
            injector.ConfigFilePath = config;
            return injector;
        }

        [Fact]
        public void J7_ExcludedClassesAndMethodsStayUntouched()
        {
            string app = SampleCopy(), config = WriteConfig("1");
            ExcludedAssembly excluded = new ExcludedAssembly();
            excluded.AddClass("Excluded");
            excluded.AddMethod("Greet");
            TraceInjectorCecil injector = Injector(config, Path.Combine(OutDir, "TraceLogger.dll"));
            string result;
            // The result string is passed as the assertion message, so a failure shows the
            // injector's reason.
            Assert.True(injector.ProcessFile(app, ref excluded, out result), result);

            AssemblyDefinition patched = AssemblyDefinition.ReadAssembly(app);
            TypeDefinition calculator = patched.MainModule.GetType("SampleApp.Calculator");
            Assert.True(CallsLogger(calculator.Methods.First(m => m.Name == "Add")));
            Assert.False(CallsLogger(calculator.Methods.First(m => m.Name == "Greet")));
            // Every method of the excluded class, its constructor included, must be free of logger
            // calls.
            Assert.DoesNotContain(patched.MainModule.GetType("SampleApp.Excluded").Methods, CallsLogger);

            StringWriter text = new StringWriter();
            excluded.DumpXML(new XmlTextWriter(text), "\t\t");
            // The dump lists only the method pattern, wrapped in CDATA with CRLF line ends; the
            // excluded class does not appear in it.
            Assert.Equal("\t<excludeCalls>\r\n\t\t<pattern><![CDATA[Greet]]></pattern>\r\n\t</excludeCalls>\r\n", text.ToString());
        }

        [Fact]
        public void FailedPatchLeavesTheInputAsItWas()
        {
            // TraceLogger.dll under another name, without its overloads for more than one argument.
            AssemblyDefinition shortLogger = AssemblyDefinition.ReadAssembly(Path.Combine(OutDir, "TraceLogger.dll"));
            // Renaming gives this assembly an identity separate from the TraceLogger the test
            // project already loads.
            shortLogger.Name.Name = "ShortLogger";
            TypeDefinition loggerType = shortLogger.MainModule.GetType("TraceLogger.TraceLogger");
            // ToList copies the matching overloads first, so the method collection is not changed
            // while it is being enumerated.
            foreach (MethodDefinition method in loggerType.Methods.Where(m => m.Name == "LogUserFnDetails" && m.Parameters.Count > 5).ToList())
                loggerType.Methods.Remove(method);
            string logger = Path.Combine(NewDir(), "TraceLogger.dll");
            shortLogger.Write(logger);

            string app = SampleCopy();
            byte[] original = File.ReadAllBytes(app);
            TraceInjectorCecil injector = Injector(WriteConfig("1"), logger);
            ExcludedAssembly excluded = new ExcludedAssembly();
            string result;

            // Calculator.Add takes two arguments: nothing is written, though later classes patch.
            Assert.False(injector.ProcessFile(app, ref excluded, out result));
            // The input keeps its original bytes, so ProcessFile writes only when every method
            // succeeds.
            Assert.Equal(original, File.ReadAllBytes(app));

            AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(app);
            MethodDefinition add = assembly.MainModule.GetType("SampleApp.Calculator").Methods.First(m => m.Name == "Add");
            // The instruction count before the failed call shows that a method which cannot be
            // patched is left as it was.
            int count = add.Body.Instructions.Count;
            // The logger type comes from the shortened file, so no overload exists for Add's two
            // arguments and the injection fails.
            Assert.False(injector.InstrumentMethod(assembly, add, System.Reflection.Assembly.LoadFrom(logger).GetType("TraceLogger.TraceLogger"), out result));
            Assert.Equal(count, add.Body.Instructions.Count);

            // Without a configuration path the file is refused, and the reason mentions the
            // configuration.
            injector.ConfigFilePath = null;
            Assert.False(injector.ProcessFile(app, ref excluded, out result));
            Assert.Contains("configuration", result);
        }

        [Fact]
        public void ExclusionsMatchExactlyOrByPattern()
        {
            ExcludedAssembly excluded = new ExcludedAssembly();
            // Adding the same pattern twice returns false the second time.
            Assert.True(excluded.AddClass("Cache.*Item"));
            Assert.False(excluded.AddClass("Cache.*Item"));
            // With the pattern flag, the text works as a case-insensitive regular expression, so
            // Cache.*Item matches the CACHE…Item inside MyCACHEDItem.
            Assert.True(excluded.IsClassExcluded("MyCACHEDItem", true));
            // Without the flag, a name must equal the stored text exactly, case included, so only
            // the literal Cache.*Item matches.
            Assert.False(excluded.IsClassExcluded("MyCacheItem", false));
            Assert.True(excluded.IsClassExcluded("Cache.*Item", false));
            Assert.False(excluded.IsClassExcluded("cache.*item", false));
            // No methods were excluded, so no method name matches.
            Assert.False(excluded.IsMethodExcluded("Run", true));
        }

        [Fact]
        public void J8_StringLiterals()
        {
            List<string> posted = new List<string>();
            TraceInjectorCecil injector = new TraceInjectorCecil();
            // Each literal in the file is posted through StatusCallback; the list is sorted
            // ordinally before comparing, so posting order does not matter.
            injector.StatusCallback = posted.Add;
            injector.ShowStringsInFile(SampleCopy());
            Assert.Equal(new[] { "Hello ", "skipped", "world" }, posted.OrderBy(s => s, System.StringComparer.Ordinal));

            posted.Clear();
            Assert.False(injector.ShowStringsInFile(Path.Combine(NewDir(), "none.dll")));
            // A missing file posts exactly one message and returns false.
            Assert.Equal(new[] { "Supplied file doesn't exist" }, posted);
        }

        [Fact]
        public void J13_OlderInjectionPrintsTheMethodName()
        {
            string app = SampleCopy();
            AssemblyDefinition assembly = AssemblyDefinition.ReadAssembly(app);
            MethodDefinition skip = assembly.MainModule.GetType("SampleApp.Excluded").Methods.First(m => m.Name == "Skip");
            // This overload inserts a call that prints the method name; running the written copy
            // shows that extra line before Skip's own output.
            Assert.True(new TraceInjectorCecil().InstrumentMethod(assembly, skip));
            string patched = Path.Combine(NewDir(), "SampleApp.exe");
            assembly.Write(patched);
            Assert.Equal("5\nHello world\nFunction called Skip\nskipped\n", RunMono(Path.GetDirectoryName(patched), patched, ""));
        }

        [Fact]
        public void J12_TreeChecksAndFunctionMaps()
        {
            TreeNode root = new TreeNode("root");
            TreeNode child = root.Nodes.Add("child");
            TreeNode grandChild = child.Nodes.Add("grandchild");
            root.Nodes.Add("leaf");
            // Checking applies only to descendants: every node below root is checked, but root
            // keeps its state.
            Utility.CheckAllChildNodes(root, true);
            Assert.True(child.Checked && grandChild.Checked && root.Nodes[1].Checked);
            Assert.False(root.Checked);
            Utility.CheckAllChildNodes(child, false);
            Assert.False(grandChild.Checked);
            // Unchecking from child reaches the grandchild, while child itself stays checked.
            Assert.True(child.Checked);

            HashSet<FunctionMap> maps = new HashSet<FunctionMap> { new FunctionMap("A.Run") };
            // Equality and hashing follow the name alone, so a map built with a list item still
            // matches one built without.
            Assert.Contains(new FunctionMap("A.Run", new DotNetLib.Windows.Forms.ContainerListViewItem()), maps);
            Assert.DoesNotContain(new FunctionMap("A.Stop"), maps);
            // Comparing with a plain string gives false, even when the text is the same.
            Assert.False(new FunctionMap("A.Run").Equals("A.Run"));
        }

        [Fact]
        public void TraceMessageParsesEachField()
        {
            TraceMessage full = new TraceMessage("   Entered|NS.C::M|/src/a.cs?12?5|7,x");
            Assert.Equal(new object[] { (ushort)1, "Entered", "NS.C::M", "a.cs", "/src/a.cs", 12, 5, "7,x" },
                new object[] { full.Type, full.Ftype, full.FuncName, full.FileName, full.FileNameWithPath, full.LineNo, full.ColumnNo, full.Values });

            TraceMessage bare = new TraceMessage("      Returned|NS.C::M|/src/b.cs");
            // With no ? parts, line and column default to 0, and a missing values field is null;
            // Type is 2 for Returned.
            Assert.Equal(new object[] { (ushort)2, "b.cs", 0, 0, null }, new object[] { bare.Type, bare.FileName, bare.LineNo, bare.ColumnNo, bare.Values });

            TraceMessage other = new TraceMessage("Called|NS.C::M|/src/c.cs?x?7");
            // A line part that is not a number, x here, becomes 0, while column 7 still parses;
            // Type is 0 for Called.
            Assert.Equal(new object[] { (ushort)0, 0, 7 }, new object[] { other.Type, other.LineNo, other.ColumnNo });

            StringWriter text = new StringWriter();
            full.DumpXML(new XmlTextWriter(text), "\t");
            // The dump writes name, line, column and an empty CONTENTS element, each on its own
            // CRLF-ended line after the prefix.
            Assert.Equal("\t<NAME><![CDATA[NS.C::M]]></NAME>\r\n\t<LINE>12</LINE>\r\n\t<COLUMN>5</COLUMN>\r\n\t<CONTENTS><![CDATA[]]></CONTENTS>\r\n", text.ToString());
        }
    }
}
