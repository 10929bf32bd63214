using System.IO;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// What a build log is for: the kind of operation, the project it belongs to and how its messages
/// are shown. The default value stands for a log of no particular project.
/// </summary>
public struct BuildLogContext
{
	public static readonly BuildLogContext Default = default(BuildLogContext);

	public readonly AdvancedBuildLogSinkRequestType RequestType;
	public readonly ChannelOptions2 Options;
	public readonly string Title;
	public readonly string ProjectFile;
	public readonly ProjectBuildLogMode? LogMode;
	/// <summary>
	/// The project's file of extra build message rules, if any.
	/// </summary>
	public readonly string BuildMessageTemplateFile;

	public BuildLogContext(AdvancedBuildLogSinkRequestType requestType, ChannelOptions2 options, string title, string projectFile, ProjectBuildLogMode? logMode, string buildMessageTemplateFile)
	{
		RequestType = requestType;
		Options = options;
		Title = title;
		ProjectFile = projectFile;
		LogMode = logMode;
		BuildMessageTemplateFile = buildMessageTemplateFile;
	}

	/// <summary>
	/// The project's folder, against which the relative paths in the log are resolved (null
	/// without a project).
	/// </summary>
	public string Directory => ProjectFile == null ? null : Path.GetDirectoryName(Path.GetFullPath(ProjectFile));
}
