using System;
using System.IO;
using System.Xml;

namespace Instrumentor
{
    /// <summary>
    /// Settings of AppCodeTraceCmd, read from AppCodeTrace.config, the same file that TraceLogger
    /// later reads beside the patched assembly.
    /// </summary>
    public class InstrumentorConfiguration
    {
        public string backupPath = string.Empty;
        public string traceLogPath = string.Empty;
        public string traceLogDllPath = string.Empty;
        public bool traceSysCalls = true;
        public int PatchType = 3;

        /// <summary>
        /// Takes the text of each known element, as TraceLogger reads its own settings; returns
        /// false, with the reason on the console, when the file can't be read.
        /// </summary>
        public bool ReadConfiguration(string configFile)
        {
            XmlTextReader reader = null;
            string element = string.Empty;
            try
            {
                reader = new XmlTextReader(configFile);
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        element = reader.Name;
                    }
                    else if (reader.NodeType == XmlNodeType.Text)
                    {
                        switch (element)
                        {
                            case "backupPath": backupPath = reader.Value.Trim(); break;
                            case "traceLogPath": traceLogPath = reader.Value.Trim(); break;
                            case "traceLogDllPath": traceLogDllPath = reader.Value.Trim(); break;
                            case "traceSysCalls": traceSysCalls = (reader.Value.Trim() == "1"); break;
                            case "PatchType": PatchType = Convert.ToInt32(reader.Value.Trim()); break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to read configuration file " + configFile + ", error: " + ex.Message);
                return false;
            }
            finally
            {
                if (reader != null) reader.Close();
            }
            return true;
        }

        /// <summary>
        /// Expands %NAME% in each configured path; a path still relative is taken from toolFolder.
        /// </summary>
        public void ReplaceEnvVariables(string toolFolder)
        {
            backupPath = ExpandPath(backupPath, toolFolder);
            traceLogPath = ExpandPath(traceLogPath, toolFolder);
            traceLogDllPath = ExpandPath(traceLogDllPath, toolFolder);
        }

        private static string ExpandPath(string path, string toolFolder)
        {
            if (path.Length == 0)
                return path;
            path = Environment.ExpandEnvironmentVariables(path);
            if (!Path.IsPathRooted(path))
                path = toolFolder + "\\" + path;
            return path;
        }
    }
}
