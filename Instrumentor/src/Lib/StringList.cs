/*
 * Keeps a duplicate-free list of strings, checks input against them as case-insensitive regular
 * expressions, and writes them out as XML. AddItem checks membership before adding, so each entry
 * is stored once.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Xml;



namespace Instrumentor.Lib
{
	public class StringList
	{
		List<string> listItems;

		public StringList()
		{
			listItems = new List<string>();	
		}

		public bool IsItemFound(string searchItem)
		{
			if (listItems.IndexOf (searchItem) != -1)
				return true;

			return false;
		}


		/// <summary>
		/// Returns false and leaves the list unchanged when an equal string is already present.
		/// </summary>
		public bool AddItem(string item)
		{
			if (!IsItemFound (item))
			{
				listItems.Add (item);
				return true;
			}

			return false;
		}

		public void Clear()
		{
			listItems.Clear();
		}

		public bool RemoveItem(string item)
		{
			return listItems.Remove (item);
		}

		public bool IsPatternFound (string input)
		{
			foreach (string i in listItems)
			{
				// Each entry is the pattern and input the text; the first match returns true, and
				// an empty list yields false.
				Match match = Regex.Match(input, i, RegexOptions.IgnoreCase);
				if (match.Success)
					return true;
			}

			return false;
		}

		public void printItems()
		{
			foreach(string i in listItems)
			{
				Console.WriteLine(i);
			}
		}

		public int Count
		{
			get{ return listItems.Count; }
		}

		public string[] ToArray()
		{
			return listItems.ToArray();
		}

		/// <summary>
		/// Writes an element named name holding one CDATA pattern child per entry, each indented by
		/// tabs; nothing happens when configWriter is null.
		/// </summary>
		public void DumpXML (XmlTextWriter configWriter, string name, string tabs)
		{
			if (configWriter !=null)
			{
				//outer tags
				configWriter.WriteString ("\t");
				configWriter.WriteStartElement(name);
				configWriter.WriteString ("\r\n");

				//print the options
				string[] items = ToArray();
				foreach (string i in items)
				{
					//write out the patterns
					//each should be a complete xml node
					configWriter.WriteString (tabs);
					configWriter.WriteStartElement ("pattern");
					configWriter.WriteCData (i);
					configWriter.WriteEndElement ();
					configWriter.WriteString ("\r\n");
				}

				//close tag
				configWriter.WriteString ("\t");
				configWriter.WriteEndElement();
				configWriter.WriteString ("\r\n");


			}
		}

	}
}
