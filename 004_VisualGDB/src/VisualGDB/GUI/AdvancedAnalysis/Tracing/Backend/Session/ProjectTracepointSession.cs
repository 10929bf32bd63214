// Trace engine boundary: the startup project's own tracepoint session (AddIn.ToolCommandSet's
// project slot), in which the user places tracepoints in the project's sources before a run
// records them. The tracepoint engine under it (ITracepointCreatingSession over TracepointCache,
// the editor side bars, the trace programs) stays out of this build, so this session keeps the
// project and its host but no tracepoints: its store has nothing to reload or flush, and its side
// bars nothing to suspend.
using System;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Session
{
	internal class ProjectTracepointSession : ITraceSessionBase, IDisposable
	{
		ITracingGUIHost _Host;
		EventHandler _Stopped;

		public readonly VisualGDBProjectSettings2 Settings;
		public readonly IProjectInfo Project;
		public readonly TracepointStore Storage = new TracepointStore();
		public readonly SideBarSet SideBars = new SideBarSet();

		public ProjectTracepointSession(VisualGDBProjectSettings2 settings, IProjectInfo project)
		{
			Settings = settings;
			Project = project;
		}

		public ITracingGUIHost GetHost() => _Host;

		public void SetHost(ITracingGUIHost host) => _Host = host;

		public void AddStoppedHandler(EventHandler handler) => _Stopped += handler;

		/// <summary>
		/// The project was closed or another project became the startup project: the session stops.
		/// </summary>
		public void Dispose()
		{
			var stopped = _Stopped;
			_Stopped = null;
			stopped?.Invoke(this, EventArgs.Empty);
		}

		public class TracepointStore
		{
			public void Reload()
			{
			}

			public void Flush()
			{
			}
		}

		public class SideBarSet
		{
			public bool SuspendSideBars { get; set; }
		}
	}
}
