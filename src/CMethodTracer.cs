/*
 * Keeps a stack per thread of the methods announced through EnterMethod and LeaveMethod, and
 * writes indented enter, leave, message and exception lines to an ITracer. Each stack is found by
 * the operating-system thread id in a shared table, so enter and leave must be paired on the same
 * thread, and a leave on an empty stack does nothing. The stacks are kept up to date even when the
 * tracer is missing or disabled, so CurrentMethod, LookupMethod, PeekMethod and the delegates
 * still work. All output goes through PrintOutput, which adds the source assembly and the thread
 * to each line and moves the indent level.
 */
using System;
using System.Collections;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Diagnostics;

namespace MIDETRA.RENLABEX.Global.Tracing
{
	[ComVisible(false)]
	public class CMethodTracer : MarshalByRefObject
	{
		protected ITracer m_TraceService;

		private int m_nMaxArgumentLength;
		private Hashtable m_ThreadMethods;
		private int m_nStacked;
		private DEnterLeaveMethod m_EnterMethodDelegate;
		private DEnterLeaveMethod m_LeaveMethodDelegate;

		[DllImport("KERNEL32.DLL", EntryPoint = "GetCurrentThreadId")]
		private static extern int GetCurrentThreadId();

		public delegate void DEnterLeaveMethod(MethodBase aMethod, int aCallDepth);

		public CMethodTracer(ITracer aTraceService)
		{
			m_TraceService = aTraceService;
			// Arguments and return values longer than 750 characters are cut to this length before
			// they are written.
			m_nMaxArgumentLength = 750;
			m_ThreadMethods = new Hashtable();
			m_nStacked = 0;
			m_EnterMethodDelegate = null;
			m_LeaveMethodDelegate = null;
		}

		private Stack GetMethods()
		{
			Stack Methods;
			// create a new [Method Stack] every time a thread is accessing
			// this Tracer class
			int nThreadId = GetCurrentThreadId();
			// Hashtable is only safe for many readers with one writer, so the lookup and the add
			// are locked together.
			lock (m_ThreadMethods) {
				Methods = (Stack)m_ThreadMethods[nThreadId];
				if (Methods == null) {
					Methods = new Stack();
					m_ThreadMethods.Add(nThreadId, Methods);
				}
			}
			return Methods;
		}

		public static string GetAssemblyTitle(Assembly aAssembly)
		{
			try {
				// When the assembly has no title attribute, the cast gives null and reading Title
				// throws, so the catch falls back to the assembly's simple name.
				return ((AssemblyTitleAttribute)Attribute.GetCustomAttribute(aAssembly, typeof(AssemblyTitleAttribute))).Title;
			} catch (Exception ex) {
				Microsoft.VisualBasic.CompilerServices.ProjectData.SetProjectError(ex);
				string strAssemblyName = aAssembly.GetName().Name;
				Microsoft.VisualBasic.CompilerServices.ProjectData.ClearProjectError();
				return strAssemblyName;
			}
		}

		public static string BuildMethodName(MethodBase aMethod)
		{
			// Only the type's short name is used, without its namespace.
			if (aMethod != null)
				return aMethod.DeclaringType.Name + "." + aMethod.Name;
			else
				return string.Empty;
		}

		protected virtual string GetStringRepresentation(object aObj)
		{
			if (aObj == null)
				return "(Nothing)";

			string Result;
			bool Truncated;

			Result = aObj.ToString();
			Truncated = false;
			// Truncation comes before line breaks are replaced and quotes are added, so the limit
			// counts raw characters: with a limit of 10, "abcdefghijkl" becomes "abcdefghij" in
			// quotes followed by " ...".
			if (Result.Length > m_nMaxArgumentLength) {
				Result = Result.Substring(0, m_nMaxArgumentLength);
				Truncated = true;
			}
			Result = Result.Replace('\r', ' ');
			Result = Result.Replace('\n', ' ');
			if (aObj is string)
				Result = '"' + Result + '"';
			if (Truncated)
				Result += " ...";
			return Result;
		}

