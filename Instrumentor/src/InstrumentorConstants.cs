namespace Instrumentor
{
    /// <summary>
    /// Class for Constants based on the state of the application.
    /// </summary>
    internal static class InstrumentorConstants
    {
        /// <summary>
        /// Argument counts for the user-function and system-function trace methods,
        /// LogUserFnDetails and LogSysFnDetails.
        /// </summary>
        public const int USERFUNC_ARGS = 16;
        public const int SYSFUNC_ARGS = 10;
        /// <summary>
        /// MAXSTACK_EXTRA indicates the maximum extra being created by the trace methods
        /// It is used to adjust the size of the operand stack before instrumentation.
        /// </summary>
        public const int MAXSTACK_EXTRA = 10;

        /// <summary>
        /// Filter kinds: FILTER_FUNCNAME matches on function name and FILTER_LINECONTENT on line
        /// contents; MAX_FILTERLENGTH caps the filter text length.
        /// </summary>
        public const int MAX_FILTERLENGTH = 256;
        public const short FILTER_FUNCNAME = 0;
        public const short FILTER_LINECONTENT = 1;
        /// <summary>
        /// Default state of the Application.
        /// OpenFile(Solution) Menu Item will be enabled. Others will be disabled.
        /// </summary>
        public const int APP_DEFAULT = 0;
        /// <summary>
        /// State of the application when Solution File is loaded.
        /// Rebuild || CheckAll || SelectAll || SelectNone && if Selected files > 0 )Start Menu Item will be enabled, others disabled.
        /// </summary>
        public const int APP_SOLUTION_LOADED = 1;
        /// <summary>
        /// State of the application when Assemblies are Loaded
        /// SaveAs, ChooseToolBar & SyncToolBar are enabled, others are disabled.
        /// </summary>
        public const int APP_ASSEMBLY_LOADED = 2;
        /// <summary>
        /// Assemblies are loaded and the Patch is being run.
        /// Only ExitApp, ChooseToolBar, Help & About are enabled.
        /// </summary>
        public const int APP_PATCH_RUNNING = 3;
        /// <summary>
        /// Patch run successfully.
        /// Apart from menu's enabled upon Assembly loaded, Client Detail, Log Filters, 
        /// StartInst, StopInst are enabled.
        /// </summary>
        public const int APP_PATCH_SUCCESS = 4;
        /// <summary>
        /// Instrumentation is called.
        /// </summary>
        public const int APP_INST_RUNNING = 5;
        /// <summary>
        /// Initiaializing the TraceLogger is done.
        /// </summary>
        public const int APP_INST_INTERMEDIATE = 6;
        /// <summary>
        /// Instrumentation run successfully.
        /// Stops the Instrumentation.
        /// </summary>
        public const int APP_INST_STOP = 7;
        /// <summary>
        /// Setting Interval for a Timer and calling back the method to update the Log Message Box.
        /// </summary>
        public const int MESSAGE_INTERVAL = 10;

        /// <summary>
        /// Identifies which window has focus; values must stay distinct.
        /// </summary>
        public const int FOCUSED_NONE = 0;
        public const int FOCUSED_FILETREE = 1;
        public const int FOCUSED_PATCHWINDOW = 2;
        public const int FOCUSED_TRACEWINDOW = 3;
        public const int FOCUSED_LOGWINDOW = 4;
        public const int FOCUSED_FILTERWINDOW = 5;

        public const string productID = "XXXX-XXXX-XXXX-XXXX-XXXX";

        public static readonly string userFnMethodName = "LogUserFnDetails";
        public static readonly string sysFnMethodName = "LogSysFnDetails";

        /// <summary>
        /// The logger assembly and class share one name; instrumentation looks up the trace methods
        /// by these names.
        /// </summary>
        public static readonly string loggerAssemblyName = "TraceLogger";
        public static readonly string loggerClassName = "TraceLogger";

        public static string nameProduct = "SydeVia";

        /// <summary>
        /// Project-type GUIDs compared with solution projects to recognise web application
        /// projects.
        /// </summary>
        public static readonly string guidWebApp1 = "{349c5851-65df-11da-9384-00065b846f21}";
        public static readonly string guidWebApp2 = "{F184B08F-C81C-45F6-A57F-5ABD9991F28F}";
        public static readonly string guidWebApp3 = "{fae04ec0-301f-11d3-bf4b-00c04f79efbc}";
        public static readonly string guidWebApp4 = "{E24C65DC-7377-472b-9ABA-BC803B73C61A}";

        /// <summary>
        /// Indexes of the Patch, Start and Stop buttons in the toolbar.
        /// </summary>
        public static readonly int patchButtonId = 0;
        public static readonly int startInstButtonId = 1;
        public static readonly int stopInstButtonId = 2;
    }
}
