/*
 * Manages the components of an ESP-IDF CMake project: it adds new, cloned or browsed component
 * folders, removes components, creates test components and adds a SPIFFS image command. Each edit
 * starts from the main source directory, loads the CMake file there or in the main component, and
 * either changes the EXTRA_COMPONENT_DIRS variable or writes new files to disk. Newly added
 * component paths and test component names are kept in two sets. These sets count as unsaved
 * changes, are written into the persistent state and are cleared on reset. Most edits end with
 * Context.ValidateNow so the project model reflects the change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Dravidor.PropertyEngine;
using MeldeTia.Tools;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.WPF.Embedded;

partial class EspIdfComponentManager : ImportedFilesManager
{
	readonly ProjectUpgradeContext Context;
	/// <summary>
	/// addedComponents holds CMake-normalized component paths and testComponents holds bare folder
	/// names; a non-empty set makes IsModified true until ResetState clears it.
	/// </summary>
	HashSet<string> addedComponents, testComponents;

	public EspIdfComponentManager(ProjectUpgradeContext context) : base(context)
	{
		addedComponents = new HashSet<string>();
		testComponents = new HashSet<string>();
		Context = context;
	}

	/// <summary>
	/// The imported-files root sits in an "espidf" folder under the project state directory,
	/// chained to the base class root.
	/// </summary>
	protected override ImportedComponentsRoot GetEspIdfRoot() => new ImportedComponentsRoot(Path.Combine(Context.Descriptor.Locations.StateDirectory, "espidf"), base.GetEspIdfRoot());

	public override void ResolveMainComponent(ref ProjectModel.Component component, ComponentAccessMode mode)
	{
		// Requests aimed at the model's root component are redirected to the main component, so
		// the caller's reference is replaced; a missing main component throws instead of falling
		// through.
		if (component == Context.Model?.RootComponent)
			component = Context.Model?.MainComponent ?? throw new Exception("Failed to locate main ESP-IDF component");
	}

	public XmlObjectBackEnd ReadExtraComponentDirs()
	{
		string mainDir = Context.Model?.SourceDirectory;
		if (mainDir == null)
			throw new Exception("Unknown main source directory");
		PathMapper root = new PathMapper(mainDir, PathMappingTable.Empty);
		// The "include" argument and the path factory make each list entry a path expression; the
		// returned back end is also the object later edited to add or remove entries.
		XmlObjectBackEnd objextraComponentDirs = LoadCMakeFile(string.Format("{0}/{1}", root, "CMakeLists.txt")).GetVariable("EXTRA_COMPONENT_DIRS", "include", XmlObjectPathComponentFactory.Instance, false);
		DataExtensions.WhereNotNullArray(DataExtensions.ArraySelect(objextraComponentDirs.ValueAsList, expr => expr.Expression));
		return objextraComponentDirs;
	}

	public void AddComponent(ComponentKind kind)
	{
		string mainDir = Context.Model?.SourceDirectory;
		if (mainDir == null)
			throw new Exception("Unknown main source directory");
		var root = new PathMapper(mainDir, PathMappingTable.Empty);
		XmlObjectBackEnd objextraComponentDirs = ReadExtraComponentDirs();
		string[] knownComponents = DataExtensions.WhereNotNullArray(DataExtensions.ArraySelect(objextraComponentDirs.ValueAsList, expr => expr.Expression));
		string path;

		if (kind == ComponentKind.New || kind == ComponentKind.ArduinoCore)
		{
			// Entries containing "$" are skipped because they reference CMake variables and cannot
			// be resolved as plain paths; e.g. with entries "lib" and "${X}/foo", only "lib" is
			// resolved and used if it exists on disk. Resolution errors count as a missing folder
			// rather than aborting.
			string anyComponentDir = knownComponents?.Where(file => !file.Contains("$")).Select(dir => Context.ResolvePath(root.Combine(dir)).FullPath).FirstOrDefault(dir =>
			{
				try
				{
					return Directory.Exists(dir);
				}
				catch
				{
					return false;
				}
			});
			// With no usable existing folder, new components default to the "components" folder
			// under the main source directory.
			if (anyComponentDir == null)
				anyComponentDir = Context.ResolvePath(root.Combine("components")).FullPath;

			if (kind == ComponentKind.New)
			{
				var addNewComponentWindow = AddNewProjectItemWindow.Run(new[] { new AddNewProjectItemWindow.Item { Name = "ESP-IDF Component", Type = AddNewProjectItemWindow.ItemType.StaticLibrary, FileNameBase = "Component" } }, anyComponentDir, new ServiceProviderWrapper<ProjectUpgradeContext>(Context));
				var componentDir = Path.Combine(addNewComponentWindow.Location, addNewComponentWindow.FinalName);
				Directory.CreateDirectory(componentDir);
				var componenCMakeFile = Path.Combine(componentDir, "CMakeLists.txt");
				// The folder may already exist, but an existing CMakeLists.txt means a component
				// is already there, so nothing is overwritten.
				if (File.Exists(componenCMakeFile))
					throw new Exception(componenCMakeFile + " already exists");
				var componentFileName = Path.Combine(componentDir, addNewComponentWindow.FinalName + ".cpp");
				File.WriteAllText(componentFileName, "//TODO: add code for your component here");
				Context.ProjectExtensions.OpenFile(new FileNameMatch(componentFileName), true);
				var sourceComment = "#Created by VisualGDB. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n";
				// The generated CMakeLists.txt follows the registration style the project already
				// uses: one idf_component_register call, or the older
				// COMPONENT_SRCS/register_component form.
				if (_isNewFormat)
					File.WriteAllText(componenCMakeFile, sourceComment + "\nidf_component_register(SRCS \"" + addNewComponentWindow.FinalName + ".cpp\" INCLUDE_DIRS \".\")\n");
				else
					File.WriteAllText(componenCMakeFile, sourceComment + "\nset(COMPONENT_SRCS \"" + addNewComponentWindow.FinalName + ".cpp\")\nset(COMPONENT_ADD_INCLUDEDIRS \".\")\n\nregister_component()\n");

				path = ToRelativePath(Context.ResolvePath(root.BaseDirectory).FullPath, componentDir);
			}
			else
			{
				// The core is cloned as an "arduino" subfolder of the chosen components folder,
				// and an existing one aborts before any git call.
				string arduinoPath = Path.Combine(anyComponentDir, "arduino");
				if (Directory.Exists(arduinoPath))
					throw new Exception(arduinoPath + " already exists");
				Directory.CreateDirectory(anyComponentDir);
				EspressifVersionSpec.RunGitWithRetries(IDFCheckoutSelector.BuildGitAction(EspressifToolchainInfo.FromToolchain(Context.DetectedESPIDFToolchain ?? throw new Exception("No toolchain")), anyComponentDir, "clone --recursive https://github.com/espressif/arduino-esp32.git arduino"), "Cloning Arduino Core", "Failed to clone Arduino core. Check git output.", null);
				if (UserPrompts.Confirm("ESP32 Arduino core cloned and referenced successfully. Do you want to view the instructions on integrating it into the project?"))
					VgEmbeddedExternalLinks.OpenLink(VgEmbeddedExternalLinks.KnownLink.ArduinoCoreIntegration);
				path = ToRelativePath(Context.ResolvePath(root.BaseDirectory).FullPath, arduinoPath);
			}
		}
		else
		{
			string[] folders;
			SourcePath[] files = Context.BrowseForFiles(Context.ResolvePath(root.Combine("components")), "CMake files|CMakeLists.txt", Context.ResolvePath(root.BaseDirectory), out folders);
			path = files?.FirstOrDefault()?.Path;
			if (path == null)
				throw new OperationCanceledException();
			// The selected CMakeLists.txt is reduced to its folder and written with forward
			// slashes, the form used in CMake lists.
			path = Path.GetDirectoryName(path).ToRelativeLinuxPath().Replace('\\', '/');
		}

		string relativePath = path.ToRelativeLinuxPath();
		// A path is written only when it is not already listed; the exact path "components" is
		// never added as an entry.
		if (relativePath != "components" && (knownComponents == null || !knownComponents.Contains(relativePath)))
			objextraComponentDirs.EnsureValueStoredInFile(null, XmlObjectPathComponentFactory.Instance, relativePath);

		addedComponents.Add(path.NormalizeCMakePath());
		Context.ValidateNow();
	}

	public void AddProjectRequirement(string loc)
	{
		var mainDir = Context.Model?.SourceDirectory;
		if (mainDir == null)
			throw new Exception("Unknown main source directory");
		PathMapper root = new PathMapper(mainDir, PathMappingTable.Empty);
		// The requirement text is appended as a plaintext argument to the first project()
		// statement, and the statement is marked dirty so it is written back.
		var prj = LoadCMakeFile(string.Format("{0}/{1}", root, "CMakeLists.txt")).CheckedStatements.FirstOrDefault(elem => elem.Type == "project");
		if (prj == null)
			throw new Exception("Failed to locate the project statement");
		prj.Arguments.AddArguments(new CMakePlaintextPart(loc, true));
		prj.MarkDirty(null);
	}

	static string GetComponentName(ProjectModel.Component component)
	{
		string dir = component.Directory;
		if (dir == null)
			return dir;
		return PathHelper.GetLastPathComponent(dir);
	}

	public void ManageDependencies(ProjectModel.Component component)
	{
		ComponentState state = GetComponentState(ref component, ComponentAccessMode.EditDependencies, ComponentStateLookup.CreateIfMissing);
		XmlObjectBackEnd publicRequires = (XmlObjectBackEnd)state.Properties.Lookup("component.requires", true);
		XmlObjectBackEnd privateRequires = (XmlObjectBackEnd)state.Properties.Lookup("component.priv_requires", true);
		string componentName = GetComponentName(component) ?? throw new Exception("Failed to determine component name");
		// The candidate list leaves out built-in components, components without a directory, and
		// any component with the same folder name as the one being edited.
		string[] otherComponents = Context.Model.Components.Where(c => !EspIdfComponentClassifier.IsBuiltIn(c)).Select(GetComponentName).Where(name => name != null && name != componentName).ToArray();
		ManageIDFDependenciesWindow.Run(componentName, publicRequires, privateRequires, otherComponents);
	}

	protected override bool IsModified => base.IsModified || addedComponents.Count > 0 /*We have newly added components*/ || testComponents.Count > 0;

	/// <summary>
	/// True when at least one target's definition backtrace contains an idf_component_register
	/// statement, which selects the newer CMake layout for generated files.
	/// </summary>
	bool _isNewFormat => Context.Targets.FirstOrDefault(target => target.Definition.Backtrace?.FirstOrDefault(entry => entry.StatementName == "idf_component_register").StatementName != null) != null;

	string ToRelativePath(string basePath, string fullPath)
	{
		string rel = PathHelper.GetRelativePath(basePath, fullPath, false);
		// A rooted result means no relative path exists (for example, a different drive), so the
		// context's own relative-path conversion is used instead.
		if (Path.IsPathRooted(rel))
			return Context.ToRelativePath(rel);
		else
			return rel.Replace('\\', '/');
	}

	public void RemoveComponent(ProjectModel.Component component, bool deleteFiles)
	{
		string mainDir = Context.Model?.SourceDirectory;
		if (mainDir == null)
			throw new Exception("Unknown main source directory");
		PathMapper root = new PathMapper(mainDir, PathMappingTable.Empty);
		StructuredItemBackend mainCMake = LoadCMakeFile(string.Format("{0}/{1}", root, "CMakeLists.txt"));
		string componentDir = Context.ResolvePath(component.Directory).FullPath;
		string relativePath = ToRelativePath(Context.ResolvePath(root.BaseDirectory).FullPath, componentDir).ToRelativeLinuxPath();
		XmlObjectBackEnd extraComponentDirs = mainCMake.GetVariable("EXTRA_COMPONENT_DIRS", null, XmlObjectPathComponentFactory.Instance, false);
		var entry = extraComponentDirs.ValueAsList?.FirstOrDefault(expr => expr.Expression == relativePath);
		// Removing only the reference requires a matching EXTRA_COMPONENT_DIRS entry; deleting
		// files can go ahead without one.
		if (!deleteFiles && entry == null)
			throw new Exception("EXTRA_COMPONENT_DIRS does not contain " + relativePath + ". Please try removing the component manually or delete it physically.");

		if (deleteFiles)
			StreamUtilities.DeleteDirectoryRecursively(componentDir);

		if (entry != null)
		{
			int otherComponentCount = 0;
			string parentDir = Path.GetDirectoryName(componentDir);
			// Counts sibling folders that hold a CMakeLists.txt, comparing full paths
			// case-insensitively so the component itself is excluded. For example, a parent
			// containing a, b and c, each with CMakeLists.txt, gives a count of 2 when a is
			// removed.
			foreach (string dir in Directory.GetDirectories(parentDir))
			{
				if (Path.GetFullPath(dir).ToLower() != Path.GetFullPath(componentDir).ToLower() && File.Exists(Path.Combine(dir, "CMakeLists.txt")))
					otherComponentCount++;
			}

			bool removeEntry;
			// No siblings means the entry is removed. When files were deleted and siblings remain,
			// the entry is kept. Otherwise the user must confirm, and declining returns before the
			// component is marked removed.
			if (otherComponentCount == 0)
				removeEntry = true;
			else if (deleteFiles)
				removeEntry = false;
			else
			{
				if (!UserPrompts.Confirm(string.Format("Removing this component from the project will remove {0} other components in {1} as well.\nProceed with the removal?", otherComponentCount, parentDir)))
					return;
				removeEntry = true;
			}

			if (removeEntry)
				extraComponentDirs.RemoveValue(entry);
		}

		((RemovableComponentState)GetComponentState(ref component, ComponentAccessMode.Remove, ComponentStateLookup.CreateIfMissing)).IsRemoved = true;
		Context.ValidateNow();
	}

	public override SerializedState CreateSerializedState(ProjectModel model, out PersistentState state)
	{
		SerializedState result = base.CreateSerializedState(model, out state);
		// The base serialized result is returned unchanged, but its persistent state output is
		// replaced by one that carries the added paths and test names.
		state = new EspIdfPersistentState { AddedComponents = addedComponents.ToArray(), TestComponents = DataExtensions.ToHashSet(testComponents, null) };
		return result;
	}

	protected override void ResetState()
	{
		base.ResetState();
		addedComponents.Clear();
		testComponents.Clear();
	}

	protected override bool IsUtilityComponent(ProjectModel.Component component) => component.TargetInfo.type == "UTILITY";

	public void AddTestComponent(ProjectModel.Component component)
	{
		// Edits are refused during a tree refresh, because this method itself refreshes the tree
		// after writing files.
		if (_isUpdatingTree)
			throw new Exception("The ESP-IDF project is currently being refreshed and cannot be edited");
		string path = component?.Directory;
		if (path == null)
			throw new Exception("Unknown source directory");
		string name = Path.GetFileName(path);
		string testFolder = Path.Combine(path, "test");
		if (Directory.Exists(testFolder))
			throw new Exception(testFolder + " already exists");
		Directory.CreateDirectory(testFolder);

		string testCode = "test_" + name;
		// The test file uses C++ when any source of the component ends in .cpp (case-insensitive).
		// For a component folder "foo" with main.cpp, this gives test/test_foo.cpp containing
		// TEST_CASE "foo_test".
		if (component.Target.Sources?.FirstOrDefault(file => file.Path?.HasExtension(".cpp", true) ?? false) != null)
			testCode += ".cpp";
		else
			testCode += ".c";
		File.WriteAllText(Path.Combine(testFolder, testCode), "#include <unity.h>\r\n\r\nTEST_CASE(\"" + name + "_test\", \"\")\r\n{\r\n\tTEST_ASSERT_EQUAL(2 * 2, 4);\r\n}");

		// The test component requires unity and the tested component by name, in the same
		// registration style as the project.
		if (_isNewFormat)
			File.WriteAllText(Path.Combine(testFolder, "CMakeLists.txt"), "idf_component_register(SRCS " + testCode + "\r\n\tREQUIRES unity " + name + ")");
		else
			File.WriteAllText(Path.Combine(testFolder, "CMakeLists.txt"), "set(COMPONENT_SRCS \"" + testCode + "\")\nset(COMPONENT_ADD_INCLUDEDIRS \".\")\nset(COMPONENT_REQUIRES unity " + name + ")\n\nregister_component()\n");
		testComponents.Add(name);

		// Registration happens after the files exist, and the tree refresh and validation then
		// pick up the new test folder.
		Context.RegisterTestComponents(new[] { name }, true);
		Context.RefreshProjectTree();
		Context.ValidateNow();
	}

	public void CreateSpiffsImage(string image, string folder, bool save)
	{
		var mainComponent = Context.Model.MainComponent ?? throw new Exception("Unknown main component");
		// The image folder is stored relative to the main component directory with forward
		// slashes; for example, a sibling "data" folder becomes "../data".
		var destinationfolder = PathHelper.GetRelativePath(Context.GetComponentDirectory(mainComponent, null, false), folder, false).Replace('\\', '/');
		StructuredItemBackend cmake_in_selected_folder = LoadCMakeFile(mainComponent.BuildSystem.ListFile.Path.RawFilePath);
		CMakeInvocation cmakeInvocation = new CMakeInvocation {
		FunctionName = "spiffs_create_partition_image",
		Arguments = DataExtensions.WhereNotNullArray(new string[]{ image, destinationfolder, save ? "FLASH_IN_PROJECT" : null})};

		int numAdded;
		cmake_in_selected_folder.AddCommand(XmlObjectPathComponentFactory.Instance, null, cmakeInvocation, out numAdded);
		Context.ValidateNow();
		// The source folder is created after the command is added, so an empty image folder exists
		// for the build to find.
		Directory.CreateDirectory(folder);
	}
}
