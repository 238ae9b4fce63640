using System;
using Instrumentor.Lib;

namespace Instrumentor
{
    /// <summary>
    /// Instrumentation Information for the Assembly showing methods already instrumented.
    /// </summary>
    public class PatchedAssembly
    {
        // list for methods already instrumented.
        private StringList m_listMethods;						
        
        public PatchedAssembly()
        {
            m_listMethods = new StringList ();
        }

        /// <summary>
        /// Clears the list.
        /// </summary>
        public void Clear ()
        {
            m_listMethods.Clear();
        }
        /// <summary>
        /// Check if the method is already instrumented.
        /// </summary>
        /// <param name="methodName">Method name</param>
        /// <returns>true if already patched, false otherwise</returns>
        public Boolean IsMethodPatched (string methodName)
        {
            return ( m_listMethods.IsItemFound(methodName) );
        }
        /// <summary>
        /// Add if not already instrumented.
        /// </summary>
        /// <param name="methodName">method name</param>
        /// <returns>true if the method was added, false if it was already in the list.</returns>
        public Boolean AddIfNotPatched (string methodName)
        {
            // Name matching follows StringList.IsItemFound.
            if ( !IsMethodPatched( methodName ))
            {
                m_listMethods.AddItem(methodName);
                return (true);
            }
       
            return (false);
        }
        /// <summary>
        /// Adds a method name to the list
        /// </summary>
        /// <param name="methodName">Method name to be added</param>
        public void Add (string methodName)
        {
            m_listMethods.AddItem (methodName);
        }
        /// <summary>
        /// Debugging
        /// </summary>
        public void printItems () 
        {
            m_listMethods.printItems();
        }
    }
}
