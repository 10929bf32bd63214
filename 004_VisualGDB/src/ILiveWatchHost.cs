using System;

/// <summary>
/// The live-watch engine of the IDE (AppHost.ActionRunner.LiveWatch): it reads the memory of a
/// running program through an evaluator that a debug session connects, and shows the variables
/// that the user pins in a session of its own. The IDE hands it in; hosts without live watch have
/// none.
/// </summary>
public interface ILiveWatchHost
{
	/// <summary>
	/// Lets the engine read the program of the GDB session through the evaluator while it runs;
	/// disposing the result disconnects it.
	/// </summary>
	IDisposable ConnectEvaluator(GdbSession2 session, BSPEngine.ILiveMemoryEvaluator3 evaluator, bool exclusive);

	/// <summary>
	/// A live-watch session over the debug session's program, whose files (symbols, sources) the
	/// cache makes readable on this computer.
	/// </summary>
	ILiveWatchSession CreateSession(FileFlags flags, string title, string layoutFile, IFileCache files);

	/// <summary>
	/// Makes the files that GDB names (symbols, sources) readable on this computer.
	/// </summary>
	public interface IFileCache
	{
		string CacheFile(string path, MeldeTia.OperationStatusReporter reporter);
	}
}
