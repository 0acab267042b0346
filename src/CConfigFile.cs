/*
 * Loads an XML configuration file and answers lookups in it: sections are nested section elements
 * chosen by a name attribute, and settings are entry elements holding name and value attributes.
 * LoadConfiguration, which the constructor runs when it gets a file name, stores the document
 * root. GetSection and the instance GetValue fall back on that root, and before it is loaded they
 * return null or the caller's default.
 */
using System;
using System.Xml;
using System.Runtime.InteropServices;

namespace MIDETRA.RENLABEX.Global.Tracing
{
	[ComVisible(false)]
	public class CConfigFile
	{
		protected XmlElement m_Settings;

		public CConfigFile(string aFileName = null)
		{
			if (aFileName != null)
				LoadConfiguration(aFileName);
		}

		public void LoadConfiguration(string aFileName)
		{
			XmlDocument Doc = new XmlDocument();
			// With no resolver set, external DTDs or entities named in the file are not fetched
			// during loading.
			Doc.XmlResolver = null;
			Doc.Load(aFileName);
			m_Settings = Doc.DocumentElement;
		}

		/// <summary>
		/// Without a parent the lookup starts at the document root; with neither, null comes back.
		/// The name is compared with each child section's name attribute, not pasted into the
		/// XPath text, so it may hold any character, quotes too.
		/// </summary>
		public XmlElement GetSection(string aSectionName, XmlElement aParentSection = null)
		{
			if (aParentSection == null)
				aParentSection = m_Settings;
			if (aParentSection != null) {
				foreach (XmlElement Section in aParentSection.SelectNodes("section[@name]"))
					if (Section.GetAttribute("name") == aSectionName)
						return Section;
			}
			return null;
		}

		public string GetValue(XmlElement aSection, string aEntryName, string aDefaultValue = null)
		{
			try {
				if (aSection == null)
					return aDefaultValue;

				// Only entries with both attributes count, and the first match in document order
				// wins: for entry a=1 followed by entry a=2, looking up a gives "1". An entry
				// named a with no value attribute is skipped, so the default comes back.
				foreach (XmlElement Entry in aSection.SelectNodes("entry[@name and @value]"))
					if (Entry.GetAttribute("name") == aEntryName)
						return Entry.GetAttribute("value");

				return aDefaultValue;
			} catch (Exception e) {
				// Any exception from the lookup is recorded and cleared through the Visual Basic
				// runtime and then swallowed, so callers get the default instead of an error.
				Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(e);
				Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
				return aDefaultValue;
			}
		}

		public string GetValue(string aSectionName, string aEntryName, string aDefaultValue=null, XmlElement aParentSection=null)
		{
			try {
				return GetValue(GetSection(aSectionName, aParentSection), aEntryName, aDefaultValue);
			} catch (Exception e) {
				Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(e);
				Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
				return aDefaultValue;
			}
		}

		public static XmlNodeList GetSections(XmlElement aParentSection, bool abRecurse = false)
		{
			XmlNodeList SectionLst = null;
			try {
				if (aParentSection != null) {
					// Recursion returns sections at every depth below the parent, while the plain
					// form returns only direct children; a null parent gives null, not an empty
					// list.
					if (abRecurse)
						SectionLst = aParentSection.SelectNodes(".//section");
					else
						SectionLst = aParentSection.SelectNodes("section");
				}
			} catch (Exception e) {
				Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(e);
				Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
			}

			return SectionLst;
		}

		public static XmlNodeList GetEntries(XmlElement aSection)
		{
			XmlNodeList EntryLst = null;
			try {
				if (aSection != null)
					EntryLst = aSection.SelectNodes("entry");
			} catch (Exception e) {
				Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(e);
				Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
			}

			return EntryLst;
		}

		public static string GetValue(XmlElement aEntry)
		{
			// A missing attribute gives an empty string here, not null.
			return aEntry.GetAttribute("value");
		}

		public static string GetName(XmlElement aEntry)
		{
			return aEntry.GetAttribute("name");
		}

		public XmlElement Settings {
			get { return m_Settings; }
		}
	}
}
