using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CFLAGSFilters = CppProjectEngine.Settings.CFLAGSFilters;
using GalleRio.CppEngine;
using CppProjectEngine.Interfaces;
using ZalmeZa.Documents;

/// <summary>
/// Keeps the code model of a project for code sense. The project hands it the provider of its
/// model after each load of its structure; once code sense has attached (Initialize), every new
/// provider is asked for the project's source files and its model, and the flags of each file go
/// out as a code-sense profile in ConfigurationChanged.
/// </summary>
internal class CodeModelUpdater
{
	readonly CMakeProjectModel _Project;
	readonly object _Lock = new object();
	CodeModelProviderBase _Provider;
	CFLAGSFilters _Filters;
	Dictionary<string, bool> _Extensions;

	public CodeModelUpdater(CMakeProjectModel project)
	{
		_Project = project;
	}

	public CodeModelProviderBase Provider => _Provider;

	/// <summary>
	/// The last model built, its source files and the profile made from it (null before the first).
	/// </summary>
	public ProjectModel Model { get; private set; }
	public SourceFileRegistry Files { get; private set; }
	public CodeSenseProfile Profile { get; private set; }

	/// <summary>
	/// The progress of the model being built (null when none is).
	/// </summary>
	public IntelliSenseSetupProgressObject SetupStatus { get; private set; }

	public event Action<IntelliSenseSetupProgressObject> SetupStatusUpdated;

	/// <summary>
	/// Raised after each new model with its profile and the project's files.
	/// </summary>
	public event EventHandler<ConfigurationInvalidatedProjectArgs> ConfigurationChanged;

	/// <summary>
	/// What code sense tells the project when it attaches: the compiler flags it keeps and the file
	/// extensions that it parses. A provider handed in before is read now.
	/// </summary>
	public void Initialize(CFLAGSFilters filters, Dictionary<string, bool> extensions)
	{
		lock (_Lock)
		{
			_Filters = filters;
			_Extensions = extensions ?? new Dictionary<string, bool>();
		}
		if (_Provider != null)
			Update(false);
	}

	/// <summary>
	/// Takes the provider of the project's newly loaded model. With isIncremental the open files are
	/// not parsed again unless their flags or the set of files changed.
	/// </summary>
	public void SetCodeModelProvider(CodeModelProviderBase provider, bool isIncremental)
	{
		_Provider = provider;
		if (_Extensions != null && provider != null)
			Update(isIncremental);
	}

	/// <summary>
	/// Builds the model of the current provider and hands it on; false when there is no provider or
	/// code sense has not attached.
	/// </summary>
	public bool Update(bool isIncremental)
	{
		CodeModelProviderBase provider;
		CFLAGSFilters filters;
		Dictionary<string, bool> extensions;
		lock (_Lock)
		{
			provider = _Provider;
			filters = _Filters;
			extensions = _Extensions;
		}
		if (provider == null || extensions == null)
			return false;

		var status = new IntelliSenseSetupProgressObject();
		SetupStatus = status;
		SetupStatusUpdated?.Invoke(status);
		try
		{
			var files = new SourceFileRegistry();
			provider.AddSourceFilesToDocuments(files, extensions);
			var model = provider.BuildCodeModel(filters, files, extensions, status, Profile);
			if (model == null || provider != _Provider)
				return false;

			var allFiles = new SourceFileCollection();
			foreach (var file in files.EnumerateAllSourceFilesFromAnyThread())
				allFiles[file.Path.FullPath] = file.IsEnabled && !provider.ShouldSkipFile(file.Path.FullPath);

			var profile = BuildProfile(model, allFiles);
			bool filesChanged = Files == null || !SameFiles(Files, files);
			bool flagsChanged = Profile == null || !SameFlags(Profile, profile);
			Model = model;
			Files = files;
			Profile = profile;
			ConfigurationChanged?.Invoke(_Project, new ConfigurationInvalidatedProjectArgs
			{
				Profile = profile,
				AllFiles = allFiles,
				ActionForPreviouslyOpenedFiles = model.ReattachingMode,
				ReparseOpenFiles = !isIncremental || filesChanged || flagsChanged,
			});
			return true;
		}
		finally
		{
			SetupStatus = null;
			status.Dispose();
			SetupStatusUpdated?.Invoke(null);
		}
	}

	/// <summary>
	/// The profile of a model: each file that code sense parses gets the flags of its entry, with
	/// the path relative to the project's directory.
	/// </summary>
	CodeSenseProfile BuildProfile(ProjectModel model, SourceFileCollection allFiles)
	{
		string projectDir = Path.GetDirectoryName(_Project.ProjectFilePath ?? "") ?? "";
		var chunks = new Dictionary<Dravidor.ProjectSystems.CodeModel.Reconstructed.CodeModelEntry, CompilerFlagsForCodeSense>();
		var perFile = new List<CodeSenseProfile.PerFileConfiguration>();
		foreach (var kv in model.FileMap)
		{
			if (kv.Value == null || (allFiles.TryGetValue(kv.Key, out bool enabled) && !enabled))
				continue;
			if (!chunks.TryGetValue(kv.Value, out var flags))
				chunks[kv.Value] = flags = new CompilerFlagsForCodeSense(new CompilerFlagChunkForCodeSense(kv.Value.GetCompilerFlags()));
			string path = kv.Key;
			if (projectDir != "" && Path.IsPathRooted(path))
				path = NativePath.GetRelativePath2(projectDir, path, false);
			perFile.Add(new CodeSenseProfile.PerFileConfiguration { FilePathRelativeToProject = path, CompilerArgumentsOverride = flags });
		}

		var configuration = _Project.ActiveConfiguration;
		return new CodeSenseProfile
		{
			ConfigurationAndPlatform = configuration == null ? null : configuration.ImplicitConfigurationName + "|" + configuration.ImplicitPlatformName,
			DefaultCFLAGS = new CompilerFlagChunkForCodeSense(new string[0]),
			DefaultCXXFLAGS = new CompilerFlagChunkForCodeSense(new string[0]),
			PerFileConfigurations = perFile.ToArray(),
			Timestamp = DateTime.Now,
			ProjectPath = _Project.ProjectFilePath,
			IsVCPPBased = false,
		};
	}

	static bool SameFiles(SourceFileRegistry a, SourceFileRegistry b)
	{
		if (a.Count != b.Count)
			return false;
		foreach (var file in b.EnumerateAllSourceFilesFromAnyThread())
			if (!a.ContainsFile(file.Path, out bool enabled) || enabled != file.IsEnabled)
				return false;
		return true;
	}

	static bool SameFlags(CodeSenseProfile a, CodeSenseProfile b)
	{
		var before = new Dictionary<string, CompilerFlagsForCodeSense>(StringComparer.InvariantCultureIgnoreCase);
		foreach (var file in a.PerFileConfigurations ?? new CodeSenseProfile.PerFileConfiguration[0])
			before[file.FilePathRelativeToProject] = file.CompilerArgumentsOverride;
		var after = new Dictionary<string, CompilerFlagsForCodeSense>(StringComparer.InvariantCultureIgnoreCase);
		foreach (var file in b.PerFileConfigurations ?? new CodeSenseProfile.PerFileConfiguration[0])
			after[file.FilePathRelativeToProject] = file.CompilerArgumentsOverride;
		return before.Count == after.Count && after.All(f => before.TryGetValue(f.Key, out var flags) && Equals(flags, f.Value));
	}
}
