/*
 * Manages ESP-IDF components by editing CMakeLists.txt files. It can create or pick a component
 * directory and register its parent in EXTRA_COMPONENT_DIRS, drop such entries again, and add
 * source files to a component's COMPONENT_SRCS list. Each edit parses a CMake file into a
 * CMakeLinesToEdit, changes one CMakeVariableSet and applies it, then marks or refreshes the
 * targets. Directories of added components gather in ReloadedComponents, which makes HasChanges
 * true and is reported as the header list of the next reply model until ClearRegisteredComponents
 * empties it. The main target is swapped for its component target before its CMakeLists.txt is
 * read or its name is computed.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using System.Linq;
using System.IO;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems.Build.CMake;
using SP_GUI = VisualGDB.Common_GUI.WPF;
using CodeModel = CMakeServerProtocol.Message.Reply.CodeModel;

class ComponentProject : CommonTargetAccessor
{
	/// <summary>
	/// Same context as passed to the base, kept with its concrete type so ESPIDFComponent,
	/// ResolvePath, Editor and BuildSettings are reachable without casts.
	/// </summary>
	readonly ProjectGenerationContext TypedProject;
	/// <summary>
	/// Component directories added since the last ClearRegisteredComponents, relative to the source
	/// base directory and with standard separators.
	/// </summary>
	internal HashSet<string> ReloadedComponents = new HashSet<string>();

	public ComponentProject(ProjectGenerationContext project) : base(project)
	{
		TypedProject = project;
		ArgumentParser = new ComponentArgumentParser(this);
	}

	/// <summary>
	/// Any target other than the main one passes through unchanged. A matching main target with no
	/// known component target throws instead of being returned as is.
	/// </summary>
	public void ResolveMainComponent(ref CodeModel.Target target)
	{
		if (target == TypedProject.ESPIDFComponent?.MainTarget)
			target = TypedProject.ESPIDFComponent?.ComponentTarget ?? throw new Exception("Failed to locate main ESP-IDF component");
	}

	/// <summary>
	/// Any exception counts as "does not exist", so an unusable EXTRA_COMPONENT_DIRS entry is just
	/// skipped while looking for a start folder.
	/// </summary>
	static bool DirectoryExists(string path)
	{
		try
		{
			return Directory.Exists(path);
		}
		catch
		{
			return false;
		}
	}

	public void AddComponent(bool createNew)
	{
		var mainSourceDir = TypedProject.UnderlyingProject?.SourceDirectory ?? throw new Exception("Unknown main source directory");
		var espIDFRoot = new PathNode(mainSourceDir, PathStringizer.CMake);

		CMakeLinesToEdit edit = ParseCMakeFile(string.Format("{0}/CMakeLists.txt", espIDFRoot));
		CMakeVariableSet extraDirsSet = edit.FindVariableSet("EXTRA_COMPONENT_DIRS", false, 0);
		// Skip(1) drops the set() statement's first argument, the variable name, leaving the
		// listed directories. The result is null when the variable is not set.
		string[] oldExtraDirs = extraDirsSet?.Values?.Skip(1).Select(a => a.Text).WhereNotNull().ToArray();
		string GetFullPath(string relPath)
		{
			return TypedProject.ResolvePath(espIDFRoot.Combine(relPath)).FullPath;
		}

		string dirToReturn;
		if (createNew)
		{
			// Start folder for the dialog: the first listed entry without a "$" reference that
			// exists on disk, else <root>/components. For example, with "${X}/libs" and "mylibs",
			// the first entry is skipped and root/mylibs is used if present.
			var compDir = oldExtraDirs?.Where(d => !d.Contains("$")).Select(GetFullPath).FirstOrDefault(DirectoryExists) ?? GetFullPath("components");

			var newComponent = SP_GUI.AddNewProjectItemWindow.Run(new SP_GUI.AddNewProjectItemWindow.Item[]
			{
				new SP_GUI.AddNewProjectItemWindow.Item()
				{
					Name = "ESP-IDF Component",
					Type = SP_GUI.AddNewProjectItemWindow.ItemType.StaticLibrary,
					FileNameBase = "Component",
				},
			}, compDir, new MessageLogger<ProjectGenerationContext>(TypedProject));

			// The component directory is the chosen location plus the final name. CreateDirectory
			// does nothing if it already exists.
			string compLocation = Path.Combine(newComponent.Location, newComponent.FinalName);
			Directory.CreateDirectory(compLocation);

			string cmakeListsPath = Path.Combine(compLocation, "CMakeLists.txt");
			// An existing definition is never overwritten. The directory created above is left in
			// place when this throws.
			if (File.Exists(cmakeListsPath))
				throw new Exception($"{cmakeListsPath} already exists");
			string componentSourcelist = Path.Combine(compLocation, newComponent.FinalName + ".cpp");
			File.WriteAllText(componentSourcelist, "//TODO: add code for your component here");
			TypedProject.Editor.OpenSourceFile(new SourceLocation(componentSourcelist), true);
			// For FinalName "Foo", this writes COMPONENT_SRCS "Foo.cpp" and
			// COMPONENT_ADD_INCLUDEDIRS ".", so the stub file is the only source and the folder is
			// the include path.
			File.WriteAllText(cmakeListsPath, "#Created by VisualGDB. Right-click on the component in Solution Explorer to edit properties using convenient GUI.\n\nset(COMPONENT_SRCS \"" + newComponent.FinalName + ".cpp\")\nset(COMPONENT_ADD_INCLUDEDIRS \".\")\n\nregister_component()\n");
			// Relative to the base directory, for example "components/Foo".
			dirToReturn = ToStaticRelativePath(TypedProject.ResolvePath(espIDFRoot.BaseDirectory).FullPath, compLocation);
		}
		else
		{
			// Browsing starts in the components folder and shows only CMakeLists.txt. Cancelling
			// yields null, which aborts before any file is edited.
			string source = TypedProject.BrowseForFiles(TypedProject.ResolvePath(espIDFRoot.Combine("components")), "CMake files|CMakeLists.txt", TypedProject.ResolvePath(espIDFRoot.BaseDirectory), out string[] _)?.FirstOrDefault()?.FullPath;
			if (source == null)
				throw new OperationCanceledException();
			dirToReturn = ToStaticRelativePath(TypedProject.ResolvePath(espIDFRoot.BaseDirectory).FullPath, source);
			// Turns the chosen file into its directory, for example "libs/Bar/CMakeLists.txt"
			// becomes "libs/Bar", so both branches end with a component directory.
			dirToReturn = PathTools.GetDirectoryName(dirToReturn).Replace('\\', '/');
		}

		// Its parent is what gets listed: "libs/Bar" gives "libs". A parent of "components" is
		// never added.
		string relativeDir = PathTools.GetDirectoryName(dirToReturn);
		if (relativeDir != "components")
		{
			if (oldExtraDirs == null || !oldExtraDirs.Contains(relativeDir))
			{
				if (extraDirsSet == null)
				{
					// A missing variable gets a new set() at the offset of the first include()
					// statement. Without any include() the file is not edited and this throws.
					var firstIncludeStatement = edit.Statements.FirstOrDefault(l => l.Name == "include") ?? throw new Exception($"Failed to locate the first 'include' statement in {edit.FilePath}");
					extraDirsSet = edit.FindVariableSet("EXTRA_COMPONENT_DIRS", true, firstIncludeStatement.Location.Offset);
				}

				extraDirsSet.AddValue(relativeDir);
				extraDirsSet.ApplyChanges();
			}
		}
		// Recorded even when EXTRA_COMPONENT_DIRS stays unchanged, so the next reply model reports
		// it.
		ReloadedComponents.Add(PathTools.StandardDirectorySeparators(dirToReturn));
		TypedProject.MarkTargetsAsModified();
	}

	protected override bool HasChanges
	{
		get { return base.HasChanges || ReloadedComponents.Count > 0; }
	}

	/// <summary>
	/// A rooted result means the path could not be made relative to baseDir, so the project's own
	/// relative form is used. Otherwise backslashes become CMake-style forward slashes.
	/// </summary>
	private string ToStaticRelativePath(string baseDir, string path)
	{
		var relPath = PathMapper.MakeRelativePath(baseDir, path, false);
		if (Path.IsPathRooted(relPath))
			return TypedProject.MakeRelativePath(relPath);
		else
			return relPath.Replace('\\', '/');
	}

	/// <summary>
	/// Without force, a component can only be removed by dropping its parent's EXTRA_COMPONENT_DIRS
	/// entry. With force, its directory is also deleted from disk.
	/// </summary>
	public void RemoveComponent(CodeModel.Target target, bool force)
	{
		var sourceDir = TypedProject.UnderlyingProject?.SourceDirectory ?? throw new Exception("Unknown main source directory");
		var espIDFRoot = new PathNode(sourceDir, PathStringizer.CMake);
		CMakeLinesToEdit edit = ParseCMakeFile(string.Format("{0}/CMakeLists.txt", espIDFRoot));
		string componentPath = TypedProject.ResolvePath(target.sourceDirectory).FullPath;
		// Same mapping as in AddComponent: a target in <root>/libs/Bar compares as "libs".
		string relComponentPath = PathTools.GetDirectoryName(ToStaticRelativePath(TypedProject.ResolvePath(espIDFRoot.BaseDirectory).FullPath, componentPath));
		CMakeVariableSet extraDirsSet = edit.FindVariableSet("EXTRA_COMPONENT_DIRS", false, 0);
		string[] extraDirs = extraDirsSet?.Values?.Skip(1).Select(a => a.Text).WhereNotNull().ToArray();

		bool found = extraDirs?.Contains(relComponentPath) == true;

		if(!force && !found )
		{
			throw new Exception($"EXTRA_COMPONENT_DIRS does not contain {relComponentPath}. Please try removing the component manually or delete it physically.");
		}

		if (force)
		{
			// Forced deletion happens first, whether or not the entry was found.
			FileSystemTools.SafeDeleteDirectory(componentPath);
		}

		if (found)
		{
			// Counts sibling directories that hold a CMakeLists.txt, skipping the component itself
			// by case-insensitive full-path comparison. These siblings share the same
			// EXTRA_COMPONENT_DIRS entry.
			int otherComponents = 0;
			string enclosingDir = Path.GetDirectoryName(componentPath);
			foreach (string dir in Directory.GetDirectories(enclosingDir))
			{
				if (Path.GetFullPath(dir).ToLower() == Path.GetFullPath(componentPath).ToLower())
					continue;
				if (File.Exists(dir + "\\CMakeLists.txt"))
					++otherComponents;
			}
			// Only an unforced removal asks. Declining returns with nothing changed.
			if (otherComponents > 0 && !force && !DialogBoxTools.Present($"Removing this component from the project will remove {otherComponents} other components in {enclosingDir} as well.\nProceed with the removal?"))
				return;

			// Not forced: the entry goes, since the user accepted or there were no siblings.
			// Forced: the entry goes only if no sibling remains, so the siblings stay registered.
			if (otherComponents == 0 || !force)
			{
				extraDirsSet.RemoveValue(relComponentPath);
				extraDirsSet.ApplyChanges();
			}
		}

		((ReloadableTargetInfo)GetReloadableTargetInfo(target, false)).NeedsReload = true;
		TypedProject.MarkTargetsAsModified();
	}

	/// <summary>
	/// Returns the COMPONENT_SRCS set, creating it after confirmation from the target's current
	/// sources and removing COMPONENT_SRCDIRS. Refusal throws OperationCanceledException, and
	/// nothing is applied here.
	/// </summary>
	private CMakeVariableSet EnsureStaticSourcesListToEdit(ref CodeModel.Target target)
	{
		// Passed by ref so callers go on with the component target rather than the main one.
		ResolveMainComponent(ref target);
		CMakeLinesToEdit edit = ParseCMakeFile(PathTools.Combine(target.sourceDirectory, "CMakeLists.txt"));
		var sourceList = edit.FindVariableSet("COMPONENT_SRCS", false, 0);
		if (sourceList == null)
		{
			var srcdirs = edit.FindVariableSet("COMPONENT_SRCDIRS", false, 0);
			string msg = srcdirs != null
				? $"The current component is using implicit source file lists via the COMPONENT_SRCDIRS variable. Before you can add/remove sources via Solution Explorer, it needs to be switched to explicit source lists (COMPONENT_SRCS). Proceed with the conversion?"
				: $"The current component is missing the explicit source list (COMPONENT_SRCS). Do you want to add it?";
			if (!DialogBoxTools.Present(msg))
				throw new OperationCanceledException();
			sourceList = edit.FindVariableSet("COMPONENT_SRCS", true, 0);
			foreach (string src in target.AllSources)
				sourceList.AddValue(src);
			srcdirs?.Remove();
		}
		return sourceList;
	}

	/// <summary>
	/// New files are all kept as ExtraFileNames of the reload info. Header files only go into
	/// COMPONENT_SRCS when header discovery is None. The destination folder receives every file in
	/// toAdd, already listed or not.
	/// </summary>
	public override void AddSourceFiles(CodeModel.Target target, SourceFileEntry[] toAdd, AddItemParameters parameters, VirtualSourceFolder destination)
	{
		var sourceList = EnsureStaticSourcesListToEdit(ref target);
		var reloadable = GetReloadableTargetInfo(target, false);
		// Null argument texts become "" so the set holds no nulls. Entries are matched against
		// each file's FullPath text.
		var existing = sourceList.Values.Select(a => a.Text ?? "").ToHashSet(null);

		List<SourceFileEntry> files = new List<SourceFileEntry>();
		foreach (var source in toAdd)
		{
			if (!existing.Contains(source.FullPath))
			{
				files.Add(source);
				if (!ESPIDFProject.IsHeaderFile(source.FileName) || TypedProject.BuildSettings.DefaultHeaderDiscoveryMode == CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None)
					sourceList.AddValue(source.FullPath);
			}
		}
		sourceList.ApplyChanges();
		((ReloadableTargetInfo)reloadable).ExtraFileNames.AddRange(files.Select(f => f.FullPath));
		if (destination != null)
		{
			foreach (var f in toAdd)
				destination.Files.Add(f.FullPath);
		}
		TypedProject.RefreshTargets();
	}

	protected override TargetQuery CreateTargetSourceCollector(ref CodeModel.Target target)
	{
		// Building the collector already converts the source list if needed and starts an
		// incremental reload.
		return new SourceEntryCollector(this, ref target);
	}

	public override CMakeQuery_Reply BuildReplyModel(CodeModel model, out CMakeFileList headers) 
	{
		var result = base.BuildReplyModel(model, out headers);
		// The base headers are replaced by the list of reloaded component directories.
		headers = new ComponentFileList() { Files = ReloadedComponents.ToArray() };
		return result;
	}

	protected override void ClearRegisteredComponents()
	{
		base.ClearRegisteredComponents();
		ReloadedComponents.Clear();
	}

	protected override string GetTargetName(CodeModel.Target target)
	{
		// The main target is named after its component target.
		ResolveMainComponent(ref target);
		return base.GetTargetName(target);
	}

	protected override bool IsUtilityTarget(CodeModel.Target target)
	{
		return target.type == "UTILITY";
	}

	private class SourceEntryCollector : TargetQuery
	{
		/// <summary>
		/// COMPONENT_SRCS set of the component, which may have been created by
		/// EnsureStaticSourcesListToEdit.
		/// </summary>
		private readonly CMakeVariableSet m_SourceList;

		public SourceEntryCollector(ComponentProject project, ref CodeModel.Target target)
		{
			m_SourceList = project.EnsureStaticSourcesListToEdit(ref target);
			project.GetReloadableTargetInfo(target, false).PerformIncrementalTargetReload();
		}

		/// <summary>
		/// Yields file-reference arguments after the variable name whose path passes filterDir,
		/// each paired with its set so callers can edit or remove it.
		/// </summary>
		public QueryEntry[] GetFilteredEntries(Predicate<string> filterDir)
		{
			return m_SourceList.Statement.Arguments.Skip(1).OfType<CMakeArgument.FileReference>().Where(a => filterDir(a.Path))
				.Select(a => new QueryEntry() { VariableSet = m_SourceList, Argument = a }).ToArray();
		}
	}
}
