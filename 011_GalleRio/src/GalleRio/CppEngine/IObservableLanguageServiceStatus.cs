/*
 * Declares an observable status view of the language service: project snapshots, remote file
 * system statistics, the engine state, and a log that can be filtered and suspended.
 */
using CppProjectEngine.Interfaces;

namespace GalleRio.CppEngine
{
	[System.Reflection.Obfuscation(Exclude = true)]
	public interface IObservableLanguageServiceStatus
	{
		object Log { get; }

		void RefreshStatus();
		bool ClangEngineIsDefault { get; set; }
		ProjectSnapshot[] Projects { get; }
		IRemoteFSServerStatisticsObject[] RemoteFSProjects { get; }
		EngineState State { get; }
		string Filter { get; set; }
		bool SuspendLog { get; set; }
	}
}
