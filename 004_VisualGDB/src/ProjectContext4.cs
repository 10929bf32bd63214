using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using VisualGDB;
using VisualGDB.Backend.Subsystems;

/// <summary>
/// A loaded project as the subsystems see it: the settings file, the settings that apply to the
/// active configuration and platform, what the IDE passed on about the project, and the project
/// directory. PathSegments builds the project context on it.
/// </summary>
public abstract class ProjectContext4 : IDisposable
{
	/// <summary>
	/// The settings as stored in the project's settings file; changes to them are saved there.
	/// </summary>
	public readonly VisualGDBProjectSettings2 ProjectSettings;
	/// <summary>
	/// The project, build and debug settings with the overrides and extensions of the active
	/// configuration and platform applied (copies: the stored settings stay as they are).
	/// </summary>
	public readonly VisualGDBProjectSettings2 Configuration;
	/// <summary>
	/// What the IDE passed on for this project (target path, project variables); a cached context takes
	/// newer info for the same configuration and platform (PathSegments.SetIDEInfo).
	/// </summary>
	public IDELevelProjectInfoForDebugging IdeInfo { get; protected set; }
	/// <summary>
	/// The directory of the settings file ($(ProjectDir)).
	/// </summary>
	public readonly string ProjectDirectory;

	public bool IsDisposed { get; private set; }

	/// <summary>
	/// The local directory of the project's intermediate files for the active configuration and
	/// platform (the cached code model of a CMake project, the framework dump of an Mbed project):
	/// obj\<platform>\<configuration> under the project directory.
	/// </summary>
	public string BuildIntermediateDir => Path.Combine(ProjectDirectory, "obj", IdeInfo?.ExplicitPlatformName ?? "", Configuration.ConfigurationName ?? Path.GetFileNameWithoutExtension(ProjectSettings.SavedFileName));

	/// <summary>
	/// Where the program keeps what it remembers of the project between launches (an Android
	/// app's deployment status, the device files pulled for debugging): .visualgdb under the
	/// project directory; null for a project that has no file yet.
	/// </summary>
	public string StateDirectory => ProjectDirectory == null ? null : Path.Combine(ProjectDirectory, ".visualgdb");

	protected ProjectContext4(VisualGDBProjectSettings2 settings, IDELevelProjectInfoForDebugging ideInfo, string configurationName, string platformName)
	{
		ProjectSettings = settings ?? throw new ArgumentNullException(nameof(settings));
		IdeInfo = ideInfo;
		if (settings.SavedFileName != null)
			ProjectDirectory = Path.GetDirectoryName(Path.GetFullPath(settings.SavedFileName));
		Configuration = ApplyConfiguration(settings, configurationName, platformName);
	}

	public virtual void Dispose()
	{
		IsDisposed = true;
	}

	/// <summary>
	/// The settings for one configuration and platform: the entries for the configuration alone
	/// come first, then those for the platform alone, then those for both, so that the more
	/// specific entry has the final say.
	/// </summary>
	public static VisualGDBProjectSettings2 ApplyConfiguration(VisualGDBProjectSettings2 settings, string configurationName, string platformName)
	{
		var result = new VisualGDBProjectSettings2(settings.SavedFileName)
		{
			ConfigurationName = configurationName ?? settings.ConfigurationName,
			Project = Clone(settings.Project),
			Build = Clone(settings.Build),
			Debug = Clone(settings.Debug),
		};

		var entries = new List<VisualGDBConfiguration>();
		foreach (var cfg in settings.Configurations ?? new List<VisualGDBConfiguration>())
			if (cfg.Name == configurationName && cfg.Name != null && cfg.PlatformName == null)
				entries.Add(cfg);
		foreach (var cfg in settings.Configurations ?? new List<VisualGDBConfiguration>())
			if (cfg.PlatformName == platformName && cfg.PlatformName != null && cfg.Name == null)
				entries.Add(cfg);
		foreach (var cfg in settings.Configurations ?? new List<VisualGDBConfiguration>())
			if (cfg.IsFullySpecialized && cfg.Name == configurationName && cfg.PlatformName == platformName)
				entries.Add(cfg);

		ProjectSubsystemSettingsExtensionBase projectExtension = null;
		BuildSubsystemSettingsExtensionBase buildExtension = null;
		DebugSubsystemSettingsExtensionBase debugExtension = null;
		var mergeableExtensions = new List<MergeableBuildSubsystemSettingsExtensionBase>();
		foreach (var cfg in entries)
		{
			if (cfg.ProjectSettingsOverride != null)
				result.Project = Clone(cfg.ProjectSettingsOverride);
			if (cfg.BuildSettingsOverride != null)
				result.Build = Clone(cfg.BuildSettingsOverride);
			if (cfg.DebugSettingsOverride != null)
				result.Debug = Clone(cfg.DebugSettingsOverride);
			projectExtension = cfg.ProjectSettingsExtension ?? projectExtension;
			buildExtension = cfg.BuildSettingsExtension ?? buildExtension;
			debugExtension = cfg.DebugSettingsExtension ?? debugExtension;
			if (cfg.MergeableBuildSettingsExtension != null)
				mergeableExtensions.Add(cfg.MergeableBuildSettingsExtension);
		}

		if (result.Project != null && projectExtension != null)
			result.Project.Extension = projectExtension;
		if (result.Build != null && buildExtension != null)
			result.Build.Extension = buildExtension;
		if (result.Build != null)
			result.Build.Extensions = mergeableExtensions.ToArray();
		if (result.Debug != null && debugExtension != null)
			result.Debug.Extension = debugExtension;
		return result;
	}

	/// <summary>
	/// A new file for the log of one launched process, in the Logs folder under the local application
	/// data (the folder is made when createDirectory is set). The name holds the time it was made.
	/// </summary>
	public static string CreateSessionLogPath(bool createDirectory)
	{
		string dir = Path.Combine(AppHost.LocalAppDataDirectory, "VisualGDB", "Logs");
		if (createDirectory)
			Directory.CreateDirectory(dir);
		return Path.Combine(dir, string.Format("{0:yyyyMMdd-HHmmss}-{1}.log", DateTime.Now, Guid.NewGuid().ToString("N").Substring(0, 8)));
	}

	static XmlSerializer _Serializer;

	static _Ty Clone<_Ty>(_Ty obj) where _Ty : class
	{
		if (obj == null)
			return null;
		if (_Serializer == null)
			_Serializer = new XmlSerializer(typeof(object), VisualGDBProjectSettings2.SerializationTypes);
		using (var ms = new MemoryStream())
		{
			_Serializer.Serialize(ms, obj);
			ms.Position = 0;
			return (_Ty)_Serializer.Deserialize(ms);
		}
	}
}
