/*
 * Runs an external handle utility as a hidden child process to list or close open handles on a
 * directory, gathering its standard output through procHandle_OutputDataReceived into the shared
 * outputProcess buffer. getHandles builds the command line, waits for the process to exit, then
 * parses handle ids out of each output line, and closeHandle passes one id back to the utility to
 * close it. closeSiteHandles chains the two for handles held by the current process, while
 * GetSiteHandlesDetails searches across all processes and returns a message if any are found.
 * Calls on one instance share the buffer, so they must not overlap.
 */
using System;
using System.Management;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using System.Diagnostics;
using System.Windows.Forms;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Pdb;
using System.DirectoryServices;
using Mono.Cecil.Rocks;
using DotNetLib.Windows.Forms;

namespace Instrumentor.Lib
{
    #region Support Process tracing

    /// <summary>
    /// class HandleWrapper
    /// pid is the process ID.
    /// binPath is the path of the handle utility executable.
    /// dirPath is the full path to the directory we want to patch, used to find all the open handles on it.
    /// handle : represent the global id of handle in the target process
    /// </summary>
    public class HandleWrapper
    {

        /// <summary>
        /// Buffer that procHandle_OutputDataReceived fills while the utility runs; it is created
        /// fresh at the start of getHandles and closeHandle and set back to null once the process
        /// is closed.
        /// </summary>
        private StringBuilder outputProcess;
        /// <summary>
        /// Holds the full exception text from the last failed getHandles or closeHandle, and is
        /// cleared at the start of each; GetSiteHandlesDetails never sets it because it declares a
        /// local of the same name.
        /// </summary>
        public string errorMessage; 

        public HandleWrapper()
        {
            outputProcess = null;
            errorMessage = string.Empty;
        }

        /// <summary>
        /// return the process itself PID
        /// </summary>
        public int getPID()
        {
            // closeSiteHandles passes this id so that listing and closing stay limited to handles
            // held by this process.
            Process proc = Process.GetCurrentProcess();
            return proc.Id;
        }

        /// <summary>
        /// get all open handles that match the given dirPath. 
        /// </summary>
        public bool getHandles(string binPath, string dirPath, ref StringList handles, int pid)
        {
            errorMessage = string.Empty;
            try
            {
                outputProcess = new StringBuilder("");

                string arguments = string.Empty;
                // A pid of -1 leaves out the process filter, so the utility gets only the quoted
                // path and reports handles from every process. Example: pid 1234 and dirPath
                // C:\site give the arguments -p 1234 "C:\site".
                if (pid != -1)
                {
                    arguments = string.Format("-p {0} \"{1}\"", pid, dirPath);
                }
                else
                {
                    arguments = string.Format("\"{0}\"", dirPath);
                }

                Process procHandle = new Process();
                procHandle.StartInfo.FileName = binPath;
                procHandle.StartInfo.Arguments = arguments;
                // Shell execute must be off for standard output to be redirected, and
                // CreateNoWindow keeps a console from appearing.
                procHandle.StartInfo.UseShellExecute = false;
                procHandle.StartInfo.CreateNoWindow = true;
                procHandle.StartInfo.RedirectStandardOutput = true;
                // receive event on the output
                procHandle.OutputDataReceived += new DataReceivedEventHandler(procHandle_OutputDataReceived);
                procHandle.Start();
                procHandle.BeginOutputReadLine();
                // The parameterless WaitForExit also waits for the asynchronous output to reach
                // its end, so the buffer is complete when it is read below.
                procHandle.WaitForExit();
                procHandle.Close();

                string output = outputProcess.ToString();
                outputProcess = null;

                using (var sr = new StringReader(output))
                {
                    string pidDelimiter = "pid: ";
                    // reade all lines, and find the handle
                    while(true)
                    {
                        string line = sr.ReadLine();
                        if (line == null)
                            break;
                        // Only lines containing "pid: " are parsed, and the handle is the text
                        // from the first space after the pid number up to the next colon, trimmed.
                        // For a line such as "app.exe pid: 1234 1A4: C:\site", index moves past
                        // "pid: " to "1234", then to the space after it, and the colon after "1A4"
                        // ends the substring " 1A4", which is added as "1A4".
                        int index = line.IndexOf(pidDelimiter);
                        if (index != -1)
                        {
                            index = index + pidDelimiter.Length;
                            if (index < line.Length)
                            {
                                index = line.IndexOf(" ", index);
                                if (index != -1)
                                {
                                    int endIndex = line.IndexOf(":", index);
                                    if (endIndex != -1)
                                    {
                                        string strHandle = line.Substring(index, endIndex - index);
                                        handles.AddItem(strHandle.Trim());
                                    }
                                }
                            }
                        }
                    }
                }

                // Count includes any items the caller had already put in handles, so true means
                // the list is non-empty, not that this run found something.
                if (handles.Count > 0)
                    return true;
                else
                    return false;
                

            }
            catch (Exception exp)
            {
                errorMessage = exp.ToString();
            }
            return false;
        }

