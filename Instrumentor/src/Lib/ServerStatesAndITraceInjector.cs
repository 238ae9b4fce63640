/*
 * Declares numeric state codes for a server and for a site, and the contract a trace injector
 * implements to patch one assembly file at a time.
 */
using System.Management;
using System.Xml.Serialization;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Instrumentor.Lib
{
	public enum ServerState
	{
		/// <summary>
		/// Both enums give the same values 1 to 7 to the same states, so a value cast from one to
		/// the other keeps its meaning; only SiteStates spells the transitional states in lower
		/// case.
		/// </summary>
		Starting = 1, Start = 2, Stopping = 3, Stop = 4,
		Pausing = 5, Pause = 6, Continuing = 7
	} ;

	public enum SiteStates
	{
		starting = 1, Start = 2, stopping = 3, Stop = 4,
		pausing = 5, Pause = 6, continuing = 7
	} ;
	interface ITraceInjector
	{
		string BackupDirectoryPath { get; set; }
		string LogFilePath { get; set; }
		string TraceDllPath { get; set; }
		bool DoTraceSysCalls { get; set; }
		ushort PatchLevel { get; set; }
		string EntryFunctionName { get; set; }
		string ExitFunctionName { get; set; }
		/// <summary>
		/// Reports success as a bool, gives failure text through errorMessage, and receives the
		/// ExcludedAssembly by reference so the implementer can update it.
		/// </summary>
		bool ProcessFile(string assembly, ref ExcludedAssembly exAssembly, out string errorMessage);
	}
}
