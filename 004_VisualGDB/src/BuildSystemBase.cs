using System;
using System.Collections.Generic;
using System.IO;
using VisualGDB.ExternalProjectSubsystems;

/// <summary>
/// The base of the embedded projects (Arduino, WICED, ESP-IDF, Mbed) whose code model is read from
/// a build of the project.
/// </summary>
internal abstract class BuildSystemBase : CMakeProjectModel, ITargetMatcher<BuildTarget2>
{
	/// <summary>
	/// The text shown while the code model is read from the build.
	/// </summary>
	/// <summary>
	/// The icons of the project tree.
	/// </summary>
	public readonly ExternalProjectImages Images;

	protected BuildSystemBase(ExternalProjectImages images, VisualGDB.VisualGDBProjectSettings2 settings)
		: base(settings)
	{
		Images = images;
	}

	protected abstract string QueryingStatusText { get; }

	/// <summary>
	/// What the IDE may do to a plain folder of the project tree when the user deletes it: the
	/// folders follow the build system's own layout, so by default they can be neither removed
	/// nor deleted (nor renamed) from the tree.
	/// </summary>
	public virtual DeleteFlags GetFolderDeleteFlags() => DeleteFlags.None;

	/// <summary>
	/// The project mode settings stored in the project file (how the tree groups the sources).
	/// </summary>
	public abstract AdvancedProjectModeSettingsBase AdvancedModeSettings { get; }

	/// <summary>
	/// Edits the project's own files (makefiles, sketch settings) when sources are added to a
	/// target; each kind of project sets its own.
	/// </summary>
	protected IProjectWriter<BuildTarget2> codeModel;

	public IProjectWriter<BuildTarget2> Matcher => codeModel;

	/// <summary>
	/// The directory of the target that the given relative path is taken in (the path itself is
	/// appended when given); with exactMatch, the directory where new files of the target are
	/// written.
	/// </summary>
	public abstract string MatchesTarget(BuildTarget2 target, string name, bool exactMatch);

	/// <summary>
	/// The tree node for an item of the project tree (a target, a folder group, a file); the
	/// serializer is passed on to the nodes so that they make their children the same way.
	/// </summary>
	public abstract AnalysisResult CreateNodeFor(IIdentifiable item, NullSettingsSerializer serializer);

	/// <summary>
	/// What a file is to the quick up-to-date check of a project: a file the compiler builds, a
	/// build script (makefile, build settings), or anything else.
	/// </summary>
	public enum FileType
	{
		Source,
		Makefile,
		Other,
	}

	/// <summary>
	/// Sorts the files of a project into FileType kinds, by the rules of one kind of project.
	/// </summary>
	public interface FileClassifier
	{
		FileType Classify(string path);
	}

	/// <summary>
	/// The files under a directory that match the pattern. A missing directory gives no files, and
	/// a subdirectory that cannot be read is skipped instead of failing the whole search.
	/// </summary>
	public static IEnumerable<string> EnumerateFiles(string directory, string pattern, SearchOption searchOption)
	{
		if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
			yield break;

		string[] files, subdirectories = new string[0];
		try
		{
			files = Directory.GetFiles(directory, pattern);
			if (searchOption == SearchOption.AllDirectories)
				subdirectories = Directory.GetDirectories(directory);
		}
		catch (Exception ex) when (ex is UnauthorizedAccessException || ex is IOException)
		{
			yield break;
		}

		foreach (string file in files)
			yield return file;
		foreach (string subdirectory in subdirectories)
			foreach (string file in EnumerateFiles(subdirectory, pattern, searchOption))
				yield return file;
	}
}