		protected virtual void PrintOutput(string aSource, string aMessage, ITracer.RTSeverity aSeverity, int aIndents = 0)
		{
			string ThreadName;

			if (m_TraceService == null)
				return;

			ITracer Target = m_TraceService;
			// A negative indent is applied before writing and a positive one after, so an enter
			// line and its leave line print at the same level while the lines between them sit one
			// step deeper.
			if (aIndents < 0)
				Target.IndentLevel += aIndents;
			ThreadName = Thread.CurrentThread.Name;
			if (ThreadName == null)
				ThreadName = "(unnamed)";
			Target.TraceMessage(aMessage, aSeverity, string.Format("{2} (Thread {0}, '{1}')", GetCurrentThreadId().ToString(), ThreadName, aSource));
			if (aIndents > 0)
				Target.IndentLevel += aIndents;
		}

		public void EnterMethod(MethodBase aMethod, params object[] aParameters)
		{
			string[] Parameters;
			Stack Methods = GetMethods();

			// The enter delegate gets the depth before the push and the leave delegate gets it
			// after the pop, so both see the same number for one call: a top-level method gets 0
			// from each.
			if (m_EnterMethodDelegate != null)
				m_EnterMethodDelegate(aMethod, Methods.Count);

			Methods.Push(aMethod);
			m_nStacked += 1;

			// trace
			if (!TracingEnabled)
				return;

			ParameterInfo[] MethodParameters = aMethod.GetParameters();
			Parameters = new string[MethodParameters.Length];
			for (int i = 0; i < MethodParameters.Length; i++) {
				string strValue = "(unknown)";
				// A declared parameter with no matching argument prints as (unknown), and
				// arguments beyond the declared parameters are not shown.
				if (aParameters != null && i <= aParameters.GetUpperBound(0))
					strValue = GetStringRepresentation(aParameters[i]);
				Parameters[i] = MethodParameters[i].Name + "=" + strValue;
			}

			PrintOutput(GetAssemblyTitle(aMethod.DeclaringType.Assembly), string.Format("entering method {0}({1})", BuildMethodName(aMethod), string.Join(", ", Parameters)), ITracer.RTSeverity.Debug, 1);
		}

		public void LeaveMethod()
		{
			Stack Methods = GetMethods();

			if (Methods.Count <= 0)
				return;

			MethodBase Method = (MethodBase)Methods.Pop();
			m_nStacked -= 1;

			// trace
			if (TracingEnabled) {
				string strDisplayMethod = BuildMethodName(Method);
				PrintOutput(GetAssemblyTitle(Method.DeclaringType.Assembly), string.Format("<<< leaving method {0}", strDisplayMethod), ITracer.RTSeverity.Debug, -1);
			}

			// The leave delegate runs whether or not tracing is enabled, but not when the stack
			// was already empty.
			if (m_LeaveMethodDelegate != null)
				m_LeaveMethodDelegate(Method, Methods.Count);
		}

		public void LeaveMethod(object aFunctionResult)
		{
			Stack Methods = GetMethods();

			if (Methods.Count <= 0)
				return;

			MethodBase Method = (MethodBase)Methods.Pop();
			m_nStacked -= 1;

			// trace
			if (TracingEnabled) {
				string strDisplayMethod = BuildMethodName(Method);
				PrintOutput(GetAssemblyTitle(Method.DeclaringType.Assembly), string.Format("<<< leaving method {0}, return-value={1}", strDisplayMethod, GetStringRepresentation(aFunctionResult)), ITracer.RTSeverity.Debug, -1);
			}

			if (m_LeaveMethodDelegate != null)
				m_LeaveMethodDelegate(Method, Methods.Count);
		}

		public void ReportMessage(string aMessage, ITracer.RTSeverity aSeverity = ITracer.RTSeverity.Information)
		{
			// GetCallingAssembly names the assembly whose code called ReportMessage, and that
			// assembly is used as the source.
			PrintOutput(GetAssemblyTitle(Assembly.GetCallingAssembly()), aMessage, aSeverity);
		}

