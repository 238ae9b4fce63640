/*
 * Patches one .NET assembly so that its methods call a trace logger, driven by command-line
 * switches and a configuration file. Main first has ParseArguments fill this Program instance's
 * fields. It then reads the configuration, replaces its environment variables using the
 * executable's directory, and copies settings from both sources onto a TraceInjectorCecil. With
 * -rw the file is patched in place through ReadAndWriteFile and Main stops there. Otherwise
 * ProcessFile patches it, and for Silverlight input the neighbouring AppManifest.xaml gains a
 * TraceLogger part. All status and error text goes to standard output through logMessage.
 */
using System;
using System.IO;
using System.Xml;  
using System.Reflection;
using Instrumentor;
using Instrumentor.Lib;

namespace AppCodeTraceCmd
{
    class Program
    {
        /// <summary>
        /// _configFile holds the configuration path; null means a -config file was named but not
        /// found, which makes ParseArguments fail.
        /// </summary>
        private string _configFile, _inputFile;
        /// <summary>
        /// Set by the -rw and -silverlight switches; -rw selects the in-place patch path in Main.
        /// </summary>
        private bool _readwriteFlag = false, _silverlightFlag=false;

        public string ConfigFile
        {
            get { return _configFile; }
            set { _configFile = value; }
        }

        public string InputFile
        {
            get { return _inputFile; }
            set { _inputFile = value; }
        }

        public bool ReadWriteFlag
        {
            get { return _readwriteFlag; }
            set { _readwriteFlag = value; }
        }

        public bool SilverlightFlag
        {
            get { return _silverlightFlag; }
            set { _silverlightFlag = value; }
        }

        /// <summary>
        /// Until -input is seen there is no input file, and the configuration defaults to the
        /// relative name AppCodeTrace.config.
        /// </summary>
        public Program() {
            InputFile    = null;
            ConfigFile   = "AppCodeTrace.config";
            _readwriteFlag   = false;
            _silverlightFlag = false;
        }

        /// <summary>
        /// Walks args left to right and stops at the first unknown token, at a missing value or at
        /// a nonexistent file, so later arguments are never read. For example, "-input a.dll -x
        /// -rw" sets the input, stops at -x and still returns true, with -rw ignored. The order of
        /// switches matters: -silverlight overwrites ConfigFile, so "-config c -silverlight" ends
        /// with the Silverlight configuration while "-silverlight -config c" ends with c.
        /// </summary>
        public bool ParseArguments(string[] args)
        {
            bool ret = false;
            int i = 0;

            while( i < args.Length ) 
            {
                if( args[i] == "-input" ) 
                {
                    // A trailing -input with no value stops parsing; if no earlier -input
                    // succeeded, InputFile stays null and the method returns false.
                    if (i + 1 >= args.Length)
                        break;
                    // The pre-increment moves onto the value, so the ++i at the loop's end lands
                    // on the next switch.
                    string input = args[++i].Trim();
                    FileInfo info = new FileInfo(input);
                    // On a missing file an earlier valid input is kept: "-input a.dll -input
                    // missing.dll" prints the message yet returns true with a.dll.
                    if (!info.Exists)
                    {
                        Console.WriteLine("Input file doesn't exist, please supply a valid file along with path!!!");
                        break;
                    }
                    InputFile = input;
                } 
                else if( args[i] == "-config" ) 
                {
                    if (i + 1 >= args.Length)
                        break;
                    string config = args[++i].Trim();
                    FileInfo info = new FileInfo(config);
                    if (!info.Exists)
                    {
                        Console.WriteLine("Configuration file doesn't exist, please supply a valid file along with path!!!");
                        // Clearing ConfigFile forces a false result even when a valid input was
                        // given.
                        ConfigFile = null;
                        break;
                    }
                    ConfigFile = config;
                } 
                else if( args[i] == "-silverlight" )
                {
                    // Built from the executing assembly's directory with backslash separators, so
                    // this ignores the relative default.
                    ConfigFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)
                        + "\\silverlight\\AppCodeTrace.Config";
                    SilverlightFlag = true;
                    
                }
                else if (args[i] == "-rw")
                {
                    _readwriteFlag = true;
                }
                else 
                    break;
                // Advances past the switch just handled.
                ++i;
            }

