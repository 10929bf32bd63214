/*
 * Edits the CMake scripts of an ESP-IDF project for project commands: adding a new, Arduino-core
 * or existing component, removing one, editing its requirements, creating a unit-test component,
 * extending project() and adding SPIFFS image rules. Most commands resolve the main source
 * directory, open its top-level CMakeLists.txt through GetProjectFile, change the
 * EXTRA_COMPONENT_DIRS variable or a statement, then call Project.Reconfigure. The component
 * directories added and the test components created are kept in two sets, which make
 * HasLoadedTargets true, are handed out by ApplyTargetOverrides and are emptied by ClearTargets.
 * Paths written into CMake are made relative to the project root, with forward slashes, by
 * AppendComponentRefDir.
 */
using MeldeTia.Tools;
using GardaTec.Dialogs;
using ZalmeZa.CodeModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.WPF.Embedded;
using Path = System.IO.Path;

internal partial class EspIdfProject3 : CMakeEditManager
{
	/// <summary>
	/// The ESP-IDF project whose scripts are edited; the component directories added and the test
	/// components created since the last reload (kept as loaded targets until ClearTargets).
	/// </summary>
	readonly EspIdfCMakeProjectModel Project;
	readonly HashSet<string> m_ComponentRefDirs = new HashSet<string>();
	readonly HashSet<string> m_ExcludedComponents = new HashSet<string>();

	public EspIdfProject3(EspIdfCMakeProjectModel project)
		: base(project)
	{
		Project = project;
	}

	/// <summary>
	/// Layers the definitions from the espidf folder of the toolchain over the base ones, and
	/// throws if the project has no toolchain subsystem.
	/// </summary>
	protected override ComponentLocation GetBaseDefinitions()
	{
		return new ComponentLocation(System.IO.Path.Combine(Project.ModelSubsystem?.ToolchainDirectory ?? throw new System.Exception("No toolchain"), "espidf"), Diagnostics2.Log, base.GetBaseDefinitions());
	}
	/// <summary>
	/// Requests for the executable target are redirected to the main component, since that is the
	/// record that gets edited; every other target passes through unchanged.
	/// </summary>
	public override void PrepareTarget(ref ProjectModel2.ProjectTarget component, ResolveMode flags)
	{
		if (ReferenceEquals(component, Project.ProjectInfo?.ExecutableTarget))
			component = Project.ProjectInfo?.MainComponent ?? throw new System.Exception("Failed to locate main ESP-IDF component");
	}
	/// <summary>
	/// Returns the EXTRA_COMPONENT_DIRS variable of the top-level CMakeLists.txt, passing "include"
	/// and InsertPosition.After as the placement to use when the variable has to be created.
	/// </summary>
	public VariableModel.IRegistry LoadCMakeFile()
	{
		var d = Project.ProjectInfo?.SourceDirectory;
		if (d == null)
			throw new System.Exception("Unknown main source directory");
		var main = new FolderInfo(d, PathKind.Directory);

		var file = GetProjectFile(string.Format("{0}/{1}", main, "CMakeLists.txt"));
		var stmt = file.GetOrCreateVariable("EXTRA_COMPONENT_DIRS", "include", InsertPosition.After, false);
		return stmt;
	}

