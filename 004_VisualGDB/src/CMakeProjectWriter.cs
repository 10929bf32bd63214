using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Interfaces.Plugins;

/// <summary>
/// The edit context of a new project of the CMake project subsystem (a .vgdbcmake file, no
/// .vcxproj): it only collects the files that the wizard adds, which then go into the main
/// target of CMakeLists.txt (CMakeProjectProvider.CreateBuildSettings). Folders have no meaning
/// there, so a file only remembers the folder it was added to, for removals.
/// </summary>
public class CMakeProjectWriter : IProjectEditContext, IDisposable
{
	readonly string _ProjectDir;
	readonly List<KeyValuePair<string, GalleRio.FlexibleFileReference>> _Files = new List<KeyValuePair<string, GalleRio.FlexibleFileReference>>();

	/// <summary>
	/// The description names the edit and is not stored.
	/// </summary>
	public CMakeProjectWriter(string projectFile, string description)
	{
		FullProjectPath = projectFile;
		_ProjectDir = Path.GetDirectoryName(projectFile);
		RootFolder = new FolderContext(this, "");
		CategorizedFolders = new GalleRio.SourceAndHeaderFolders(new FolderContext(this, "Source files"), new FolderContext(this, "Header files"));
	}

	/// <summary>
	/// The added files with their full paths, in the order they were added.
	/// </summary>
	public GalleRio.FlexibleFileReference[] Files => _Files.Select(f => f.Value).ToArray();

	public GalleRio.SourceAndHeaderFolders CategorizedFolders { get; }
	public IProjectFolderEditContext RootFolder { get; }
	public string FullProjectPath { get; }

	public void AddFile(string relativePath) => RootFolder.AddFile(relativePath);

	public bool ContainsFileWithName(string fileName) => _Files.Any(f => string.Equals(Path.GetFileName(f.Value.ExpandedFullPath), fileName, StringComparison.OrdinalIgnoreCase));

	public void ReplaceFile(string oldRelativePath, string newRelativePath)
	{
		string oldPath = FullPath(oldRelativePath);
		for (int i = 0; i < _Files.Count; i++)
			if (string.Equals(_Files[i].Value.ExpandedFullPath, oldPath, StringComparison.OrdinalIgnoreCase))
				_Files[i] = new KeyValuePair<string, GalleRio.FlexibleFileReference>(_Files[i].Key, new GalleRio.FlexibleFileReference(FullPath(newRelativePath)));
	}

	/// <summary>
	/// The toolchain and BSP of a CMake project are stored in its settings, not in the edit.
	/// </summary>
	public void SetPackageInformation(ProjectPackageInformation info)
	{
	}

	public void RequestOfflineUpdate()
	{
	}

	public void Dispose()
	{
	}

	string FullPath(string relativePath) => Path.GetFullPath(Path.Combine(_ProjectDir, relativePath));

	void Add(string folder, GalleRio.FlexibleFileReference file)
	{
		if (!_Files.Any(f => string.Equals(f.Value.ExpandedFullPath, file.ExpandedFullPath, StringComparison.OrdinalIgnoreCase)))
			_Files.Add(new KeyValuePair<string, GalleRio.FlexibleFileReference>(folder, file));
	}

	class FolderContext : IProjectFolderEditContext, GalleRio.IProjectFolderEditContext
	{
		readonly CMakeProjectWriter _Writer;
		readonly string _Folder;

		public FolderContext(CMakeProjectWriter writer, string folder)
		{
			_Writer = writer;
			_Folder = folder;
		}

		public void AddFile(string relativePath, string explicitItemType = null, bool excludeFromAllConfigurations = false) => _Writer.Add(_Folder, new GalleRio.FlexibleFileReference(_Writer.FullPath(relativePath)));

		public void AddFileByFullPath(string fullPath, GalleRio.AdvancedFileConfiguration cfg = null) => _Writer.Add(_Folder, new GalleRio.FlexibleFileReference(fullPath) { AdditionalConfiguration = cfg });

		public IProjectFolderEditContext AddFolder(string folderName, string filter = null) => new FolderContext(_Writer, _Folder == "" ? folderName : _Folder + "\\" + folderName);

		GalleRio.IProjectFolderEditContext GalleRio.IProjectFolderEditContext.AddFolder(string folderName, string filter) => (FolderContext)AddFolder(folderName, filter);

		public void RemoveFileByName(string relativePath) => _Writer._Files.RemoveAll(f => f.Key == _Folder && string.Equals(Path.GetFileName(f.Value.ExpandedFullPath), Path.GetFileName(relativePath), StringComparison.OrdinalIgnoreCase));

		public void RemoveSubfolderByName(string name)
		{
			string sub = _Folder == "" ? name : _Folder + "\\" + name;
			_Writer._Files.RemoveAll(f => f.Key == sub || f.Key.StartsWith(sub + "\\"));
		}

		/// <summary>
		/// The folder then holds exactly the given files.
		/// </summary>
		public void ReplaceContents(GalleRio.FlexibleFileReference[] files)
		{
			_Writer._Files.RemoveAll(f => f.Key == _Folder);
			foreach (var f in files)
				_Writer.Add(_Folder, f);
		}
	}
}
