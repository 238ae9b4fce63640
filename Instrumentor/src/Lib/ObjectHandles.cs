/*
 * Finds and closes open file handles under a directory through a native library, and checks single
 * files for locks. getHandles asks the native GetHandles export for File handles matching the
 * directory plus a wildcard. It splits the semicolon-separated reply and keeps the text after each
 * entry's first colon. closeSiteHandles feeds those strings one by one to closeHandle for the
 * current process. GetSiteHandlesDetails runs the same search with a pid of -1 and turns any match
 * into a warning text, while IsFileLocked tries an exclusive open.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Instrumentor.Lib
{
    public static class ObjectHandles
    {
        /// <summary>
        /// The native side fills handles with up to nSize characters and reports problems in error;
        /// type and name are filter inputs. StringBuilder arguments are marshalled as writable ANSI
        /// buffers by default.
        /// </summary>
        [DllImport(@"ObjectHandles.dll", EntryPoint = "GetHandles")]
        static extern int GetHandles(
                Int32 pid,
                StringBuilder handles,
                Int32 nSize,
                StringBuilder error,
        StringBuilder type, StringBuilder name
        );

        /// <summary>
        /// Takes one of the strings getHandles collected as handle text, plus the pid it came from,
        /// and returns whether the native side closed it, with any message in error.
        /// </summary>
        [DllImport(@"ObjectHandles.dll", EntryPoint = "CloseObjectHandleDirect")]
        static extern bool CloseObjectHandleDirect(
                Int32 pid,
                string handle,
                StringBuilder error
        );

        public static Int32 getPID()
        {
            Process currentProcess = Process.GetCurrentProcess();
            return currentProcess.Id;
        }

        public static bool getHandles(
                string dirPath,
                ref StringList handles,
                Int32 pid,
                StringBuilder error)
        {
            bool bRet = false;
            // Capacity of the reply buffer in characters, passed as nSize so the native side knows
            // how much it may write.
            Int32 nSize = 100000;

            // Cleared before anything else, so on any failure the caller gets an empty list.
            handles.Clear();
            try
            {
                StringBuilder retHandles = new StringBuilder(nSize);
                StringBuilder type = new StringBuilder("File");
                StringBuilder name = new StringBuilder(dirPath + "*");

                Int32 numOfHandles = ObjectHandles.GetHandles(pid, retHandles, nSize, error,
                        type, name);

                // A count of zero or less, including a native failure, leaves the list empty and
                // the result false.
                if (numOfHandles > 0)
                {
                    string allHandles = retHandles.ToString();

                    string[] entries = allHandles.Split(';');
                    Int32 idx = 0;

                    foreach (string entry in entries)
                    {
                        // Only the part after the first colon is kept: an entry "a:b:c" yields
                        // "b:c" after trimming. Entries without a colon, such as the empty piece
                        // after a trailing semicolon, are dropped.
                        idx = entry.IndexOf(":");
                        if (idx != -1)
                        {
                            string sPath = entry.Substring(idx + 1).Trim();
                            handles.AddItem(sPath);
                        }

                    }

                    // True only when at least one entry parsed, even if the native count was
                    // positive.
                    if (handles.Count > 0)
                    {
                        bRet = true;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Loading or marshalling failures of the native library, such as a missing DLL,
                // land here; error is appended to, not cleared.
                error.Append(ex.ToString());
            }
            return bRet;
        }

        public static bool closeHandle(
                   string handle,
                    Int32 pid,
                   StringBuilder error)
        {
            // Cleared so error holds only this call's message.
            error.Length = 0;
            bool bRetVal = false;
            try
            {
                bool bClosed = CloseObjectHandleDirect(pid, handle, error);
                if (bClosed)
                {
                    bRetVal = true;
                }

            }
            catch (System.Exception ex)
            {
                error.Append(ex.ToString());
            }
            return bRetVal;
        }

        public static bool closeSiteHandles(string sitePath)
        {
            StringBuilder error = new StringBuilder(256);

            // Null or empty paths return false without calling the native library.
            if (sitePath != null && sitePath.Length > 0)
            {
                int pid = ObjectHandles.getPID();
                StringList handles = new StringList();

                if (ObjectHandles.getHandles(sitePath, ref handles, pid, error))
                {
                    foreach (string handle in handles.ToArray())
                    {
                        // Each closeHandle clears error first, so only the last close's message
                        // remains, and the true below only means handles were found, not that all
                        // closed.
                        ObjectHandles.closeHandle(handle, pid, error);
                    }

                    return true;
                }
            }
            return false;
        }

        public static string GetSiteHandlesDetails(string sitePath)
        {
            StringBuilder error = new StringBuilder(256);
            string details = null;

            if (sitePath != null && sitePath.Length > 0)
            {
                StringList handles = new StringList();

                // -1 is passed as the pid here, unlike closeSiteHandles, which uses the current
                // process id.
                if (ObjectHandles.getHandles(sitePath, ref handles, -1, error))
                {
                    // Any match yields the warning text; no match, a failed search or an empty
                    // path all give null.
                    if (handles.Count > 0)
                    {
                        details = "The binaries are already is use by other processes, please stop the process before start patching.";
                        return details;
                    }
                    else
                    {
                        return details;
                    }
                }
            }
            return details;
        }

        public static bool IsFileWritable(string inputfile)
        {
            return true;
        }

        /// <summary>
        /// Opening ReadWrite with FileShare.None fails with IOException while any other handle is
        /// open, which is read as locked; a missing file and other exceptions propagate.
        /// </summary>
        public static bool IsFileLocked(string inputfile)
        {

            // FileInfo is built outside the try, so an invalid path throws to the caller.
            FileInfo file = new FileInfo(inputfile);

            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException ex) when (!(ex is FileNotFoundException) && !(ex is DirectoryNotFoundException))
            {
                //0x20 The process cannot access the file '<filename>' because it is being used by another process.
                //0x21 The process cannot access the file '<filename>' because another process has locked a portion of the file
                return true;
            }
            finally
            {
                // Closing at once releases the exclusive handle, so the check itself leaves the
                // file unlocked.
                if (stream != null)
                    stream.Close();
            }
            return false;
        }

    }
}
