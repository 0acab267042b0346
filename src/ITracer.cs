namespace MIDETRA.RENLABEX.Global.Tracing
{
	/// <summary>
	/// The trace service that CMethodTracer writes to; the caller implements it and hands it in.
	/// </summary>
	public interface ITracer
	{
		enum RTSeverity
		{
			Debug,
			Information,
			Critical
		}

		bool Enabled { get; }

		int IndentLevel { get; set; }

		void TraceMessage(string aMessage, RTSeverity aSeverity, string aSource);
	}
}
