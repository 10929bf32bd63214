using System;

namespace VisualGDB.Backend.AdvancedBuildLogs
{
	/// <summary>
	/// The build log of one project's build, as BuildLogManager.StartBuild hands it to the code
	/// that runs the build: it takes the parsed lines, messages and scopes, and is disposed when
	/// the build is over.
	/// </summary>
	public interface IBuildLogRequest : IBuildEvents, IDisposable
	{
		string DisplayName { get; }

		/// <summary>
		/// "still building..." until the build completed, then the summary of its messages.
		/// </summary>
		string Status { get; }
	}
}