        /// <summary>
        /// Runs once for each output line; empty lines and the null that marks end of stream are
        /// skipped, and lines are joined with Environment.NewLine, with no trailing one.
        /// </summary>
        private void procHandle_OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                if (outputProcess.Length == 0)
                    outputProcess.Append(e.Data);
                else
                    outputProcess.Append(Environment.NewLine + e.Data);
            }
        }

        public bool closeHandle(string binPath, string handle, int pid)
        {
            errorMessage = string.Empty;
            try
            {
                outputProcess = new StringBuilder("");

                string arguments = string.Empty;
                // The same convention as getHandles applies: -1 leaves out the -p option.
                if (pid != -1)
                {
                    arguments = string.Format("-p {0} -c {1} -y", pid, handle);
                }
                else
                {
                    arguments = string.Format("-c {0} -y", handle);
                }

                Process procHandle = new Process();
                procHandle.StartInfo.FileName = binPath;
                procHandle.StartInfo.Arguments = arguments;
                procHandle.StartInfo.UseShellExecute = false;
                procHandle.StartInfo.CreateNoWindow = true;
                procHandle.StartInfo.RedirectStandardOutput = true;
                // receive event on the output
                procHandle.OutputDataReceived += new DataReceivedEventHandler(procHandle_OutputDataReceived);
                procHandle.Start();
                procHandle.BeginOutputReadLine();
                procHandle.WaitForExit();
                procHandle.Close();

                // The collected output is not read; true is returned whenever the utility started
                // and exited without an exception, whatever it reported.
                outputProcess = null;
                return true;
            }
            catch (Exception exp)
            {
                errorMessage = exp.ToString();
            }
            return false;
        }

        /// <summary>
        /// close all open handles that match the site path
        /// </summary>
        public bool closeSiteHandles(string binPath, string sitePath)
        {
            // A null or empty sitePath returns false without running the utility.
            if (sitePath != null && sitePath.Length > 0)
            {
                int currentPID = getPID();
                StringList handles = new StringList();
                // The results of closeHandle are ignored, so true means only that at least one
                // handle was found for this process.
                if (getHandles(binPath, sitePath, ref handles, currentPID))
                {
                    foreach (string handle in handles.ToArray())
                    {
                        closeHandle(binPath, handle, currentPID);
                    }
                    return true;
                }
            }
            return false;
        }

        public string GetSiteHandlesDetails(string binPath, string sitePath)
        {
            // This local hides the errorMessage field, which getHandles still sets on failure;
            // null is returned when the path is empty, the utility fails or no handle is found.
            string errorMessage = null;
            if (sitePath != null && sitePath.Length > 0)
            {
                StringList handles = new StringList();
                // -1 lists handles from every process, and the loop only checks for a first item
                // before breaking.
                if (getHandles(binPath, sitePath, ref handles, -1))
                {
                    foreach (string handle in handles.ToArray())
                    {
                        errorMessage = "The binaries are already is use by other processes, please stop the process before start patching.";
                        break;
                    }
                }
            }
            return errorMessage;
        }
    }
    #endregion
}
