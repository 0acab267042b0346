/*
 * Loads the XML configuration file named by the first command-line argument and lists every
 * section, nested ones included, with its entries through a method tracer that writes to the
 * console. A failed load is reported as an exception and gives exit code 1; otherwise the listing
 * runs and the code is 0.
 */
using System;
using System.Reflection;
using System.Xml;

namespace MIDETRA.RENLABEX.Global.Tracing.Example
{
	/// <summary>
	/// The caller's trace service: writes each message to the console, indented by IndentLevel.
	/// </summary>
	class ConsoleTracer : ITracer
	{
		public bool Enabled {
			get { return true; }
		}

		public int IndentLevel { get; set; }

		public void TraceMessage(string aMessage, ITracer.RTSeverity aSeverity, string aSource)
		{
			// Each level adds two spaces, so IndentLevel 2 gives four leading spaces before
			// "[Information] message    <source>".
			Console.WriteLine("{0}[{1}] {2}    <{3}>", new string(' ', 2 * IndentLevel), aSeverity, aMessage, aSource);
		}
	}

	static class Program
	{
		static CMethodTracer m_Tracer;
		static CConfigFile m_Config;

		static int Main(string[] aArgs)
		{
			m_Tracer = new CMethodTracer(new ConsoleTracer());
			m_Config = new CConfigFile();
			try {
				// With no argument, aArgs[0] throws inside this try, so that case is also reported
				// and returns 1.
				m_Config.LoadConfiguration(aArgs[0]);
			} catch (Exception ex) {
				m_Tracer.ReportException(ex);
				return 1;
			}
			ListSettings(aArgs[0]);
			return 0;
		}

		static void ListSettings(string aFileName)
		{
			m_Tracer.EnterMethod(MethodBase.GetCurrentMethod(), aFileName);
			// Passing true also lists nested sections, in document order.
			foreach (XmlElement Section in CConfigFile.GetSections(m_Config.Settings, true)) {
				m_Tracer.ReportMessage("section " + CConfigFile.GetName(Section));
				foreach (XmlElement Entry in CConfigFile.GetEntries(Section))
					m_Tracer.ReportMessage("  " + CConfigFile.GetName(Entry) + " = " + CConfigFile.GetValue(Entry));
			}
			// This call pairs with EnterMethod above, so the indent the tracer added for this
			// method is removed again.
			m_Tracer.LeaveMethod();
		}
	}
}