            // ConfigFile has a default and is cleared only by a missing -config file, so this
            // succeeds when a valid -input was seen and no named configuration is missing.
            if (InputFile != null && ConfigFile != null)
                ret = true;

            return ret;
        }

        /// <summary>
        /// Shown by Main whenever ParseArguments returns false.
        /// </summary>
        public void PrintHelp()
        {
            Console.WriteLine("AppCodeTraceCmd v1.0!! - .NET Application Tracer");
            Console.WriteLine("(c) 2010-2011 Zenrero Solutions Pvt. Ltd");
            Console.WriteLine("http://apptracer.example/tools.html");
            Console.WriteLine("AppCodeTraceCmd -input <input file> [-config <config file>] [-silverlight]");
            Console.WriteLine("AppCodeTraceCmd -input <input file>      Input file to be patched.");
            Console.WriteLine("AppCodeTraceCmd -silverlight             Input file is a silverlight application.");
            Console.WriteLine("AppCodeTraceCmd -config <config file>    Configuration file of AppCodeTrace. By default, it is AppCodeTrace.config\n");
            Console.WriteLine("AppCodeTraceCmd -input c:\\test\\app.dll");
            Console.WriteLine("AppCodeTraceCmd -input c:\\test\\app.dll -config AppCodeTrace.config");
            Console.WriteLine("AppCodeTraceCmd -input c:\\test\\app.dll -silverlight");
        }

        static void Main(string[] args)
        {
            Program prog = new Program();

            if (!prog.ParseArguments(args))
            {
                prog.PrintHelp();
                return;
            }
            Console.WriteLine("Input file is " + prog.InputFile);

            //Read Configuration file, specified at command line
            InstrumentorConfiguration instrConfig = new InstrumentorConfiguration();
            // Main stops without patching when the configuration cannot be read.
            if (!instrConfig.ReadConfiguration(prog.ConfigFile))
            {
                return ;
            }

            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // The executable's directory is passed so that environment-variable placeholders in
            // the configuration can be expanded against it.
            instrConfig.ReplaceEnvVariables(path);

            TraceInjectorCecil injector = new TraceInjectorCecil();
            // Entry and exit hooks call the same logger function.
            injector.EntryFunctionName = "LogUserFnDetails";
            injector.ExitFunctionName = "LogUserFnDetails";
            injector.BackupDirectoryPath = instrConfig.backupPath;
            // The log is named after the input file, e.g. c:\test\app.dll gives
            // <traceLogPath>\app.dll.log.
            injector.LogFilePath = instrConfig.traceLogPath + "\\" 
                + Path.GetFileName(prog.InputFile).Trim() + ".log";
            injector.TraceDllPath = instrConfig.traceLogDllPath;
            injector.ConfigFilePath = prog.ConfigFile;
            injector.DoTraceSysCalls = instrConfig.traceSysCalls;
            injector.PatchLevel = (ushort)instrConfig.PatchType;

            // Routes the injector's status reports to standard output.
            TraceInjectorCecil.PatchStatusCallback callback = new TraceInjectorCecil.PatchStatusCallback(logMessage);
            injector.StatusCallback = callback;

            // Refuses to patch a file another process holds, before any read or backup happens.
            if( !ObjectHandles.IsFileWritable(prog.InputFile) ) 
            {
                logMessage(prog.InputFile + " is already being accessed by other application so can't be patched.");
                return;
            }

            // On failure the injector leaves error text here, which the failure messages print.
            string modifiedFilePath = "";
            ExcludedAssembly excAssembly = new ExcludedAssembly();

            //Considerations for Windows locked application - read - patch - write

            if (prog.ReadWriteFlag == true)
            {
                /*  To write to windows locked application, first we need to read,patch,and write the locked file concurrently.
                 *  Following function does the same.
                 */
                if (injector.ReadAndWriteFile(prog.InputFile, prog.InputFile, out modifiedFilePath))
                {
                    // The input path is both source and destination, so success means the file was
                    // rewritten in place.
                    logMessage(prog.InputFile + " written successfully");
                }
                else
                {
                    logMessage("Failed to write " + prog.InputFile + " , error: "+ modifiedFilePath);
                }
                // The -rw path returns here, skipping ProcessFile and the manifest update even
                // when -silverlight was given.
                return;
            }

            // excAssembly is passed by reference, so the injector may fill it in.
            if ( injector.ProcessFile(prog.InputFile, ref excAssembly, out modifiedFilePath) )
            {
                logMessage(prog.InputFile + " patched successfully");

                if (prog.SilverlightFlag == true)
                {
                    // The manifest is expected beside the input file; if it is absent, the patched
                    // file is left without a manifest change.
                    string xamlpath = Path.GetDirectoryName(prog.InputFile).Trim() + 
                        "\\AppManifest.xaml";
                    if (File.Exists(xamlpath))
                    {
                        ModifyAppManifest(xamlpath);
                    }
                }
            }
            else
            {
                logMessage("Failed to patch " + prog.InputFile + " , error: "+ modifiedFilePath);
            }
        }

