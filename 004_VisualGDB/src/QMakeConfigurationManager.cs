/*
 * Manages one qmake configuration file that lives in the project directory, by copying it under a
 * new name or deleting it. A copy resolves the existing file against project.ProjectDirectory and
 * clones the settings. It copies the file, points the copy's BinaryDir at the new name and lists
 * it under "QMake Project files". Removal deletes the file and its ".old" sibling, then drops the
 * entry from that folder by its path relative to the project file.
 */
using System;
using System.IO;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Build.QMake;
using VisualGDB.Interfaces.Plugins;

internal class QMakeConfigurationManager : CompilerInfo
{
	private ProjectContext4 project;
	private string fileName;
	private QMakeBuildSubsystemSettings settings;
	public ProjectTargetType TargetType
	{
		get
		{
			return ProjectTargetType.Executable;
		}
	}
	public ProjectContext4 Project
	{
		get
		{
			return project;
		}
	}
	public bool SupportsCopy
	{
		get
		{
			return true;
		}
	}
	public bool SupportsRemove
	{
		get
		{
			return true;
		}
	}
	public QMakeConfigurationManager(ProjectContext4 vendorSpecificManager, QMakeBuildSubsystemSettings settings, string fileName)
	{
		project = vendorSpecificManager;
		this.fileName = fileName;
		this.settings = settings;
	}

	/// <summary>
	/// CopyConfiguration calls this so the settings it returns are a separate object from the ones
	/// this manager holds.
	/// </summary>
	protected virtual QMakeBuildSubsystemSettings CloneSettings()
	{
		return settings.Clone();
	}

	public BuildSubsystemSettingsBase CopyConfiguration(string newFileName, IProjectEditContext context)
	{
		string makeFile = QMakeCommandRunner.ResolveRelativePath(project.ProjectDirectory, fileName);
		// The check runs before anything is written, so a missing source leaves no new file or
		// settings behind.
		if (!File.Exists(makeFile))
			throw new Exception(string.Format("Cannot copy configuration: {0} does not exist.", makeFile));
		// The sanitized name is used three times: as the file name, as MakeConfigurationName, and
		// as the BinaryDir value inside the copied file.
		string newMakefile = NativePath.SanitizeName(newFileName, NativePath.SanitizeOptions.Extended);
		string newMakefileFullPath = QMakeCommandRunner.ResolveRelativePath(project.ProjectDirectory, newMakefile);
		QMakeBuildSubsystemSettings newSettings = CloneSettings();
		newSettings.MakeConfigurationName = newMakefile;
		// File.Copy without the overwrite flag throws if the target already exists, so no settings
		// are returned in that case.
		File.Copy(makeFile, newMakefileFullPath);
		Makefile makefile = new Makefile(newMakefileFullPath, null);
		// BinaryDir becomes the new file name, so ReadBuildFlags later resolves each copied
		// configuration to its own build directory.
		makefile.SetValue(ProjectVariableNames.BinaryDir, newMakefile, 0, -1);
		makefile.Save();
		// A failure to list the file in the project tree is ignored; the copy and its settings
		// still stand.
		try
		{
			context.RootFolder.AddFolder("QMake Project files", null).AddFileByFullPath(newMakefileFullPath, null);
		}
		catch
		{
		}

		return newSettings;
	}

	public void RemoveConfigurationFile(IProjectEditContext projectIdentifier)
	{
		string fullPath = QMakeCommandRunner.ResolveRelativePath(project.ProjectDirectory, fileName);
		if (File.Exists(fullPath))
			File.Delete(fullPath);
		string oldPath = fullPath+".old";
		if(File.Exists(oldPath))
			File.Delete(oldPath);
		projectIdentifier.RootFolder.AddFolder("QMake Project files", null).RemoveFileByName(NativePath.GetRelativePath2(Path.GetDirectoryName(projectIdentifier.FullProjectPath), fullPath, false));
	}
}