		public void ReportMessage(MethodBase aMethod, object aArgument, string aVerb = "reports", ITracer.RTSeverity aSeverity = ITracer.RTSeverity.Information)
		{
			string strMethodName;
			string strSource;
			if (aMethod != null) {
				strMethodName = BuildMethodName(aMethod);
				strSource = GetAssemblyTitle(aMethod.DeclaringType.Assembly);
			} else {
				strMethodName = "Untraced method";
				strSource = GetAssemblyTitle(Assembly.GetCallingAssembly());
			}

			string strMessage = string.Format("{0} {1} {2}", strMethodName, aVerb, GetStringRepresentation(aArgument));
			PrintOutput(strSource, strMessage, aSeverity);
		}

		public void ReportException(Exception aEx)
		{
			string strExceptionInfo;

			strExceptionInfo = string.Format("ERROR: Exception of type {0} in {1}. Message: {2}", aEx.GetType().Name, aEx.Source, GetStringRepresentation(aEx.Message));
			PrintOutput(GetAssemblyTitle(Assembly.GetCallingAssembly()), strExceptionInfo, ITracer.RTSeverity.Critical);
		}

		public void ReportException(Exception aEx, MethodBase aMethod)
		{
			if (aMethod != null) {
				string strExceptionInfo;
				strExceptionInfo = string.Format("{0} ERROR: Exception of type {1} in {2}. Message: {3}", BuildMethodName(aMethod), aEx.GetType().Name, aEx.Source, GetStringRepresentation(aEx.Message));
				PrintOutput(GetAssemblyTitle(aMethod.DeclaringType.Assembly), strExceptionInfo, ITracer.RTSeverity.Critical);
			} else {
				string strExceptionInfo = string.Format("ERROR: Exception of type {0} in {1}. Message: {2}", aEx.GetType().Name, aEx.Source, GetStringRepresentation(aEx.Message));
				PrintOutput(GetAssemblyTitle(Assembly.GetCallingAssembly()), strExceptionInfo, ITracer.RTSeverity.Critical);
			}
		}

		public int LookupMethod(MethodBase aMethod)
		{
			Stack Methods = GetMethods();
			// Stack.ToArray lists the newest entry first, so 0 means the current method and -1
			// means the method is not on this thread's stack; after entering A and then B, A is at
			// 1.
			return Array.IndexOf(Methods.ToArray(), aMethod);
		}

		public MethodBase PeekMethod(int aCallDepth)
		{
			Stack Methods = GetMethods();
			// Uses the same order as LookupMethod, where depth 0 is the innermost method.
			if (aCallDepth >= 0 && aCallDepth < Methods.Count)
				return (MethodBase)Methods.ToArray().GetValue(aCallDepth);
			else
				return null;
		}

		public override object InitializeLifetimeService()
		{
			// Returning null gives this remoted object a lease that never expires, so it is not
			// collected while remote callers still hold a proxy.
			return null;
		}

		public ITracer TraceService {
			get { return m_TraceService; }
			set { this.m_TraceService = value; }
		}

		protected bool TracingEnabled {
			get {
				if (m_TraceService == null || !m_TraceService.Enabled)
					return false;
				return true;
			}
		}

		public MethodBase CurrentMethod {
			get {
				Stack Methods = GetMethods();
				if (Methods.Count > 0)
					return (MethodBase)Methods.Peek();
				else
					return null;
			}
		}

		public DEnterLeaveMethod LeaveMethodDelegate {
			get { return m_LeaveMethodDelegate; }
			set { m_LeaveMethodDelegate = value; }
		}

		public DEnterLeaveMethod EnterMethodDelegate {
			get { return m_EnterMethodDelegate; }
			set { m_EnterMethodDelegate = value; }
		}

		public int MaxArgumentLength {
			get { return m_nMaxArgumentLength; }
			set
			{
				// Values below 10 are raised to 10.
				if (value < 10)
					value = 10;
				m_nMaxArgumentLength = value;
			}
		}
	}
}
