/*
 * Holds one trace record and fills most of its fields by parsing a pipe-delimited message string,
 * then writes some of them as XML. Assigning Message splits the text into subject, function name,
 * location and body, and the location is split again on '?' into path, line and column. The
 * constructor sets defaults before assigning Message so parsed values override them, and DumpXML
 * later emits name, line, column and line contents.
 */
using System.Xml;
using System.IO;

namespace Instrumentor
{
	public class TraceMessage
	{
		private string _values;
		private string _funcname;
		private string _logtime;
		private bool _showfirst;

		private string _filenamewithpath;
		private string _filename;
		private int _lineno;
		private int _colno;
		/// <summary>
		/// Event kind taken from the subject: 1 for entry, 2 for return, 0 otherwise.
		/// </summary>
		private ushort _type;
		private string _ftype;
		private string _parentfnname;
		private string _contents;
		private string _message;

		public string Values
		{
			get { return (_values);}
			set { _values=value;}
		}
		public string FuncName
		{
			get { return (_funcname);}
			set { _funcname = value; }
		}
		public string LogTime
		{
			get { return (_logtime);}
			set { _logtime=value;}
		}
		public bool ShowFirst
		{
			get { return (_showfirst);}
			set{ _showfirst=value;}
		}
		public string FileNameWithPath
		{
			get {return (_filenamewithpath);}
			set {_filenamewithpath=value;}
		}
		public string FileName
		{
			get {return (_filename);}
			set {_filename=value;}
		}
		public int LineNo
		{
			get {return (_lineno);}
			set{_lineno=value;}
		}
		public int ColumnNo
		{
			get{return (_colno);}
			set{_colno=value;}
		}
		public ushort Type
		{
			get {return(_type);}
			set {_type=value;}
		}
		public string Ftype
		{
			get{return(_ftype);}
			set{_ftype=value;}
		}
		public string ParentFuncName
		{
			get {return (_parentfnname);}
			set {_parentfnname=value;}
		}
		public string LineContents
		{
			get {return (_contents);}
			set {_contents=value;}
		}
		public string Message
		{
			get {return (_message); }
			set 
			{
				_message = value;
				// Empty entries are dropped, so an empty field moves the later ones down a
				// position; fields after the fourth are ignored.
				string[] fields = value.Split(new char[]{'|'},System.StringSplitOptions.RemoveEmptyEntries);
				int i=0;
				foreach (string word in fields)
				{
					switch (i)
					{
						case 0 : // Subject
							_ftype = word.Trim ();
							// Tested in this order, so a subject holding both words counts as
							// entered; the match is case-sensitive.
							if (word.Contains ("Entered")) 
							{
								_type = 1; // Entered.							
							} 
							else if (word.Contains ("Returned")) 
							{
								_type=2; //Returned.
							}	
							else 
							{
								_type=0; // other.
							}
							break;
						case 1 :
							// Stored untrimmed, unlike the subject.
							_funcname = word;
							break;
						case 2 :
							string[] contents = word.Split (new char[]{'?'});
							int cols = contents.Length;
							if (contents.Length > 0) 
							{
								string filenamewithpath = contents [0];
								FileInfo fInfo = new FileInfo (filenamewithpath);
								_filename = fInfo.Name;
								// FileInfo resolves a relative path against the current directory.
								_filenamewithpath = fInfo.FullName;
								// When the line or column part is absent that field keeps its
								// earlier value, the constructor's zero on the first parse.
								if (cols >1) 
								{
									string strLineNo = contents [1];
									if (strLineNo.Length > 0) 
									{
										if ( !(int.TryParse (strLineNo, out _lineno)) ) _lineno = 0 ;
									} 
									else 
									{
										_lineno=0;
									}
									if (cols >2) 
									{
										string strColNo = contents [2];
										if (strColNo.Length > 0) 
										{
											if ( !(int.TryParse (strColNo, out _colno))) 
											{
												_colno=0;
											}
										}
										else 
										{
											_colno=0;
										}
									}
								}
							}
							break;
						case 3 : // body
							// Without a fourth field Values stays null, since the constructor
							// never sets it.
							_values=word;
						break;
					}
					i++;
				}
			}
		}

		public TraceMessage(string message)
		{
			FuncName		=	string.Empty;
			FileNameWithPath=	string.Empty;
			FileName		=	string.Empty;
			LineNo			=	0;
			ColumnNo		=	0;
			Type			=	0;
			ParentFuncName	=	string.Empty;
			// Assigned after the defaults so parsing overrides them; LineContents and ShowFirst
			// come later and are never parsed.
			Message 		=	message;
			LineContents	=	string.Empty;
			ShowFirst		=	false;
		}

		public void DumpXML (XmlTextWriter reportWriter, string tabs) 
		{
			// A null writer writes nothing. Only child elements are written, inside whatever
			// element the caller has open; file name, type and values are left out.
			if (reportWriter != null)
			{
				reportWriter.WriteString(tabs);
				reportWriter.WriteStartElement("NAME");
				reportWriter.WriteCData(this.FuncName);
				reportWriter.WriteEndElement();

				reportWriter.WriteString("\r\n");
				reportWriter.WriteString(tabs);
				reportWriter.WriteElementString("LINE", System.Convert.ToString(this.LineNo));
				
				reportWriter.WriteString("\r\n");
				reportWriter.WriteString(tabs);
				reportWriter.WriteElementString("COLUMN", System.Convert.ToString(this.ColumnNo));

				reportWriter.WriteString("\r\n");
				reportWriter.WriteString(tabs);
				reportWriter.WriteStartElement("CONTENTS");
				reportWriter.WriteCData(this.LineContents);
				reportWriter.WriteEndElement();

				reportWriter.WriteString("\r\n");
				
			}
		}
	}
}