	public void AddComponent(AddKind a)
	{
		var dir = Project.ProjectInfo?.SourceDirectory;
		if (dir == null)
			throw new System.Exception("Unknown main source directory");

		var main = new FolderInfo(dir, PathKind.Directory);

		var componentsStmt = LoadCMakeFile();
		// The Label2 of each listed entry, with nulls dropped; used below both to pick a default
		// folder and to avoid listing a folder twice.
		var currentlyAddedComponents = componentsStmt.Entries.ArraySelect(c => c.Label2).WhereNotNullArray();

		string component;
		if (a == AddKind.Empty || a == AddKind.Arduino)
		{
			// The default folder is the first listed entry that has no "$" and exists once
			// resolved against the main directory, because variable references cannot be resolved
			// here. For entries "${IDF_PATH}/x" and "libs", "libs" is picked if it exists. Any
			// exception from Directory.Exists counts as a missing folder.
			var defaultDir = currentlyAddedComponents?.Where(s => !s.Contains("$")).Select(s => Project.GetBrowseSettings(main.Combine(s).FullPath).LocalPath).FirstOrDefault(s =>
			{
				try
				{
					return System.IO.Directory.Exists(s);
				}
				catch
				{
					return false;
				}
			});
			// Falls back to the components folder under the main directory.
			if (defaultDir == null)
				defaultDir = Project.GetBrowseSettings(main.Combine("components").FullPath).LocalPath;
			if (a == AddKind.Empty)
			{
				var items = new[] { new AddNewProjectItemWindow.Item() { Name = "ESP-IDF Component", Type = AddNewProjectItemWindow.ItemType.StaticLibrary, FileNameBase = "Component" } };
				var result = AddNewProjectItemWindow.Run(AppHost.GUIService, items, defaultDir, new ServiceProvider<EspIdfCMakeProjectModel>(Project), null);
				var componentDir = Path.Combine(result.Location, result.FinalName);
				System.IO.Directory.CreateDirectory(componentDir);
				var cmakeLists = Path.Combine(componentDir, "CMakeLists.txt");
				// Refuses to overwrite the CMakeLists.txt of an existing component; the directory
				// itself has already been created by this point.
				if (File.Exists(cmakeLists))
					throw new System.Exception(cmakeLists + " already exists");
				string cppFile = System.IO.Path.Combine(componentDir, result.FinalName + ".cpp");
				File.WriteAllText(cppFile, "//TODO: add code for your component here");

				Project.ShowSourceFile(Project.GetBrowseSettings(cppFile), true);
				var prefix = "#Created by VisualGDB. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n";
				// Uses idf_component_register syntax when loaded targets show it, otherwise the
				// older COMPONENT_SRCS and register_component form.
				if (UsingNewESPIDFExtBuildSystem)
					File.WriteAllText(cmakeLists, prefix + $"\nidf_component_register(SRCS \"{result.FinalName}.cpp\" INCLUDE_DIRS \".\")\n");
				else
					File.WriteAllText(cmakeLists, prefix + $"\nset(COMPONENT_SRCS \"{result.FinalName}.cpp\")\nset(COMPONENT_ADD_INCLUDEDIRS \".\")\n\nregister_component()\n");
				component = AppendComponentRefDir(Project.GetBrowseSettings(main.RootPath.FullPath).LocalPath, componentDir);
			}
			else
			{
				var arduinoCoreDir = Path.Combine(defaultDir, "arduino");
				// The core is cloned into an arduino subfolder of the default folder, so an
				// existing one is refused rather than overwritten.
				if (System.IO.Directory.Exists(arduinoCoreDir))
					throw new System.Exception(arduinoCoreDir + " already exists");

				// Git needs the parent folder to exist before it can clone into it.
				System.IO.Directory.CreateDirectory(defaultDir);

				var gitCmd = GitCommandBuilder.Build(EspressifToolchainInfo.FromToolchain(Project.ModelSubsystem ?? throw new System.Exception("No toolchain")), defaultDir, "clone --recursive https://github.com/espressif/arduino-esp32.git arduino");
				ProgramRunner.ExecuteAndCaptureOutput(gitCmd, "Cloning Arduino Core", "Failed to clone Arduino core. Check git output.", null);
				if (Dialogs2.AskYesNo("ESP32 Arduino core cloned and referenced successfully. Do you want to view the instructions on integrating it into the project?"))
					HelpTopics.OpenHelpTopic(HelpTopics.HelpTopic.Esp32ArduinoComponent);

				component = AppendComponentRefDir(Project.GetBrowseSettings(main.RootPath.FullPath).LocalPath, arduinoCoreDir);
			}
		}
		else
		{
			// The user picks a CMakeLists.txt; cancelling the dialog aborts the whole command with
			// OperationCanceledException.
			var selection = Project.BrowseForFiles(Project.GetBrowseSettings(main.Combine("components").FullPath), "CMake files|CMakeLists.txt", Project.GetBrowseSettings(main.RootPath.FullPath), out string[] _);
			var exe = selection?.FirstOrDefault()?.FilePath;
			if (exe == null)
				throw new OperationCanceledException();

			component = AppendComponentRefDir(Project.GetBrowseSettings(main.RootPath.FullPath).LocalPath, exe);
			// Drops the file name to get the component folder, so "libs/foo/CMakeLists.txt"
			// becomes "libs/foo".
			component = PathUtil2.ParentDirectory(component).Replace('\\', '/');
		}

		// EXTRA_COMPONENT_DIRS lists the parent folders of components: "libs/foo" yields "libs".
		// The project's own components folder is skipped because ESP-IDF scans it by default.
		var targetDir = PathUtil2.ParentDirectory(component);

		if (targetDir != "components")
			if (currentlyAddedComponents == null || !currentlyAddedComponents.Contains(targetDir))
				componentsStmt.Find(null, InsertPosition.After, targetDir);
		// Stored as a full path; ApplyTargetOverrides hands it out until ClearTargets empties the
		// set.
		m_ComponentRefDirs.Add(PathUtil2.ToFullPath(component));
		Project.Reconfigure();
	}

