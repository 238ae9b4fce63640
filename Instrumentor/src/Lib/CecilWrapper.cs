/*
 * Loads a compiled .NET assembly with Mono.Cecil and returns its type names, and the method names
 * of a chosen type, as string arrays. ReadFile must succeed first: it resets the wrapper, keeps
 * the assembly definition and caches the main module's top-level types, and both list methods read
 * only that cache.
 */
using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using System;

namespace Instrumentor.Lib
{
    public class CecilWrapper
    {
        private AssemblyDefinition _assemblyFile;
        /// <summary>
        /// Top-level types of the main module without the "&lt;Module&gt;" pseudo-type; null until
        /// the first successful read.
        /// </summary>
        private List<TypeDefinition> _listClass;

        public CecilWrapper()
        {
            _assemblyFile = null;
        }

        public void Reset()
        {
            _assemblyFile = null;
            // Clearing rather than nulling the list means GetClassList returns an empty array
            // after a reset.
            if (_listClass != null) _listClass.Clear();
        }

        public Boolean ReadFile(string inputFile, ref string errorMsg)
        {
            try
            {
                // Resetting first means a failed read leaves no types from an earlier assembly
                // behind.
                Reset();
                _assemblyFile = AssemblyDefinition.ReadAssembly(inputFile);

                if (_assemblyFile != null)
                {
                    _listClass = (from x in _assemblyFile.MainModule.Types
                                  where (x.Name != "<Module>")
                                  select x).ToList();

                    return (true);
                }
            }
            catch (Exception e)
            {
                // errorMsg is written only here; on success or a null result it keeps the caller's
                // value.
                errorMsg = e.Message;
            }

            return (false);
        }

        public string[] GetClassList()
        {
            string[] retVal = new string[_listClass.Count];
            uint i = 0;
            foreach (TypeDefinition tDef in _listClass)
            {
                retVal[i++] = tDef.Name;
            }
            return (retVal);
        }

        public string[] GetMethodList(string className)
        {
            foreach (TypeDefinition tDef in _listClass)
            {
                // Matches the simple name, so of several same-named types in different namespaces
                // the first wins; null comes back when no type matches.
                if (tDef.Name == className)
                {
                    Mono.Collections.Generic.Collection<MethodDefinition> methods = tDef.Methods;

                    uint i = 0;
                    string[] retVal = new string[methods.Count];
                    // Cecil lists constructors too, so names such as ".ctor" appear, and overloads
                    // give repeated names.
                    foreach (MethodDefinition mDef in methods)
                    {
                        retVal[i++] = mDef.Name;
                    }
                    return (retVal);
                }
            }
            return (null);
        }

        static internal string GetQualifiedClassName(TypeDefinition typeDef)
        {
            // FullName includes the namespace, e.g. "App.Data.Repo" rather than "Repo".
            return (typeDef.FullName);
        }

    }
}
