/*
 * Rewrites a .NET assembly's IL with Mono.Cecil so each instrumented method reports to a
 * TraceLogger assembly on entry, on every return and after every call it makes. ProcessFile checks
 * the configured paths, copies TraceLogger.dll and its config beside the target, reads the target
 * with PDB symbols when present, and stops early if it already references the logger. It then
 * takes a one-time backup and loads TraceLogger through reflection to pick LogUserFnDetails
 * overloads. Each eligible method goes to the four-argument InstrumentMethod, and the file is
 * written back in place only if every one succeeded. Status text flows through StatusCallback; the
 * other methods read, dump strings or rewrite assemblies without patching.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

using System.IO; 

using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks; 

using Mono.Cecil.Pdb;

namespace Instrumentor.Lib
{
    /// <summary>
    /// Configuration is set through the properties before calling ProcessFile; _patchAssembly is
    /// cleared at the start of each ProcessFile call.
    /// </summary>
    public class TraceInjectorCecil : ITraceInjector
    {
        private string _backupDirectoryPath;
        private string _logFilePath;
        private string _traceDllPath;
        private bool _doTraceSysCalls;
        private UInt16 _patchLevel;

        public string _entryFunctionName ;
        public string _exitFunctionName ;

        #region Public properties
        /// <summary>
        /// Receives each status or error message; PostStatusMessage does nothing while
        /// StatusCallback is null.
        /// </summary>
        public delegate void PatchStatusCallback(string msgStatus);
        public PatchStatusCallback StatusCallback;

        public string BackupDirectoryPath { get { return _backupDirectoryPath; } 
            set { _backupDirectoryPath = value; } }

        public string LogFilePath { get { return _logFilePath; } 
            set {_logFilePath = value; } }

        public string TraceDllPath { get { return _traceDllPath; } 
            set { _traceDllPath = value; } }

        public string ConfigFilePath { get; set; }

        public bool DoTraceSysCalls { get { return _doTraceSysCalls; } 
            set { _doTraceSysCalls = value; } }

        public UInt16 PatchLevel { get { return _patchLevel; } 
            set { _patchLevel = value; } }

        public string EntryFunctionName { get { return _entryFunctionName; } 
            set { _entryFunctionName = value; } }
        public string ExitFunctionName { get { return _exitFunctionName; } 
            set { _exitFunctionName = value; } }
        #endregion

        /// <summary>
        /// Constructor for TraceInjector
        /// </summary>
        public TraceInjectorCecil()
        {
            DoTraceSysCalls = true;
            LogFilePath = null;
            BackupDirectoryPath = null;
            // By default TraceLogger.dll is expected next to the instrumentor's own assembly;
            // ProcessFile fails if it is not there.
            TraceDllPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) 
                + @"\TraceLogger.dll";
            _patchAssembly = new PatchedAssembly();
            StatusCallback = null;
            PatchLevel = 3;
            EntryFunctionName = "LogUserFnDetails";
            ExitFunctionName = "LogUserFnDetails";
        }

        /// <summary>
        /// Posts status message to UI.
        /// </summary>
        /// <param name="message">Message text.</param>
        public void PostStatusMessage(string message)
        {
            if (StatusCallback != null)
            {
                StatusCallback(message);
            }
        }

        public PatchedAssembly _patchAssembly;

        #region FileProcessing
        public bool ProcessFile(string inputFile, ref ExcludedAssembly exAssembly, out string errorMessage)
        {
            // The checks run in this order, each posting its message and returning false: input
            // file, backup directory, log path set, TraceLogger.dll present.
            if (inputFile == null || !File.Exists(inputFile))
            {
                errorMessage = "Error: Supplied input file is invalid or doesn't exist.";
                PostStatusMessage(errorMessage);
                return false;
            }
            PostStatusMessage("Instrumentation started on: " + inputFile);

            if (BackupDirectoryPath==null ||
                    !Directory.Exists(BackupDirectoryPath))
            {
                errorMessage = "Error: Backup Directory has not been specified or does not exist.";
                PostStatusMessage(errorMessage);
                return false;
            }

            // LogFilePath is only checked for null; it is embedded as a string literal in the
            // patched IL, not opened here.
            if (LogFilePath == null)
            {
                errorMessage = "Error: Logfile has not been specified or does not exist.";
                PostStatusMessage(errorMessage);
                return false;
            }

            if (TraceDllPath == null || !File.Exists(TraceDllPath))
            {
                errorMessage = "Error: TraceLogger dll has not been specified or does not exist.";
                PostStatusMessage(errorMessage);
                return false;
            }

            //copy TraceLogger.dll to the binary directory
            string directory = Path.GetDirectoryName(inputFile).Trim();
            // A bare file name gives an empty directory, so no copy is made.
            if (directory.Length > 0)
            {
                // Skipped when the target sits in the instrumentor's own directory, where the
                // default TraceDllPath points; an existing copy next to the target is never
                // overwritten.
                if (directory != Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))
                {

                    string traceDllInputPath = directory + @"\TraceLogger.dll";
                    if (!File.Exists(traceDllInputPath))
                    {
                        try
                        {
                            File.Copy(TraceDllPath, traceDllInputPath, true);
                        }
                        catch (Exception ex)
                        {
                            errorMessage = string.Format("Failed to copy TraceLogger assembly, error: {0}", ex.Message);
                            PostStatusMessage(errorMessage);
                            return false;
                        }
                    }

                   
                }
            }

            //copy TraceLogger executable configuration, unless it already sits beside the binary
            try
            {
                // Unlike the DLL, the config copy overwrites any existing file; a null
                // ConfigFilePath throws here and ends in the failure message below.
                if (directory != Path.GetDirectoryName(Path.GetFullPath(ConfigFilePath)))
                    File.Copy(ConfigFilePath, directory + @"\" + Path.GetFileName(ConfigFilePath), true);
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Failed to copy TraceLogger configuration, error: {0}", ex.Message);
                PostStatusMessage(errorMessage);
                return false;
            }

            _patchAssembly.Clear();
            AssemblyDefinition assembly = null;

            ReaderParameters parameters;
            string pdbFileName;
            //Note: the return value for AssemblyDefinition.Read should AssemblyDef
            //even if is error thrown due to missing .pdb file
            try
            {
                parameters = new ReaderParameters();
                // Symbols are only looked for next to the input; without them sequence points are
                // null and every location string stays -?-?-.
                pdbFileName = System.IO.Path.ChangeExtension(inputFile, "pdb");
                //PDB Path should be same a input dll path.
                if (File.Exists(pdbFileName))
                {
                    parameters.ReadSymbols = true;
                    parameters.SymbolReaderProvider = new PdbReaderProvider();
                }
                else
                {
                    errorMessage = string.Format("{0} file doesn't exist, so symbol information will not available.",
                            pdbFileName);
                    // Missing symbols are not an error: the assembly is still read and patched.
                    PostStatusMessage(errorMessage);
                }

                assembly = AssemblyDefinition.ReadAssembly(inputFile, parameters);
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Erro while reading binary {0}, Exception: {1}.",
                       inputFile, ex.Message);
                PostStatusMessage(errorMessage);
                return false;
            }

            //Check: If assembly is already patched
            if (IsAssemblyPatched(assembly))
            {
                // An already patched file counts as success and is left as it is.
                errorMessage = string.Format("binary {0} is already patched.", inputFile);
                PostStatusMessage(errorMessage);
                return true;
            }
            //take a backup
            string backupFile = BackupDirectoryPath + @"\" +
                Path.GetFileName(inputFile) + ".bak";
            // The backup is only made once, so a later run keeps the first .bak. A failed copy is
            // reported, but patching still goes on.
            if (!File.Exists(backupFile))
            {
                try
                {
                    File.Copy(inputFile, backupFile, true);
                }
                catch (Exception)
                {
                    errorMessage = string.Format("Failed to take a backup of original file {0}",
                        inputFile);
                    PostStatusMessage(errorMessage);
                }
            }

            
            // The logger is loaded into this process so reflection can resolve the
            // LogUserFnDetails overloads, and Import can turn them into references in the target
            // module.
            Assembly assemblyLogger = Assembly.LoadFrom(TraceDllPath);
            if (assemblyLogger == null)
            {
                errorMessage = "Failed to load TraceLogger dll.";
                PostStatusMessage(errorMessage);
                return false;
            }

            Type typeTraceLogger = null;

            try
            {
                // GetType returns null rather than throwing for a missing type; that case is
                // handled below.
                typeTraceLogger = assemblyLogger.GetType("TraceLogger.TraceLogger");
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("TraceLogger.TraceLogger type doesn't exist in TraceLogger.dll. Error: {0}.", ex.Message);
                PostStatusMessage(errorMessage);
                return false;
            }

            if (typeTraceLogger == null)
            {
                errorMessage = "TraceLogger.TraceLogger type doesn't exist in TraceLogger.dll.";
                PostStatusMessage(errorMessage);
                return false;
            }

            //Now start the File process
            TypeReference typerefTraceLogger = assembly.MainModule.Import(typeTraceLogger);
            if (typerefTraceLogger != null)
            {
                bool bRet = false;

                //Writing the new IL instruction
                //https://groups.google.com/group/cecil-dev/browse/thread/thread/703ec35b44d97fb1
                foreach (TypeDefinition type in assembly.MainModule.Types)
                {
                    // Only top-level types of the main module are visited; Cecil lists nested
                    // types under their parents, so their methods are not instrumented. <Module>
                    // holds module-level members and is skipped.
                    if (type.Name == "<Module>")
                    {
                        continue;
                    }
                    // A type named like the logger class means the file already carries injected
                    // code.
                    if (type.Name == InstrumentorConstants.loggerClassName)
                    {
                        //this is a big problem, we already have patched the file ?
                        errorMessage = string.Format("binary {0} is already patched.", inputFile);
                        PostStatusMessage(errorMessage);
                        return true;
                    }

                    if (exAssembly.IsClassExcluded(type.Name, false))
                    {
                        PostStatusMessage(type.Name + " excluded.");
                        continue;
                    }

                    if (type.FullName == "TraceMonitor.TraceModule")
                    {
                        PostStatusMessage(type.Name + " excluded.");
                        continue;
                    }

                    foreach (MethodDefinition method in type.Methods)
                    {
                        if (exAssembly.IsMethodExcluded(method.Name, false))
                        {
                            continue;
                        }
                        // The logger's own method name is skipped, and so are methods with no IL
                        // to rewrite: abstract, non-managed or with empty bodies.
                        if (method.Name == "LogUserFnDetails")
                            continue;
                        if (method.IsAbstract)
                            continue;
                        if (method.IsGenericInstance)
                            continue;
                        if (!method.IsManaged)
                            continue;
                        if (method.Body == null || method.Body.Instructions.Count == 0)
                            continue;

                        // Stops at the first failing method with its error; nothing is written,
                        // leaving the file on disk untouched.
                        bRet = InstrumentMethod(assembly, method, typeTraceLogger, out errorMessage);
                        if (bRet == false)
                        {
                            return false;
                        }
                    }
                }

                // bRet is still false here when no method qualified, so a file with nothing to
                // instrument is reported as a failure and not written.
                if (bRet)
                {
                    try
                    {
                        // Overwrites the input in place; the original survives as the .bak taken
                        // above, if that copy succeeded.
                        assembly.Write(inputFile);
                    }
                    catch (Exception ex)
                    {
                        errorMessage = string.Format("Error while writing patched binary {0}, Exception: {1}.",
                           inputFile, ex.Message);
                        return false;
                    }
                    errorMessage = "success";
                    return true;
                }
                else
                {
                    errorMessage = "Failed to patch dll";
                }
            }
            else
            {
                errorMessage = "Failed to import TraceLogger.TraceLogger type reference, TraceLogger.dll is not valid.";
            }
            return false;
        }//End Method

        /// <summary>
        /// Simpler variant that puts a Console.WriteLine of "Function called " plus the method name
        /// before the first instruction. It needs a non-empty body and imports
        /// Console.WriteLine(string) into the method's module.
        /// </summary>
        public bool InstrumentMethod(AssemblyDefinition assembly,
            MethodDefinition methodDefinition)
        {
            ILProcessor IL = methodDefinition.Body.GetILProcessor();

            string strLog = "Function called " + methodDefinition.Name;

            //final piece to log the function message: Console.WriteLine(strLog)
            Instruction msgInstruction = IL.Create(OpCodes.Ldstr, strLog);
            Instruction logInstruction = IL.Create(OpCodes.Call,
                methodDefinition.Module.Import(
                typeof(Console).GetMethod("WriteLine", new Type[] { typeof(string) })));

            Instruction originalFirstInstruction = methodDefinition.Body.Instructions[0];
            IL.InsertBefore(originalFirstInstruction, msgInstruction);
            IL.InsertBefore(originalFirstInstruction, logInstruction);

            return true;
        }

        /// <summary>
        /// Builds the parameter list of the LogUserFnDetails overload for a given argument count:
        /// four strings, then one object per argument. For 2 arguments the result is string,
        /// string, string, string, object, object.
        /// </summary>
        public Type[] GetLogFunctionArguments(Int32 NoOfParams)
        {
            //This is just placeholder as we will limit the function parameter to 12 + 4 
            NoOfParams += 4;
            Type[] arTypes = new Type[NoOfParams];

            Int32 i = 0;
            //4 standard parameters
            arTypes[i++] = typeof(string);
            arTypes[i++] = typeof(string);
            arTypes[i++] = typeof(string);
            arTypes[i++] = typeof(string);

            for (; i < NoOfParams; i++)
            {
                arTypes[i] = typeof(object);
            }
            return arTypes;
        }

        /// <summary>
        /// Injects entry, exit and after-call logging into one method body in place, returning
        /// false with a message when it cannot. Nothing is undone on failure; ProcessFile then
        /// returns without writing the in-memory assembly.
        /// </summary>
        public bool InstrumentMethod(AssemblyDefinition assembly,
            MethodDefinition methodDefinition, Type typeTraceLogger, out string errorMessage)
        {

            int NoOfParams = methodDefinition.Parameters.Count;

            string filename = "-?-?-";

            System.Diagnostics.Trace.WriteLine(methodDefinition.Name + ":" + NoOfParams);

            try
            {
                ILProcessor IL = methodDefinition.Body.GetILProcessor();

                //Log function entry details
                Instruction origInstruction = methodDefinition.Body.Instructions[0];

                // Sequence points come from PDB symbols, so they exist only when the assembly was
                // read with symbols.
                if (origInstruction.SequencePoint != null)
                {
                    filename = origInstruction.SequencePoint.Document.Url + "?" +
                        origInstruction.SequencePoint.StartLine + "?" +
                        origInstruction.SequencePoint.StartColumn;
                }
                // Only the first 12 arguments are logged; a 15-parameter method gets the 4 + 12
                // overload.
                if (NoOfParams > 12)
                    NoOfParams = 12;

                //Call LogUserFnDetails (depends on the number of arguments)
                Type[] argTypes = GetLogFunctionArguments(NoOfParams);
                MethodInfo loggerFunction = typeTraceLogger.GetMethod("LogUserFnDetails",
                    argTypes);
                // Null when the logger has no overload with this many object parameters; the
                // method is left as it was and the whole file unpatched.
                if (loggerFunction == null)
                {
                    errorMessage = "Number of methods are more than available in TraceLogger for " + methodDefinition.Name;
                    Trace.WriteLine(errorMessage);
                    return false;
                }

                //4 standard parameters

                IL.InsertBefore(origInstruction, IL.Create(OpCodes.Ldstr, LogFilePath));
                // Together with LogFilePath above, these are the four string parameters pushed in
                // signature order. They go before origInstruction, so branches that target the
                // method's first instruction skip this entry logging.
                IL.InsertBefore(origInstruction, IL.Create(OpCodes.Ldstr, "Entered"));
                IL.InsertBefore(origInstruction, IL.Create(OpCodes.Ldstr,
                    methodDefinition.FullName));
                IL.InsertBefore(origInstruction, IL.Create(OpCodes.Ldstr, filename));

                for (int i = 0; i < NoOfParams; i++)
                {
                    ParameterDefinition param = methodDefinition.Parameters[i];
                    bool bBox = true;

                    Trace.WriteLine(i +": "+ param.ParameterType.ToString());
                    // Ldarg takes the ParameterDefinition, so Cecil works out the argument slot,
                    // which counts this first on instance methods.
                    IL.InsertBefore(origInstruction, IL.Create(OpCodes.Ldarg, param));

                    if (param.ParameterType.IsByReference)
                    {
                        Trace.WriteLine("ParameterType is ByReference");
                        ByReferenceType paramType = (ByReferenceType)(param.ParameterType);
                        // A by-ref argument is an address: ldobj reads the value it points to and
                        // box wraps it as object, so the logger gets the value, not the pointer.
                        IL.InsertBefore(origInstruction, IL.Create(OpCodes.Ldobj, paramType.ElementType));
                        IL.InsertBefore(origInstruction, IL.Create(OpCodes.Box, paramType.ElementType));
                        bBox = false;
                    }
                    else if (methodDefinition.Parameters[i].ParameterType.IsArray)
                    {
                        // This and the kinds below only write a trace line; whether to box is then
                        // decided by the check after them.
                        Trace.WriteLine("ParameterType is Array");
                    }

                    else if (methodDefinition.Parameters[i].ParameterType.IsDefinition)
                    {
                        Trace.WriteLine("ParameterType is Definition");
                    }

                    else if (methodDefinition.Parameters[i].ParameterType.IsFunctionPointer)
                    {
                        Trace.WriteLine("ParameterType is function pointer");
                    }

                    else if (methodDefinition.Parameters[i].ParameterType.IsOptionalModifier)
                    {
                        Trace.WriteLine("ParameterType is OptionalMoidifier");
                    }
                    else if (methodDefinition.Parameters[i].ParameterType.IsPointer)
                    {
                        Trace.WriteLine("ParameterType is Pointer");
                    }
                    else
                    {
                        bBox = true;
                    }

                    // Value types and generic parameters (which may stand for one) must be boxed to
                    // pass as object; reference types are passed as they are.
                    if (bBox && (methodDefinition.Parameters[i].ParameterType.IsValueType
                        || methodDefinition.Parameters[i].ParameterType.IsGenericParameter))
                    {
                        Trace.WriteLine("ParameterType is ValueType");
                        IL.InsertBefore(origInstruction, IL.Create(OpCodes.Box, param.ParameterType));
                    }

                }

                // Calls the overload chosen above, with all 4 + NoOfParams values now on the
                // stack.
                Instruction callInstruction = IL.Create(OpCodes.Call,
                    methodDefinition.Module.Import(loggerFunction));

                IL.InsertBefore(origInstruction, callInstruction);
                //End of Entry log

                //log exit details
                List<Instruction> retInstructions = new List<Instruction>();
                //get list of RET instructions
                foreach (var instr in IL.Body.Instructions)
                {
                    // Returns are collected before any rewriting, so the exit code added below is
                    // not scanned as a new ret.
                    if (instr.OpCode == OpCodes.Ret)
                    {
                        retInstructions.Add(instr);
                    }

                }
                // Short branch forms are widened so the inserted instructions cannot push branch
                // offsets out of the one-byte range; OptimizeMacros at the end shrinks them again
                // where possible.
                methodDefinition.Body.SimplifyMacros();
                foreach (var ret in retInstructions)
                {
                    if (ret.SequencePoint != null)
                    {
                        filename = ret.SequencePoint.Document.Url + "?" +
                                ret.SequencePoint.StartLine + "?" +
                                ret.SequencePoint.StartColumn;
                    }
                    else
                    {
                        filename = "-?-?-";
                    }

                    // The ret itself becomes the first logging instruction, so branches and
                    // handler ends that target it run the exit logging too; a new ret follows.
                    Instruction newRet = IL.Create(OpCodes.Ret);
                    IL.InsertAfter(ret, newRet);
                    // Only the opcode and operand change, keeping the instruction object that
                    // branches point at. Any return value stays on the stack beneath the four
                    // strings until the new ret.
                    ret.OpCode = OpCodes.Ldstr;
                    ret.Operand = LogFilePath;
                    IL.InsertBefore(newRet, IL.Create(OpCodes.Ldstr, "Returned"));
                    IL.InsertBefore(newRet, IL.Create(OpCodes.Ldstr, methodDefinition.FullName));
                    IL.InsertBefore(newRet, IL.Create(OpCodes.Ldstr, filename));
                    // Exit logging always uses the four-string overload, so argument values are
                    // not logged on return; if TraceLogger lacks it, the import throws and the
                    // catch returns false.
                    Instruction exitLog = IL.Create(OpCodes.Call,
                        methodDefinition.Module.Import(
                        typeTraceLogger.GetMethod("LogUserFnDetails",
                        new Type[] { typeof(string), typeof(string), 
                            typeof(string), typeof(string) })));

                    IL.InsertBefore(newRet, exitLog);
                }


                //get the log entry before call
                {

                    {
                        // Collected after entry and exit logging are in place, so the scan sees
                        // the original calls plus the inserted logger calls.
                        List<Instruction> callInstructions = new List<Instruction>();
                        //get list of call instructions
                        foreach (var instr in IL.Body.Instructions)
                        {
                            if (instr.OpCode == OpCodes.Call || instr.OpCode == OpCodes.Calli
                                || instr.OpCode == OpCodes.Callvirt)
                            {
                                // The operand text of a method reference starts with its return
                                // type and declaring type, so this skips void methods of
                                // TraceLogger.TraceLogger and keeps inserted logging calls from
                                // being logged again.
                                if (instr.Operand.ToString().IndexOf("System.Void TraceLogger.TraceLogger") == -1)
                                {
                                    callInstructions.Add(instr);
                                }
                            }
                        }

                        foreach (var call in callInstructions)
                        {
                            if (call.SequencePoint != null)
                            {
                                filename = call.SequencePoint.Document.Url + "?" +
                                        call.SequencePoint.StartLine + "?" +
                                        call.SequencePoint.StartColumn;
                            }
                            else
                            {
                                filename = "-?-?-";
                            }

                            Instruction callLog = IL.Create(OpCodes.Call,
                                methodDefinition.Module.Import(
                                typeTraceLogger.GetMethod("LogUserFnDetails",
                                new Type[] { typeof(string), typeof(string), typeof(string), typeof(string) })));


                            // Each InsertAfter lands right after the call, so inserting in reverse
                            // yields: call, LogFilePath, "Called", callee text, location, log
                            // call. Logging runs after the callee returns, above whatever it left
                            // on the stack.
                            IL.InsertAfter(call, callLog);
                            IL.InsertAfter(call, IL.Create(OpCodes.Ldstr, filename));
                            IL.InsertAfter(call, IL.Create(OpCodes.Ldstr, call.Operand.ToString()));
                            IL.InsertAfter(call, IL.Create(OpCodes.Ldstr, "Called"));
                            IL.InsertAfter(call, IL.Create(OpCodes.Ldstr, LogFilePath));

                        }
                        // Re-shortens the branches widened by SimplifyMacros where the new offsets
                        // allow it.
                        methodDefinition.Body.OptimizeMacros();
                        errorMessage = "Success";
                        return true;
                    }
                }

            }
            catch (Exception ex)
            {
                // Only the stack trace is kept, not the exception message.
                errorMessage = ex.StackTrace;
                Trace.WriteLine(errorMessage);
                return false;
            }
        }//End Method InstrumentMethod

        /// <summary>
        /// Posts the text of every ldstr in the methods of top-level types through the status
        /// callback.
        /// </summary>
        public bool ShowStringsInFile(string inputFile)
        {
            if (inputFile == null || !File.Exists(inputFile))
            {
                PostStatusMessage("Supplied file doesn't exist");
                return false;
            }

            AssemblyDefinition assembly = null;

            try
            {
                // Read without symbols, as only string operands are wanted.
                assembly = AssemblyDefinition.ReadAssembly(inputFile);
            }
            catch (Exception ex)
            {
                PostStatusMessage(string.Format("Erro while reading binary {0}, Exception: {1}.",
                   inputFile, ex.Message));
                return false;
            }

            //Now start the File process
            foreach (TypeDefinition type in assembly.MainModule.Types)
            {
                if (type.Name == "<Module>")
                {
                    continue;
                }
                foreach (MethodDefinition method in type.Methods)
                {
                    ShowStringsInMethod(method);
                }//end methods
            }//end types

            return false;
        }//End Method

        public bool ShowStringsInMethod(MethodDefinition methodDefinition)
        {
            try
            {
                // A method without a body throws here; the error goes to Trace and the other
                // methods are still scanned.
                ILProcessor IL = methodDefinition.Body.GetILProcessor();

                //post all string instructions
                foreach (var instr in IL.Body.Instructions)
                {
                    if ((instr.OpCode == OpCodes.Ldstr))
                    {
                        PostStatusMessage(instr.Operand.ToString());
                    }
                }//end instruction 
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Reads and writes an assembly unchanged, with no symbol reading and no backup, which
        /// shows whether a file survives a Cecil read and write.
        /// </summary>
        public bool ReadAndWriteFile(string inputFile, string outputFile, out string errorMessage)
        {
            if (inputFile == null || !File.Exists(inputFile))
            {
                errorMessage = "The input file is not specified or not exist.";
                PostStatusMessage(errorMessage);
                return false;
            }

            AssemblyDefinition assembly = null;

            try
            {
                assembly = AssemblyDefinition.ReadAssembly(inputFile);
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Erro while reading binary {0}, Exception: {1}.",
                   inputFile, ex.Message);
                return false;
            }

            try
            {
                // outputFile is not checked beforehand; a null or unusable path fails here and
                // returns the write error message.
                assembly.Write(outputFile);
            }
            catch (Exception ex)
            {
                errorMessage = string.Format("Error while writing patched binary {0}, Exception: {1}.",
                    inputFile, ex.Message);
                return false;
            }
            errorMessage = "success";
            return true;
        }

        #endregion

        /// <summary>
        /// Counts the file as patched when the module's name, or any referenced assembly's name,
        /// equals InstrumentorConstants.loggerAssemblyName. Any such reference counts, whether or
        /// not patching added it.
        /// </summary>
        private bool IsAssemblyPatched(AssemblyDefinition assemblyDefinition)
        {
            if (assemblyDefinition.MainModule.Name == InstrumentorConstants.loggerAssemblyName)
            {
                return true;
            }

            foreach (AssemblyNameReference reference in assemblyDefinition.MainModule.AssemblyReferences)
            {
                if (reference.Name == InstrumentorConstants.loggerAssemblyName)
                {
                    return  true;
                }
            }
            return false;
        }


    }//End class
}//End namespace
