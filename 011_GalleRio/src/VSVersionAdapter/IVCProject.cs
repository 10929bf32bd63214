/*
 * Abstracts a C++ project so callers can work with it without depending on a particular version. A
 * project exposes its configurations, files, folder tree and references. Configurations read and
 * write settings, expand macros and run design-time targets whose output items carry metadata.
 * Folder edits go through disposable edit contexts.
 */
using System;
using System.Collections.Generic;

namespace VSVersionAdapter
{
	/// <summary>
	/// Decides, one extension at a time, whether to accept it.
	/// </summary>
	public delegate bool ExtensionFilter(string lowercaseExtension);

	public struct ProjectPackageInformation
	{
		public string ToolchainID;
		public string ToolchainVersion;

		public string BSP_ID, BSP_VERSION, InPlaceBSPSubdir;

	}
	public interface IVCProject
	{
		string Name { get; }
		string FullPath { get; }
		IVCConfiguration[] Configurations { get; }
		IMakeConfiguration AddMakeConfiguration(IMakeConfiguration baseConfig, string newName);
		IMSBuildConfiguration AddMSBuildConfiguration(string newName);
		/// <summary>
		/// Adds a platform and returns the configurations for the given names; params lets callers
		/// list the names inline.
		/// </summary>
		IMSBuildConfiguration[] AddNewPlatformAndEnsureConfigurations(string platformName, params string[] configurationNames);

		/// <summary>Gets the project's references, expressed as absolute paths to project files</summary>
		string[] ReferencedProjectFullPaths { get; }

		/// <summary>
		/// Untyped handle to the underlying project object.
		/// </summary>
		object Object { get; }
		IProjectFile TryGetFileByName(string name);
		IProjectFile[] AllFileObjects { get; }
		IProjectFolder RootPseudofolder { get; }
		void AddProjectReference(IVCProject newPrj);
	}

	public interface IVCConfiguration
	{
		void Remove();
		string Name { get; set; }
		string PlatformName { get; }
		string NameIncludingPlatform { get; set; }
		IMakeConfiguration ConvertToMakefileConfiguration();
		IMSBuildConfiguration ConvertToMSBuildConfiguration();
		void DisableDefaultIncludeDirs();
		string OutputDirectoryName { get; set; }
		string ExpandMacros(string expr);
		bool IsMakefileConfiguration { get; }
		/// <summary>
		/// expandVariables defaults to true, so values come back macro-expanded unless the caller
		/// passes false.
		/// </summary>
		string GetCustomPropertyValue(string rulesetName, string propertyName, bool expandVariables = true);
		void SetCustomPropertyValue(string rulesetName, string propertyName, string value);
		/// <summary>
		/// Runs the named design-time targets; each target's items are then read through
		/// GetTargetOutput on the result.
		/// </summary>
		IMSBuildResultWrapper BuildDesignTimeTargets(params string[] targets);
		bool TryRegisterPropertyChangeHandler(EventHandler handler);
	}

	public interface IMakeConfiguration : IVCConfiguration
	{
		string BuildCommand { get; set; }
		string CleanCommand { get; set; }
		string MainExecutable { get; set; }
		string RebuildCommandLine { get; set; }

		string IncludePaths { get; set; }
		string ForcedIncludes { get; set; }
		string PreprocessorDefinitions { get; set; }
	}

	public interface IMSBuildConfiguration : IVCConfiguration
	{
		string IncludeDirectories { get; set; }
		string PreprocessorMacros { get; set; }
		string AdditionalDependencies { get; set; }
		string AdditionalLibraryDirectories { get; set; }
		string DebugDirectory { get; set; }
		void SetBasicSettings(bool isDebug);
	}

	/// <summary>
	/// Results are read target by target, then item by item, each item giving a relative path and
	/// string metadata looked up by key.
	/// </summary>
	public interface IMSBuildResultWrapper
	{
		IMSBuildTargetOutput GetTargetOutput(string targetName);
	}

	public interface IMSBuildTargetOutput
	{
		IEnumerable<IMSBuildTargetItem> Items { get; }
	}

	public interface IMSBuildTargetItem
	{
		string RelativePath { get; }
		string GetMetadata(string key);
	}

	public interface IProjectFile
	{
		string FullPath { get; }
		/// <summary>
		/// Build exclusion is set per configuration name; passing false includes the file again.
		/// </summary>
		void ExcludeFromBuild(string configurationName, bool exclude);

		string ExpandMacros(string configurationName, string expr);
		bool IsExcludedFromBuild(string configurationName);
		string ItemType { get; set; }

		void ReplaceRelativePath(string newRelativePath);
		string GetCustomPropertyValue(string cfgName, string propertyName);
	}

	public interface IProjectFolder
	{
		IProjectFolder[] Subfolders { get; }
		IProjectFile[] Files { get; }
		string Name { get; }
	}

	public interface IProjectFolderEditContext
	{
		/// <summary>
		/// With the defaults, the file is added with no explicit item type and is not excluded from
		/// any configuration.
		/// </summary>
		void AddFile(string relativePath, string explicitItemType = null, bool excludeFromAllConfigurations = false);
		void AddFileByFullPath(string fullPath, string objectFilePath = null);
		/// <summary>
		/// Returns a context for the new subfolder, so nested folders are built by chaining calls.
		/// </summary>
		IProjectFolderEditContext AddFolder(string folderName, string filter = null);

		void RemoveFileByName(string relativePath);
		void RemoveSubfolderByName(string name);
		/// <summary>
		/// Takes FlexibleFileReference values, so each entry carries an expanded path, a raw path
		/// and an object file path.
		/// </summary>
		void ReplaceContents(FlexibleFileReference[] files);
	}

	public interface IProjectEditContext : IDisposable
	{
		SourceAndHeaderFolders CategorizedFolders { get; }
		IProjectFolderEditContext RootFolder { get; }
		string FullProjectPath { get; }

		void AddFile(string relativePath);
		bool ContainsFileWithName(string fileName);
		void ReplaceFile(string oldRelativePath, string newRelativePath);
		void SetPackageInformation(ProjectPackageInformation info);
	}
}
