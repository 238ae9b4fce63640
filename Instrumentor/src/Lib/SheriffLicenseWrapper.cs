/*
 * Checks the product licence through native functions exported by CustomAction.dll. CheckLicense
 * asks IsProductLicensed, one of the three imports, and reports false whenever the native call
 * fails or throws.
 */
using System;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Web;
using System.Xml.Serialization;
using System.Xml.Schema;
using Instrumentor.Lib;
using DotNetLib.Windows.Forms;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Pdb;
using Mono.Cecil.Rocks;
using TraceLogger;
using Microsoft.Win32;

namespace Instrumentor.Lib
{
	public class SheriffLicenseWrapper
	{
		/// <summary>
		/// Each extern is bound when first called, so a missing DLL or entry point surfaces then as
		/// an exception.
		/// </summary>
		[System.Runtime.InteropServices.DllImport("CustomAction.dll")]
		public static extern bool IsProductInstalled(String targetPath);
		[System.Runtime.InteropServices.DllImport("CustomAction.dll")]
		public static extern bool IsProductRegistered(String targetPath);
		[System.Runtime.InteropServices.DllImport("CustomAction.dll")]
		public static extern bool IsProductLicensed(String targetPath);
		
		public StringBuilder errorMsg;
		public SheriffLicenseWrapper()
		{
			this.errorMsg = new StringBuilder(256);
		}
		
		public static bool CheckLicense(string targetPath)
		{
			bool ret = false;
			// P/Invoke failures such as DllNotFoundException or EntryPointNotFoundException land
			// in the empty catch, leaving ret false rather than propagating.
			try
			{
				if(IsProductLicensed(targetPath))
				{
					ret = true;
				}
			}
			catch(Exception)
			{
			}
			
			return ret;
		}
	}
}