	private string AppendComponentRefDir(string baseDir, string component)
	{
		// When no relative path exists (for example, another drive), the result stays rooted and
		// is converted with ConvertToGdbSourcePath instead; otherwise backslashes become forward
		// slashes for CMake.
		string subDir = NativePath.GetRelativePath2(baseDir, component, false);
		if (Path.IsPathRooted(subDir))
			return Project.ConvertToGdbSourcePath(subDir);
		return subDir.Replace('\\', '/');
	}

	public void AddToProjectStatement(string a)
	{
		var dir = Project.ProjectInfo?.SourceDirectory;
		if (dir == null)
			throw new System.Exception("Unknown main source directory");

		var main = new FolderInfo(dir, PathKind.Directory);

		var file = GetProjectFile(string.Format("{0}/{1}", main, "CMakeLists.txt"));
		var stmt = file.Statements.FirstOrDefault(s => s.Name == "project") ?? throw new System.Exception("Failed to locate the project statement");
		// The argument is appended to the top-level project() statement, and SetValue writes the
		// change (or queues it while a batch is open).
		stmt.Arguments.Insert(stmt.Arguments.Count, a);
		stmt.SetValue(this);
	}

	private static string TryGetSubDirName(ProjectModel2.ProjectTarget component)
	{
		string p = component.SourceDirectory;
		// The component name is the last segment of its source directory, or null when that
		// directory is unknown.
		return p == null ? p : NativePath.GetFileName(p);
	}

	public void ManageDependencies(ProjectModel2.ProjectTarget component)
	{
		// Resolves the editable record of the component; the requires and priv_requires registries
		// are handed to the window, which edits them in place.
		var idfMain = GetOrCreateTargetRecord(ref component, ResolveMode.Edit, UpdateFlags.None);

		var publicRequires = (VariableModel.IRegistry)idfMain.Properties.FindProperty("component.requires", true);
		var privateRequires = (VariableModel.IRegistry)idfMain.Properties.FindProperty("component.priv_requires", true);

		var componentName = TryGetSubDirName(component) ?? throw new System.Exception("Failed to determine component name");
		// Offers every other component, by folder name, except those in default mode and the
		// component itself.
		var allComponents = Project.ProjectInfo.Components.Where(c => !HostStateExtensions.IsDefaultMode(c)).Select(TryGetSubDirName).Where(c => c != null && c != componentName).ToArray();

		ManageIDFDependenciesWindow.Run(componentName, publicRequires, privateRequires, allComponents);
	}

