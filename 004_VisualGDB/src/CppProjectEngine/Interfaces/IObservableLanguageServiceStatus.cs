/*
 * Status model for the language service. It exposes the engine state, project snapshots, remote FS
 * statistics and a log with filter and suspend switches, along with refresh and reattach actions.
 */
using MeldeTia.Trees.Presentable;
using GalleRio.CppEngine;

namespace CppProjectEngine.Interfaces
{
	public interface IObservableLanguageServiceStatus
	{
		object Log { get; }

		void RefreshStatus();
		void ReattachToAllProjects();
		EngineState State { get; }
		bool ClangEngineIsDefault { get; set; }
		ProjectSnapshot[] Projects { get; }
		IRemoteFSServerStatisticsObject[] RemoteFSProjects { get; }
		string Filter { get; set; }
		bool SuspendLog { get; set; }
		LanguageServerMonitor LanguageServerMonitor { get; }
	}
}
