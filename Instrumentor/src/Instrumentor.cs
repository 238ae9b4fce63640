/*
 * Receives trace messages over .NET remoting and keeps lists of class and method names to exclude
 * from instrumentation. TraceLoggerMessage is the remotable object: each LogFuncDetails call is
 * handed straight to whoever subscribed to OnMessageReceived. ExcludedAssembly holds two string
 * lists and answers exclusion queries by exact match or by pattern. AssemblyItem pairs an assembly
 * name with its own initially empty ExcludedAssembly.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Web;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Schema;
using Instrumentor.Lib;
using DotNetLib.Windows.Forms;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Pdb;
using Mono.Cecil.Rocks;
using TraceLogger;
using System.Management;

namespace Instrumentor
{
    public class TraceLoggerMessage : MarshalByRefObject, ITraceLoggerIPC
    {
        public event TraceLoggerServer.OnMessageReceivedDelegate OnMessageReceived;

        // No lease: the published object answers for as long as TraceLoggerServer runs.
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Runs on the remoting thread that received the call, so subscribers are invoked on that
        /// thread rather than the UI thread.
        /// </summary>
        public void LogFuncDetails(string message)
        {
            // An event with no subscribers is null; calling it directly would throw a
            // NullReferenceException, so messages arriving before anyone subscribes are dropped.
            if (OnMessageReceived != null)
            {
                if (OnMessageReceived.GetInvocationList().Length > 0)
                {
                    OnMessageReceived(message);
                }
            }
        }
    }

    public class ExcludedAssembly
    {
        //List of 'class names' ...  
        private StringList      m_listClasses;
        //List of 'method names' ...  
        private StringList      m_listMethods;

        /// <summary>
        /// Both lists are created here, so callers can add, query or clear at once without null
        /// checks.
        /// </summary>
        public ExcludedAssembly()
        {
            m_listClasses = new StringList();
            m_listMethods = new StringList();
        }

        public StringList GetClassList()
        {
            return m_listClasses;
        }

        public StringList GetMethodList()
        {
            return m_listMethods;
        }

        public bool AddClass(String className)
        {
            return m_listClasses.AddItem(className);
        }

        public bool RemoveClass(String className)
        {
            return m_listClasses.RemoveItem(className);
        }

        public bool AddMethod(String methodName)
        {
            return m_listMethods.AddItem(methodName);
        }

        public bool RemoveMethod(String methodName)
        {
            return m_listMethods.RemoveItem(methodName);
        }

        public void Clear()
        {
            // Clear the lists
            m_listClasses.Clear();
            m_listMethods.Clear();
        }

        /// <summary>
        /// The regex flag picks pattern matching through IsPatternFound; otherwise IsItemFound
        /// checks for the exact name.
        /// </summary>
        public bool IsClassExcluded(String className, bool regex)
        {
            if (regex)
            {
                return m_listClasses.IsPatternFound(className);
            }
            else
            {
                return m_listClasses.IsItemFound(className);
            }
        }

        public bool IsMethodExcluded(String methodName, bool regex)
        {
            if (regex)
            {
                return m_listMethods.IsPatternFound(methodName);
            }
            else
            {
                return m_listMethods.IsItemFound(methodName);
            }
        }

        /// <summary>
        /// Writes only the method list, under the element name "excludeCalls"; the class list is
        /// not written here, and tabs is passed through unchanged to StringList.DumpXML.
        /// </summary>
        public void DumpXML(XmlTextWriter configWriter, String tabs)
        {
            m_listMethods.DumpXML(configWriter, @"excludeCalls", tabs);
        }
    }

    public class AssemblyItem
    {
        public String       nameAssembly;

        public ExcludedAssembly   m_excludeAssembly;

        public AssemblyItem(String name)
        {
            m_excludeAssembly = new ExcludedAssembly();
            nameAssembly = name;
        }
    }
}
