using System;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	/// <summary>
	/// Common base of the trace sessions (viewing a recorded trace or tracing a live target).
	/// </summary>
	public interface ITraceSessionBase
	{
		/// <summary>
		/// The IDE's tracing host that shows the session (the package's tool command set), as
		/// SetHost gave it; null before.
		/// </summary>
		ITracingGUIHost GetHost();

		void SetHost(ITracingGUIHost host);

		/// <summary>
		/// The handler is called once the session stops (no more events come); the IDE then stops
		/// showing it as the active trace.
		/// </summary>
		void AddStoppedHandler(EventHandler handler);
	}
}