        /// <summary>
        /// Adds a TraceLogger AssemblyPart under the first Deployment.Parts element unless one is
        /// already listed. A manifest with no Deployment.Parts element or no AssemblyPart elements
        /// is left untouched, and the file is written only when a part was added.
        /// </summary>
        public static void ModifyAppManifest(string appmanifestpath) 
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, external DTDs or entities are not fetched while loading.
            doc.XmlResolver = null;
            try
            {
                doc.Load(appmanifestpath);
                XmlNodeList nodes = doc.GetElementsByTagName("AssemblyPart");
                XmlNodeList deploynodes = doc.GetElementsByTagName("Deployment.Parts");
                bool alreadyListed = false;
                bool manifestChanged = false;

                if (deploynodes.Count > 0 && nodes.Count > 0)
                {
                    foreach (XmlNode node in nodes)
                    {
                        string xname, source;
                        // Names are trimmed and lower-cased, so " TraceLogger" matches; a part
                        // lacking either attribute throws, which the catch reports and which
                        // leaves the file unsaved.
                        xname = node.Attributes["x:Name"].Value.Trim().ToLower();
                        source = node.Attributes["Source"].Value.Trim().ToLower();
                        if ( (xname == "tracelogger") ||
                            (source == "tracelogger") )
                        {
                            alreadyListed = true;
                            break;
                        }
                    }

                    if (alreadyListed == false)
                    {
                        // The new element uses the deployment namespace, matching the existing
                        // parts; its x:Name is XAML's, as theirs is.
                        XmlNode node = doc.CreateNode(XmlNodeType.Element, "AssemblyPart",
                            "http://schemas.microsoft.com/client/2007/deployment");
                        XmlAttribute xattr = doc.CreateAttribute("x:Name",
                            "http://schemas.microsoft.com/winfx/2006/xaml");
                        xattr.Value = "TraceLogger";
                        XmlAttribute attr = doc.CreateAttribute("Source"); 
                        attr.Value = "TraceLogger.dll";
                        node.Attributes.Append(xattr);
                        node.Attributes.Append(attr);

                        // The new part goes under the first Deployment.Parts element only.
                        deploynodes[0].AppendChild(node);
                        manifestChanged = true;
                    }
                }

                if (manifestChanged == true)
                {
                    doc.Save(appmanifestpath);
                }
            }
            catch (Exception ex)
            {
                // Load, lookup and save failures all end here, so an unchanged manifest is the
                // only other sign of failure.
                logMessage("Failed to add TraceLogger to " + appmanifestpath + ", error: " + ex.Message);
            }
        }


        /* Purpose of this method to logMessages on stdout. */
        private static void logMessage(string msg) 
        {
            // Used by Main, by ModifyAppManifest and as the injector's status callback.
            Console.WriteLine(msg);
        }
    }
}
