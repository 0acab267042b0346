/*
 * Checks CMethodTracer through a recording trace service that keeps each message with its
 * severity, source and indent. The tests cover the text written on entering and leaving, how
 * arguments are cut and quoted, the per-thread call stack and how it is looked up, the enter and
 * leave hooks, reports and exceptions, and that the stack is still kept while tracing is off. A
 * stress test starts many threads against a fresh tracer at the same moment.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace MIDETRA.RENLABEX.Global.Tracing.Tests
{
	/// <summary>
	/// The caller's part: a trace service that records each message with the indent it was written at.
	/// </summary>
	public class RecordingTracer : ITracer
	{
		public readonly List<(string Message, ITracer.RTSeverity Severity, string Source, int Indent)> Lines = new List<(string, ITracer.RTSeverity, string, int)>();

		public bool Enabled { get; set; } = true;

		public int IndentLevel { get; set; }

		public void TraceMessage(string aMessage, ITracer.RTSeverity aSeverity, string aSource)
		{
			// Storing IndentLevel at write time lets the tests check the indent of each line.
			Lines.Add((aMessage, aSeverity, aSource, IndentLevel));
		}
	}

	public class MethodTracerTests
	{
		const string Title = "MIDETRA.RENLABEX.Global.Tracing.Tests";
		/// <summary>
		/// The parameter names of these methods show up in the traced text, for example aFirst=1.
		/// </summary>
		static readonly MethodBase Sample = typeof(MethodTracerTests).GetMethod(nameof(SampleMethod), BindingFlags.NonPublic | BindingFlags.Static);
		static readonly MethodBase Other = typeof(MethodTracerTests).GetMethod(nameof(OtherMethod), BindingFlags.NonPublic | BindingFlags.Static);

		static void SampleMethod(object aFirst, object aSecond, object aThird) { }

		static void OtherMethod() { }

		[Fact]
		public void EnterAndLeaveWriteIndentedDebugLines()
		{
			RecordingTracer Tracer = new RecordingTracer();
			CMethodTracer MT = new CMethodTracer(Tracer);
			// Leaving with nothing on the stack is expected to write nothing and leave the indent
			// unchanged.
			MT.LeaveMethod();
			MT.EnterMethod(Sample, 1, "x", 2.5);
			MT.EnterMethod(Other);
			MT.LeaveMethod(42);
			MT.LeaveMethod();
			MT.LeaveMethod("ignored");

			// An enter line is written at the depth before the push and a leave line at the depth
			// after the pop, so both lines of a pair share the same indent; return-value appears
			// only when one is passed.
			Assert.Equal(new[] {
				"0 entering method MethodTracerTests.SampleMethod(aFirst=1, aSecond=\"x\", aThird=2.5)",
				"1 entering method MethodTracerTests.OtherMethod()",
				"1 <<< leaving method MethodTracerTests.OtherMethod, return-value=42",
				"0 <<< leaving method MethodTracerTests.SampleMethod" }, Tracer.Lines.Select(l => l.Indent + " " + l.Message));
			Assert.All(Tracer.Lines, l => Assert.Equal(ITracer.RTSeverity.Debug, l.Severity));
			string strName = Thread.CurrentThread.Name ?? "(unnamed)";
			// The source is the title followed by the thread number and the thread name, or
			// "(unnamed)" when the thread has none.
			Assert.Matches("^" + Title + @" \(Thread \d+, '" + System.Text.RegularExpressions.Regex.Escape(strName) + @"'\)$", Tracer.Lines[0].Source);
			Assert.Equal(0, Tracer.IndentLevel);
		}

		[Fact]
		public void ArgumentsAreQuotedCutAndFlattened()
		{
			RecordingTracer Tracer = new RecordingTracer();
			CMethodTracer MT = new CMethodTracer(Tracer);
			MT.MaxArgumentLength = 3;
			// A limit below 10 is raised to 10.
			Assert.Equal(10, MT.MaxArgumentLength);
			MT.EnterMethod(Sample, "abcdefghijklm", 123456789012L);
			MT.EnterMethod(Other);
			MT.LeaveMethod(null);
			MT.LeaveMethod("a\r\nb");

			// Strings are quoted, and values longer than 10 characters are cut and marked with "
			// ...". A parameter that got no argument shows as (unknown).
			Assert.Equal("entering method MethodTracerTests.SampleMethod(aFirst=\"abcdefghij\" ..., aSecond=1234567890 ..., aThird=(unknown))", Tracer.Lines[0].Message);
			Assert.Equal("<<< leaving method MethodTracerTests.OtherMethod, return-value=(Nothing)", Tracer.Lines[2].Message);
			// CR and LF each become a space, so "a\r\nb" is written as "a  b".
			Assert.Equal("<<< leaving method MethodTracerTests.SampleMethod, return-value=\"a  b\"", Tracer.Lines[3].Message);
		}

		[Fact]
		public void EachThreadHasItsOwnCallStack()
		{
			CMethodTracer MT = new CMethodTracer(new RecordingTracer());
			MT.EnterMethod(Sample);
			MT.EnterMethod(Other);

			Assert.Same(Other, MT.CurrentMethod);
			// Positions count down from the top of the stack: 0 is the current method, 1 its
			// caller, and -1 means not found.
			Assert.Equal(0, MT.LookupMethod(Other));
			Assert.Equal(1, MT.LookupMethod(Sample));
			Assert.Equal(-1, MT.LookupMethod(typeof(MethodTracerTests).GetMethod(nameof(EachThreadHasItsOwnCallStack))));
			Assert.Same(Sample, MT.PeekMethod(1));
			Assert.Null(MT.PeekMethod(2));
			// Positions past either end give null instead of throwing.
			Assert.Null(MT.PeekMethod(-1));

			MethodBase ThreadCurrent = Sample;
			// A new thread starts with its own empty stack, so it sees no current method.
			Thread OtherThread = new Thread(() => ThreadCurrent = MT.CurrentMethod);
			OtherThread.Start();
			OtherThread.Join();
			Assert.Null(ThreadCurrent);
			MT.LeaveMethod();
			Assert.Same(Sample, MT.CurrentMethod);
		}

		[Fact]
		public void HooksGetTheSameDepthForEnterAndLeave()
		{
			CMethodTracer MT = new CMethodTracer(new RecordingTracer());
			List<string> Calls = new List<string>();
			MT.EnterMethodDelegate = (aMethod, aCallDepth) => Calls.Add("enter " + aMethod.Name + " " + aCallDepth);
			MT.LeaveMethodDelegate = (aMethod, aCallDepth) => Calls.Add("leave " + aMethod.Name + " " + aCallDepth);
			MT.EnterMethod(Sample);
			MT.EnterMethod(Other);
			MT.LeaveMethod(1);
			MT.LeaveMethod();

			// A leave hook gets the same depth as its matching enter hook, and the outermost call
			// has depth 0.
			Assert.Equal(new[] { "enter SampleMethod 0", "enter OtherMethod 1", "leave OtherMethod 1", "leave SampleMethod 0" }, Calls);
		}

		[Fact]
		public void ReportMessageNamesTheMethodOrUntraced()
		{
			RecordingTracer Tracer = new RecordingTracer();
			CMethodTracer MT = new CMethodTracer(Tracer);
			MT.ReportMessage("hello");
			MT.ReportMessage("careful", ITracer.RTSeverity.Critical);
			MT.ReportMessage(Sample, "arg");
			// A null method is written as "Untraced method"; when no severity is given, the
			// default is Information.
			MT.ReportMessage(null, 5, "says", ITracer.RTSeverity.Debug);

			Assert.Equal(new[] {
				"Information hello",
				"Critical careful",
				"Information MethodTracerTests.SampleMethod reports \"arg\"",
				"Debug Untraced method says 5" }, Tracer.Lines.Select(l => l.Severity + " " + l.Message));
			Assert.All(Tracer.Lines, l => Assert.StartsWith(Title + " (Thread ", l.Source));
		}

		[Fact]
		public void ReportExceptionWritesCritical()
		{
			RecordingTracer Tracer = new RecordingTracer();
			CMethodTracer MT = new CMethodTracer(Tracer);
			// The exception is thrown and caught so it is a really thrown one; its Source is part
			// of the expected text.
			Exception Ex = Assert.Throws<InvalidOperationException>((Action)(() => throw new InvalidOperationException("bad")));
			MT.ReportException(Ex);
			MT.ReportException(Ex, Sample);
			// Passing a null method gives the same line as passing no method.
			MT.ReportException(Ex, null);

			string strInfo = "ERROR: Exception of type InvalidOperationException in " + Ex.Source + ". Message: \"bad\"";
			Assert.Equal(new[] { strInfo, "MethodTracerTests.SampleMethod " + strInfo, strInfo }, Tracer.Lines.Select(l => l.Message));
			Assert.All(Tracer.Lines, l => Assert.Equal(ITracer.RTSeverity.Critical, l.Severity));
		}

		[Fact]
		public void TracingOffWritesNothingButKeepsTheStack()
		{
			RecordingTracer Tracer = new RecordingTracer { Enabled = false };
			CMethodTracer MT = new CMethodTracer(Tracer);
			MT.EnterMethod(Sample);
			MT.TraceService = null;
			// Switching the service off and then removing it must still push and pop methods, so
			// the stack stays correct for later tracing.
			MT.EnterMethod(Other);
			MT.ReportMessage("lost");
			Assert.Same(Other, MT.CurrentMethod);
			MT.LeaveMethod();
			Assert.Same(Sample, MT.CurrentMethod);
			Assert.Empty(Tracer.Lines);

			RecordingTracer NewTracer = new RecordingTracer();
			MT.TraceService = NewTracer;
			MT.LeaveMethod();
			// The new service writes only the final leave, for the method still left on the stack.
			Assert.Equal("<<< leaving method MethodTracerTests.SampleMethod", NewTracer.Lines.Single().Message);
		}

		[Fact]
		public void ThreadsStartingTogetherKeepTheirOwnStacks()
		{
			const int nThreads = 16;
			CMethodTracer MT = new CMethodTracer(null);
			ConcurrentQueue<string> Faults = new ConcurrentQueue<string>();
			// The barrier's post-phase action swaps in a new tracer while all threads wait, so in
			// each of the 1000 rounds all 16 threads use a tracer none of them has touched yet.
			using (Barrier Round = new Barrier(nThreads, b => MT = new CMethodTracer(null))) {
				Thread[] Threads = Enumerable.Range(0, nThreads).Select(i => new Thread(() => {
					for (int nRound = 0; nRound < 1000; nRound++) {
						Round.SignalAndWait();
						try {
							MT.EnterMethod(Sample);
							// Each thread must find its own push on top, and any exception is
							// recorded by its type name.
							if (MT.CurrentMethod != Sample)
								Faults.Enqueue("stack lost");
						} catch (Exception ex) {
							Faults.Enqueue(ex.GetType().Name);
						}
					}
				})).ToArray();
				foreach (Thread t in Threads)
					t.Start();
				foreach (Thread t in Threads)
					t.Join();
			}
			Assert.Empty(Faults);
		}
	}
}
