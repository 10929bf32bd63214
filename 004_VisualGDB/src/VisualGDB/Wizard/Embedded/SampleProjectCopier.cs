using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using GalleRio;
using VisualGDB.TestEngine;

namespace VisualGDB.Wizard.Embedded
{
	/// <summary>
	/// Copies the files of a BSP sample into the directory of a new project (the classic embedded
	/// wizard): the $$NAME$$ references of the text files and of the file names are expanded with
	/// the sample's parameters (then the device and project variables), the files that the sample
	/// lists as binary are copied as they are, ignored files (and the sample.xml) are skipped, and
	/// the copied sources and headers are added to the project in the sample's folder layout.
	/// </summary>
	public class SampleProjectCopier
	{
		readonly Dictionary<string, string> _PropertyValues;
		readonly Dictionary<string, string> _SampleParameters;
		readonly Dictionary<string, bool> _BinaryFiles;
		readonly Dictionary<string, bool> _IgnoredFiles;
		readonly string _SourceDirectory;
		readonly string _TargetDirectory;

		SourceAndHeaderFolders? _Folders;

		/// <summary>
		/// The project is a C++ project: .c files of the sample become .cpp files.
		/// </summary>
		public bool UpgradeToCPP;

		/// <summary>
		/// The sample asks to keep its .c files as they are even in a C++ project.
		/// </summary>
		public bool DoNotUpgradeCToCpp;

		/// <summary>
		/// The test platform of a unit test project (null: none); ImportSourcesForPlatform adds its
		/// sources.
		/// </summary>
		public TestFrameworkDefinition.TestPlatform TestPlatform;

		/// <summary>
		/// Every file is copied as it is, with no variable expanded.
		/// </summary>
		public bool CopyAllFilesAsIs;

		/// <summary>
		/// binaryFiles and ignoredFiles hold full paths under sourceDirectory (compared as the
		/// dictionaries compare them).
		/// </summary>
		public SampleProjectCopier(Dictionary<string, string> propertyValues, Dictionary<string, string> sampleParameters, Dictionary<string, bool> binaryFiles, Dictionary<string, bool> ignoredFiles, string sourceDirectory, string targetDirectory)
		{
			_PropertyValues = propertyValues ?? new Dictionary<string, string>();
			_SampleParameters = sampleParameters ?? new Dictionary<string, string>();
			_BinaryFiles = binaryFiles ?? new Dictionary<string, bool>();
			_IgnoredFiles = ignoredFiles ?? new Dictionary<string, bool>();
			_SourceDirectory = sourceDirectory.TrimEnd('\\', '/');
			_TargetDirectory = targetDirectory;
		}

		string Expand(string text) => VariableHelper.ExpandVariables(text, _SampleParameters, _PropertyValues);

		/// <summary>
		/// Copies the sample's directory subdir (relative to the sample, "" for all of it) into the
		/// project directory, and adds its sources to folders.Sources and its headers to
		/// folders.Headers, each subdirectory as a subfolder of the same name.
		/// </summary>
		public void CopySourcesToProject(SourceAndHeaderFolders folders, string subdir)
		{
			if (_Folders == null)
				_Folders = folders;

			string sourceDir = Path.Combine(_SourceDirectory, subdir);
			foreach (var file in Directory.GetFiles(sourceDir))
			{
				if (_IgnoredFiles.ContainsKey(file))
					continue;

				string relativePath = Path.Combine(subdir, CopyAllFilesAsIs ? Path.GetFileName(file) : Expand(Path.GetFileName(file)));
				if (UpgradeToCPP && !DoNotUpgradeCToCpp && Path.GetExtension(relativePath).ToLower() == ".c")
					relativePath = Path.ChangeExtension(relativePath, ".cpp");

				string target = Path.Combine(_TargetDirectory, relativePath);
				Directory.CreateDirectory(Path.GetDirectoryName(target));
				if (CopyAllFilesAsIs || _BinaryFiles.ContainsKey(file))
					File.Copy(file, target, true);
				else
					File.WriteAllText(target, Expand(File.ReadAllText(file)));

				if (CMakeProjectModel.IsHeaderFile(target))
					folders.Headers.AddFile(relativePath, null, false);
				else if (CMakeProjectModel.IsSourceFile(target))
					folders.Sources.AddFile(relativePath, null, false);
			}

			foreach (var dir in Directory.GetDirectories(sourceDir))
			{
				if (_IgnoredFiles.ContainsKey(dir))
					continue;
				string name = Path.GetFileName(dir);
				CopySourcesToProject(folders.MakeSubfolders(name), Path.Combine(subdir, name));
			}
		}

		/// <summary>
		/// Adds the test platform's own source and header files (where its framework keeps them) to
		/// the folders that the sample's files went to.
		/// </summary>
		public void ImportSourcesForPlatform()
		{
			if (TestPlatform == null || _Folders == null)
				return;
			ProjectValidator.AddTemplateFiles(_Folders.Value.Sources, _PropertyValues, TestPlatform.AdditionalSourceFiles, _TargetDirectory, null, null);
			ProjectValidator.AddTemplateFiles(_Folders.Value.Headers, _PropertyValues, TestPlatform.AdditionalHeaderFiles, _TargetDirectory, null, null);
		}
	}
}
