/*
 * Contracts between the tracing backend and the GUI: a disposable replay session handle that
 * reports IsActive and raises Stopped, and host operations the backend calls to go to source
 * locations, show tool windows, start trace viewing and open memory or data views.
 */
using System;
using VisualGDB.Interfaces.Plugins;

namespace VisualGDB.Backend.Subsystems
{
	public interface IReplaySessionHandle : IDisposable
	{
		bool IsActive { get; }
		event EventHandler Stopped;
	}

	public interface ITracingGUIHost
	{
		void GoToLocation(VisualGDBExtensibility.FileAndLine location, GoToLocationMode mode);
		void DisplayView(ToolWindowRequest request);
		ZalmeZa.Debugging.Tracing.IReplaySessionHandle StartTraceViewingSession(VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session.ITraceSessionBase session);
		void DisplayMemoryBlock(VisualGDB.Interfaces.Plugins.IViewableMemoryBlock block);
		ITraceDataViewPresenter DisplayDataView(VisualGDB.Interfaces.Plugins.ITraceDataViewBase view);
	}
}