	protected override bool HasLoadedTargets => base.HasLoadedTargets || m_ComponentRefDirs.Count > 0 || m_ExcludedComponents.Count > 0;

	/// <summary>
	/// True when any loaded target's backtrace includes an idf_component_register statement.
	/// </summary>
	private bool UsingNewESPIDFExtBuildSystem => Project.TargetNodes.FirstOrDefault(t => t.Target?.BacktraceEntries?.Any(e => e.StatementName == "idf_component_register") == true) != null;

	public void RemoveComponent(ProjectModel2.ProjectTarget component, bool DeleteFiles)
	{
		var dir = Project.ProjectInfo?.SourceDirectory;
		if (dir == null)
			throw new System.Exception("Unknown main source directory");

		var main = new FolderInfo(dir, PathKind.Directory);

		var file = GetProjectFile(string.Format("{0}/{1}", main, "CMakeLists.txt"));
		var componentDir = Project.GetBrowseSettings(component.SourceDirectory).LocalPath;
		// Matches how AddComponent writes entries: for a component at root/libs/foo this gives
		// "libs".
		var relativePath = PathUtil2.ParentDirectory(AppendComponentRefDir(Project.GetBrowseSettings(main.RootPath.FullPath).LocalPath, componentDir));
		var componentsStmt = file.GetOrCreateVariable("EXTRA_COMPONENT_DIRS", null, InsertPosition.After, false);

		var componentParameter = componentsStmt.Entries?.FirstOrDefault(c => c.Label2 == relativePath);
		// Without file deletion a missing entry is an error; with deletion the files are removed
		// even when the entry is absent.
		if (!DeleteFiles && componentParameter == null)
			throw new System.Exception("EXTRA_COMPONENT_DIRS does not contain " + relativePath + ". Please try removing the component manually or delete it physically.");
		if (DeleteFiles)
			PackageInstaller.CleanupPackageFolder(componentDir);
		if (componentParameter != null)
		{
			// The entry names the whole parent folder, so dropping it also drops every sibling
			// folder that has a CMakeLists.txt; paths are compared case-insensitively.
			int siblingComponentCount = 0;
			string componentsDir = Path.GetDirectoryName(componentDir);
			foreach (var dir2 in Directory.GetDirectories(componentsDir))
				if (Path.GetFullPath(dir2).ToLower() != Path.GetFullPath(componentDir).ToLower() && File.Exists(Path.Combine(dir2, "CMakeLists.txt")))
					siblingComponentCount++;

			// No siblings means the entry goes; deleting files keeps it for the siblings;
			// otherwise the user decides, and No abandons the removal before the target is marked.
			bool removeInCmake;
			if (siblingComponentCount == 0)
				removeInCmake = true;
			else if (DeleteFiles)
				removeInCmake = false;
			else if (Dialogs2.AskYesNo($"Removing this component from the project will remove {siblingComponentCount} other components in {componentsDir} as well.\nProceed with the removal?"))
				removeInCmake = true;
			else
				return;

			if (removeInCmake)
				componentsStmt.Contains(componentParameter);
		}
		// The target is flagged for deletion before Reconfigure runs.
		GetOrCreateTargetRecord(ref component, ResolveMode.Remove, UpdateFlags.None).IsPendingDeletion = true;

		Project.Reconfigure();
	}

	public override ItemReferenceRenamer ApplyTargetOverrides(ProjectModel2 p, out ProjectStateData editingApi)
	{
		// Keeps the base result but replaces editingApi with a snapshot of the two sets: component
		// directories as Entries and test component names as UniqueEntries.
		var state = base.ApplyTargetOverrides(p, out editingApi);
		editingApi = new StringListSettings()
		{
			Entries = m_ComponentRefDirs.ToArray(),
			UniqueEntries = m_ExcludedComponents.ToHashSet(null)
		};
		return state;
	}

