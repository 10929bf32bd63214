using System;
using System.IO;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// A project as the IDE's test adapter sees it (VisualGDBTestContainerDiscoverer): whether it may
/// hold tests, where its test container files are kept and when its test program last changed.
/// </summary>
internal sealed class VisualGDBProjectConfiguration : IDisposable
{
	readonly PathSegments _Context;
	readonly string _TargetPath;

	VisualGDBProjectConfiguration(PathSegments context, string targetPath)
	{
		_Context = context;
		_TargetPath = targetPath;
	}

	/// <summary>
	/// The project's settings, or null when it has no settings file (whether it holds tests is
	/// decided by WeakAcquire).
	/// </summary>
	public static VisualGDBProjectSettings2 LoadSettings(ProjectSettingsFileInfo file)
	{
		if (file == null || !file.SettingsFileExists)
			return null;
		return ProjectFileHelper.LoadSettings(file);
	}

	/// <summary>
	/// The project's context for its test container; null when the project has neither a unit
	/// test framework nor the container's test sets. With ignoreErrors set, a project whose
	/// context cannot be made is logged and gives null instead of throwing.
	/// </summary>
	public static VisualGDBProjectConfiguration WeakAcquire(VisualGDBProjectSettings2 settings, VisualGDBTestContainer container, bool ignoreErrors)
	{
		PathSegments context = null;
		try
		{
			context = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, container.ExtendedInfo);
			if (context.TestFramework == null && container.TestSetFiles.IsNullOrEmpty())
			{
				context.Dispose();
				return null;
			}
			return new VisualGDBProjectConfiguration(context, container.ExtendedInfo?.TargetPath);
		}
		catch (Exception ex) when (ignoreErrors)
		{
			context?.Dispose();
			Diagnostics2.Log.Error(ex, "cannot read the test setup of " + settings?.SavedFileName);
			return null;
		}
	}

	/// <summary>
	/// The project's state folder (.visualgdb), where its test container files are written; it
	/// ends with a separator, so the discoverer's Path.GetDirectoryName of it is the folder itself.
	/// </summary>
	public string CachedInfoDirectory => _Context.StateDirectory == null ? null : _Context.StateDirectory + Path.DirectorySeparatorChar;

	/// <summary>
	/// When the project's test program was last built (the settings file's time while there is
	/// none), so that the test window rediscovers the tests after a build.
	/// </summary>
	public DateTime Timestamp
	{
		get
		{
			if (_TargetPath != null && File.Exists(_TargetPath))
				return File.GetLastWriteTime(_TargetPath);
			var settingsFile = _Context.ProjectSettings?.SavedFileName;
			return settingsFile != null && File.Exists(settingsFile) ? File.GetLastWriteTime(settingsFile) : DateTime.MinValue;
		}
	}

	public void Dispose() => _Context.Dispose();
}
