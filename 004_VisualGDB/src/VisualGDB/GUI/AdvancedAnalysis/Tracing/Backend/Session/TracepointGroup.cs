using System;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// A tracepoint of a trace session, as its tracepoint collection lists it.
	/// </summary>
	public interface TracepointGroup
	{
		/// <summary>
		/// The error that setting the tracepoint on the target gave; null where it was set.
		/// </summary>
		Exception Error { get; }

		/// <summary>
		/// Where the tracepoint stands, as shown to the user.
		/// </summary>
		string u { get; }
	}
}