	protected override void ClearTargets()
	{
		base.ClearTargets();
		m_ComponentRefDirs.Clear();
		m_ExcludedComponents.Clear();
	}

	protected override bool CanEditTarget(ProjectModel2.ProjectTarget component)
	{
		// Only targets of CMake type UTILITY are editable.
		return component.RawModel.type == "UTILITY";
	}

	public void CreateTestComponent(ProjectModel2.ProjectTarget component)
	{
		// Editing during a refresh is refused, because the refresh would rebuild the state this
		// method changes.
		if (IsRefreshing)
			throw new System.Exception("The ESP-IDF project is currently being refreshed and cannot be edited");

		var srcDir = component?.SourceDirectory;
		if (srcDir == null)
			throw new System.Exception("Unknown source directory");

		var compName = Path.GetFileName(srcDir);

		var testDir = Path.Combine(srcDir, "test");
		if (Directory.Exists(testDir))
			throw new System.Exception(testDir + " already exists");
		System.IO.Directory.CreateDirectory(testDir);
		string testFileName = "test_" + compName;
		// Uses .cpp when any source of the component is a .cpp file, otherwise .c; component "foo"
		// with main.cpp gets test/test_foo.cpp.
		if(component.BuildData.Sources?.FirstOrDefault(c => c.File?.HasExtension(".cpp", false) ?? false) != null)
			testFileName += ".cpp";
		else
			testFileName += ".c";

		// Writes a placeholder Unity test case named after the component.
		System.IO.File.WriteAllText(Path.Combine(testDir, testFileName), $"#include <unity.h>\r\n\r\nTEST_CASE(\"{compName}_test\", \"\")\r\n{{\r\n\tTEST_ASSERT_EQUAL(2 * 2, 4);\r\n}}");
		if (UsingNewESPIDFExtBuildSystem)
			System.IO.File.WriteAllText(Path.Combine(testDir, "CMakeLists.txt"), $"idf_component_register(SRCS {testFileName}\r\n\tREQUIRES unity {compName})");
		else
			System.IO.File.WriteAllText(Path.Combine(testDir, "CMakeLists.txt"), $"set(COMPONENT_SRCS \"{testFileName}\")\nset(COMPONENT_ADD_INCLUDEDIRS \".\")\nset(COMPONENT_REQUIRES unity {compName})\n\nregister_component()\n");
		// Records the test component, selects it for unit testing, saves the settings and only
		// then reconfigures, so the new component is picked up.
		m_ExcludedComponents.Add(compName);

		Project.ApplyUnitTestSelection(new[] { compName }, true);

        Project.SaveSettings();

		Project.Reconfigure();
	}

	public void CreateSpiffsImage(string name, string dir, bool addToProject)
	{
		var mainComponent = Project.ProjectInfo.MainComponent ?? throw new System.Exception("Unknown main component");
		// The image directory is made relative to the path MatchesTarget returns for the main
		// component.
		string parition = NativePath.GetRelativePath2(Project.MatchesTarget(mainComponent, null, false), dir, false).Replace('\\', '/');

		var file = GetProjectFile(mainComponent.BuildRule.Location.RawFilePath);
		var spiffsStmt = new BuildRequest()
		{
			Name = "spiffs_create_partition_image",
			Arguments = MeldeTia.Tools.DataExtensions.WhereNotNullArray(new string[] { name, parition, addToProject ? "FLASH_IN_PROJECT" : null })
		};
		// The statement goes into the CMake file that defines the main component.
		file.InsertStatement2(InsertPosition.After, null, spiffsStmt, out _);
		Project.Reconfigure();
		System.IO.Directory.CreateDirectory(dir); //Avoid CMake errors about missing directories
	}

	/// <summary>
	/// What AddComponent adds: a new empty component, the ESP32 Arduino core cloned as a component,
	/// or an existing component picked by its CMakeLists.txt.
	/// </summary>
	public enum AddKind
	{
		Empty,
		Arduino,
		ExistingComponent,
	}
}
