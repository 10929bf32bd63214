using System.Threading;
using VisualGDB.Builder;
using ZalmeZa.Building;

/// <summary>
/// A project whose builds the IDE's configuration starts (part 016's ConfigProvider, for the
/// project model its project node hosts): the build runs on a worker thread, writes through the
/// output made for the IDE's build pane and holds the project's mutex while it runs.
/// </summary>
internal interface BuildRunner
{
	/// <summary>
	/// The output of one build, clean or rebuild: the build log lines go to the sink, parsed into
	/// messages; the job ends it with SetBuildType and disposes it.
	/// </summary>
	ActionRunnerBase CreateBuildOutput(IFormattedBuildLogLineSink sink, VirtualProjectBuildType buildType, WaitHandle cancelEvent, IBuildEvents events);

	/// <summary>
	/// Held while the build runs: a build waits for the one before it (or for what else holds it).
	/// </summary>
	Mutex GetBuildMutex();

	void WaitForCodeModelThenBuild(VirtualProjectBuildType buildType, DeviceInfo configuration, ActionRunnerBase output, WaitHandle cancelEvent, EntryBase entry);

	bool IsUpToDate(bool quickCheck, DeviceInfo configuration);
}
