using System;

namespace VisualGDB.Backend.AdvancedBuildLogs
{
	/// <summary>
	/// The output of one action of a configure step (BuildEnvironment2's BeginScope): its lines go
	/// into the step's log inside the action's scope until it is disposed.
	/// </summary>
	public interface IOutputScope : IDisposable
	{
		void WriteOutput(string line, bool isError = false);
	}
}
