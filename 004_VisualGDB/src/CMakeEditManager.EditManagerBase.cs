/*
 * Edits CMake projects from the GUI: adding subdirectory references, resource directories,
 * defines, include directories and source files, renaming or removing sources and targets, and
 * managing references between targets, mostly by rewriting CMakeLists.txt statements through
 * structured property models. Most edits go through GetOrCreateTarget, which prepares the target,
 * refuses edits during a refresh or on a target with a pending deletion or rename, and caches one
 * EditableTarget per UniqueID whose properties are built lazily from the target's type definition.
 * Changes are batched inside BeginEdit scopes and are usually followed by a scheduled reload.
 * Pending file and target renames are kept so that ResolveTargetReferences can reapply them to the
 * reloaded code model. BeginRefresh and EndRefresh bracket a reload, and EndRefresh clears the
 * target cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MeldeTia.Tools;
using ZalmeZa.Commands;
using GalleRio.CppEngine;
using VisualGDB.Backend.AdvancedProjectHelpers;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Core.CMakeClient;
using VisualGDB.WPF.CMake;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

internal partial class CMakeEditManager : EditManagerBase<BuildTarget, TargetTypeInfo>, ITargetEditor<BuildTarget>, IDisposable
{
	/// <summary>
	/// Lets the user pick another directory's CMakeLists.txt and appends an add_subdirectory line
	/// for it to the CMakeLists.txt of the target's directory, or of the project root when target
	/// is null. Cancelling the picker throws OperationCanceledException, so nothing is written.
	/// </summary>
	public void AddCMakeReference(BuildTarget target)
	{
		string directory = target?.Directory ?? Project.RootDirectory.Path;
		ProjectPath component = Project.ResolvePath(directory);
		string item;
		// Remote projects browse the build host over a connection that is disposed once the
		// relative path is computed. Local projects use a Windows file dialog, so the path is
		// converted to backslashes for the dialog and back to forward slashes for CMake.
		if (((ProjectBase)Project).RemoteSettings != null)
		{
			using (RemoteConnection conn = GuiServices.Instance.Connections.Connect(Project.BuildHostSettings))
			{
				string selectedPath = GuiServices.SelectRemoteFolder(new RemoteFileBrowser(conn.Session), null, component.Path, Project.BuildHostSettings.HostName, RemoteBrowseMode.File, false);
				if (selectedPath == null)
					throw new OperationCanceledException();

				item = UnixPath.SafeMakeRelativePath(component.Path, UnixPath.GetDirectoryName(selectedPath), true);
			}
		}
		else
		{
			OpenFileDialog dlg = new OpenFileDialog() { Filter = "CMake Project Files|CMakeLists.txt", InitialDirectory = component.FullPath.Replace('/', '\\'), Title = "Add a reference to a CMake directory" };
			if (dlg.ShowDialog() != true)
				throw new OperationCanceledException();

			item = PlatformUtils.SafeMakeRelativePath(component.FullPath, Path.GetDirectoryName(dlg.FileName), false).Replace('\\', '/');
		}

		FileEditTracker editor = ((ProjectBase)Project).FileEditor;
		ProjectPath cmakeFile = Project.ResolvePath(component.Path + "/CMakeLists.txt");
		EditableFile edit = editor.OpenFile(cmakeFile.ToFileReference(), true);
		// CMake requires an explicit binary directory when the source directory lies outside the
		// current tree. The last path component is used for it: "../libfoo" becomes
		// "add_subdirectory(../libfoo libfoo)", while "sub/lib" becomes
		// "add_subdirectory(sub/lib)".
		if (item.StartsWith(".."))
			edit.AppendLines(new string[] { "add_subdirectory(" + item + " " + UnixPath.GetFileName(item) + ")" });
		else
			edit.AppendLines(new string[] { "add_subdirectory(" + item + ")" });
		UserMessages.ShowInfo("Successfully added a reference to " + item + " to " + component.Path + ". Please save your project to update the Solution Explorer contents.", new object[0]);
	}

	public void AddResourceDirectory(BuildTarget target)
	{
		// Target settings are fetched by key, changed, then written back under the same key, so a
		// default object returned for a missing key is stored once the user confirms a folder. A
		// null result from the window (cancel) leaves the settings untouched and triggers no
		// reload.
		var cfg = Project.TargetSettings.GetOrDefault(TargetNode.GetSettingsKey(target));
		if (cfg.ResourceDirectories == null)
			cfg.ResourceDirectories = new List<ResourceDirectoryReference>();

		var rd = NewResourceFolderWindow.Run(Project.BuildHostSettings, target.Directory);
		if (rd != null)
		{
			cfg.ResourceDirectories.Add(rd);
			Project.TargetSettings[TargetNode.GetSettingsKey(target)] = cfg;
			Project.UpdateResourceDirectories();
			Project.RequestReload(true);
		}
	}

	/// <summary>
	/// Inserts every define into the target's cc.defines property within a single edit batch.
	/// Throws if the target type has no such property.
	/// </summary>
	public void AddDefines(BuildTarget target, params string[] defines)
	{
		PropertyModel ps = GetOrCreateTarget(ref target, ParseMode.Editable).Properties;
		var tok = ps.GetProperty("cc.defines", false) as CMakeProperty;
		if (tok == null)
			throw new Exception(target.Info?.name + " does not provide a property called 'cc.defines'");
		using (ps.BeginEdit())
			foreach (var d in defines)
				tok.Insert(null, ParseState.Root, d);
	}

	/// <summary>
	/// Converts each discovered include directory into a path relative to target.Directory before
	/// inserting it into cc.includedirs, then schedules a reload of every edited file.
	/// </summary>
	public void AddIncludeDirectories(BuildTarget target, string projectDir, IEnumerable<AutoDiscoveredDirectory> dirs)
	{
		PropertyModel ps = GetOrCreateTarget(ref target, ParseMode.Editable).Properties;
		var tok = ps.GetProperty("cc.includedirs", false) as CMakeProperty;
		if (tok == null)
			throw new Exception(target.Info?.name + " does not provide a property called 'cc.includedirs'");
		using (ps.BeginEdit())
			foreach (var d in dirs)
			{
				string uiPath = d.BuildPath;

				// A leading "=" marks a sysroot-relative path: "=/usr/include" becomes
				// "${CMAKE_SYSROOT}/usr/include" after Substring(1) drops the "=".
				if (uiPath.StartsWith("=/"))
					uiPath = "${CMAKE_SYSROOT}" + uiPath.Substring(1);
				else
				{
					string absPath;
					bool isAbsolute;
					if (UnixPath.IsRelative(uiPath))
					{
						// A drive letter in projectDir (second character ':') marks a Windows
						// path, which is resolved with Windows path rules and later made relative
						// with backslashes that are turned into slashes. Otherwise Unix path rules
						// are used throughout.
						if (projectDir.Length >= 2 && projectDir[1] == ':')
						{
							absPath = Path.GetFullPath(Path.Combine(projectDir, uiPath));
							isAbsolute = true;
						}
						else
						{
							absPath = UnixPath.NormalizePath(UnixPath.Combine(projectDir, uiPath));
							isAbsolute = false;
						}
					}
					else
					{
						absPath = uiPath;
						// A rooted path counts as Windows-style only when it has a drive letter;
						// "/opt/inc" stays on the Unix branch.
						isAbsolute = absPath.Length >= 2 && absPath[1] == ':';
					}

					if (isAbsolute)
						uiPath = PlatformUtils.SafeMakeRelativePath(target.Directory, absPath, false).Replace('\\', '/');
					else
						uiPath = UnixPath.SafeMakeRelativePath(target.Directory, absPath, true);
				}

				tok.Insert(null, ParseState.Root, uiPath.Replace('\\', '/'));
			}

		((ProjectBase)Project).FileEditor.ScheduleReload(scope => true);
	}

	/// <summary>
	/// Built-in definition set that LoadTargetDefinitions uses as the base when layering custom
	/// definitions.
	/// </summary>
	protected virtual TargetDefinitionSet GetBaseDefinitions()
	{
		return Project.Definitions.Default;
	}

	/// <summary>
	/// While true, GetOrCreateTarget throws, so no edits can start during a project refresh.
	/// </summary>
	public bool IsRefreshing
	{
		get { return _IsRefreshing; }
		private set { _IsRefreshing = value; }
	}

	protected virtual bool HasTargets { get { return _EditableTargets.Count > 0; } }

	/// <summary>
	/// With no cached targets there is nothing to invalidate, so the flag is not set and EndRefresh
	/// then does nothing either.
	/// </summary>
	public void BeginRefresh()
	{
		if (!HasTargets)
			return;
		IsRefreshing = true;
	}

	/// <summary>
	/// Returns null instead of throwing when called off the GUI thread, because the target cache is
	/// only accessed from the GUI thread; ResolveTargetReferences then simply skips pending-change
	/// replay.
	/// </summary>
	public TargetEditSettings FindEditSettings(BuildTarget target)
	{
		if (Thread.CurrentThread != _GUIThread)
			return null;
		return _EditableTargets.GetOrDefault(target.UniqueID);
	}

	void AssertGuiThread()
	{
		if (Thread.CurrentThread != _GUIThread)
			throw new Exception("CMake Edit Manager should only be used from the GUI thread");
	}

	/// <summary>
	/// Builds or fetches the editable target in ToolchainConfiguration mode and refreshes its
	/// statement location; the settings argument is not read.
	/// </summary>
	public void ApplyTargetSettings(BuildTarget target, ToolchainSettings settings)
	{
		GetOrCreateTarget(ref target, ParseMode.ToolchainConfiguration).ParseContext.Location.Refresh();
	}

	public TargetParseContext GetTargetInfo(BuildTarget target)
	{
		return GetOrCreateTarget(ref target, ParseMode.ToolchainParameters)?.ParseContext ?? default(TargetParseContext);
	}

	/// <summary>
	/// Statement name used when building the EditableTarget and its parse context; by default it is
	/// the target's directory after preparation in StatementName mode.
	/// </summary>
	protected virtual string GetTargetName(BuildTarget target)
	{
		PrepareTarget(ref target, ParseMode.StatementName);
		return target.Directory;
	}

	/// <summary>
	/// The order matters: PrepareTarget may replace the target through ref before the cache lookup,
	/// so the key is the prepared target's UniqueID. The copy into preparedTarget is needed because
	/// a lambda cannot capture a ref parameter. Cached targets marked deleted or with a pending
	/// rename throw TargetModificationException until the project is saved and reloaded.
	/// </summary>
	protected EditableTarget GetOrCreateTarget(ref BuildTarget target, ParseMode mode)
	{
		PrepareTarget(ref target, mode);

		if (IsRefreshing)
			throw new Exception("The CMake project is currently being refreshed and cannot be edited");

		BuildTarget preparedTarget = target;
		EditableTarget editable = _EditableTargets.GetOrInsert(target.UniqueID, id => new EditableTarget(preparedTarget, GetTargetName(preparedTarget), Project.BuildHostSettings));

		if (editable.IsDeleted)
			throw new TargetModificationException("Cannot modify a target that is queued for deletion.");

		if (editable.PendingRename != null)
			throw new TargetModificationException("Cannot modify a target that has unsaved name changes.");

		if (target.Locations == null)
			CMakeProject.ShowCMakeSourceLocationWarning();

		// Properties are assigned only after InstantiateProperties succeeds, so a failed attempt
		// leaves them unset and the next call retries.
		if (editable.Properties?.IsInitialized() != true)
			InstantiateProperties(editable);
		return editable;
	}

	protected virtual bool IsTargetLocked(BuildTarget target)
	{
		return false;
	}

	/// <summary>
	/// Resolves the target in Sources mode and returns its target.sources property through sources;
	/// throws when the type definition provides none.
	/// </summary>
	protected EditableTarget GetSourcesProperty(ref BuildTarget target, out CMakeProperty sources)
	{
		EditableTarget editable = GetOrCreateTarget(ref target, ParseMode.Sources);
		sources = editable.Properties?.GetProperty("target.sources", true) as CMakeProperty;
		if (sources == null)
			throw new Exception("Could not locate the 'target.sources' property for " + target.Info.name + ". Please check the target definition.");

		return editable;
	}

	/// <summary>
	/// Hook for derived managers to adjust or replace the target for the given parse mode before
	/// use; the base does nothing.
	/// </summary>
	public virtual void PrepareTarget(ref BuildTarget target, ParseMode mode)
	{ }

	/// <summary>
	/// Adds files to target.sources, skipping ones already present, and records them as existing so
	/// a repeated add before reload is also skipped.
	/// </summary>
	public virtual void AddSourceFiles(BuildTarget target, TargetSourceFile[] files, FileCreationSettings createSettings, VirtualSourceFolder referenceFolder)
	{
		CMakeProperty sourcesProperty;
		EditableTarget editable = GetSourcesProperty(ref target, out sourcesProperty);

		List<RelativeFileReference> newReferences = new List<RelativeFileReference>();
		SourceFileMapper mapper = new SourceFileMapper(target, sourcesProperty);
		newReferences.AddRange(files.Select(f => new RelativeFileReference(f.RelativePath)));
		// Removes duplicates in place; i-- keeps the index on the element that moved into the
		// removed slot. A file is a duplicate when the mapper finds it among the target's current
		// sources or when it was added earlier in this editing session.
		for (int i = 0; i < newReferences.Count; i++)
		{
			if (mapper.ContainsSource(newReferences[i].ToString()) || editable.ExistingFiles.Contains(newReferences[i].ToString()))
				newReferences.RemoveAt(i--);
		}

		if (newReferences.Count == 0)
		{
			UserMessages.ShowInfo("All selected sources are already added to the target", new object[0]);
			return;
		}

		using (editable.Properties.BeginEdit())
			foreach (var rr in newReferences)
				if (!ProjectBase.IsHeaderFile(rr.FileName) || Project.CMakeModeSettings.DefaultHeaderDiscoveryMode == CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None)
					sourcesProperty.Insert(null, ParseState.Root, mapper.MapSourcePath(rr));

		editable.ExistingFiles.AddRange(newReferences.Select(f => f.ToString()));

		if (referenceFolder != null)
			foreach (var r in files)
				referenceFolder.Files.Add(r.RelativePath);
		Project.OnDeactivated();
	}

	/// <summary>
	/// Renames a source when newName is non-empty, otherwise removes it, updating the matching
	/// token in target.sources and recording the change in FileChanges so ResolveTargetReferences
	/// can reapply it after a reload. Only one change per file is allowed before saving.
	/// </summary>
	public FileOperationResult RenameOrRemoveSource(BuildTarget target, ProjectTreeBase<CMakeProject, ProjectIcons.ImageIndex, BuildTarget>.FileNode file, string newName)
	{
		string origFile = file.RelativePath;
		CMakeProperty sourcesProperty;
		EditableTarget editable = GetSourcesProperty(ref target, out sourcesProperty);
		if (editable.FileChanges.ContainsKey(origFile) || editable.RenamedFiles.Contains(origFile))
			throw new Exception(origFile + " was already renamed or deleted. Please save the project before modifying it further.");

		// Matching first tries the exact token text, then falls back to the file name alone; more
		// than one match at either stage throws, because the right token cannot be chosen.
		CMakePropertyToken[] matchingExactly = sourcesProperty.Tokens.ArrayWhere(p => p.Value == origFile);
		if (matchingExactly.Length > 1)
			throw new Exception(string.Format("Found {0} files matching {1}. Automatic deletion/rename is not possible.", matchingExactly.Length, origFile));
		if (matchingExactly.Length == 0)
		{
			string fileName = UnixPath.GetFileName(origFile);
			matchingExactly = sourcesProperty.Tokens.ArrayWhere(p => UnixPath.GetFileName(p.Value) == fileName);
		}
		if (matchingExactly.Length > 1)
			throw new Exception("Unable to uniquely identify " + origFile + " inside the source file list for " + target.Info.name + ". Automatic deletion/rename is not possible.");
		// No match is tolerated only for headers when header discovery is active, since such
		// headers are not listed explicitly; the operation then proceeds without touching the
		// CMake text.
		if (matchingExactly.Length == 0)
		{
			if (!ProjectBase.IsHeaderFile(origFile) || Project.CMakeModeSettings.DefaultHeaderDiscoveryMode == CMakeBuildSubsystemSettings.TargetHeaderDiscoveryMode.None)
				throw new Exception(origFile + " is not explicitly referenced in the CMakeLists.txt and cannot be removed");
		}

		VirtualSourceFolder referenceFolder;
		if (Project.TryGetVirtualFolderForSourceFileOperations(target, out referenceFolder, false) && referenceFolder != null)
			referenceFolder.RemoveOrRenameAllReferencesToFileRecursively(file.RelativePath, newName);

		FileOperationResult ret;
		if (!string.IsNullOrEmpty(newName))
		{
			RelativeFileReference renamedFile = new RelativeFileReference(origFile);
			renamedFile.FileName = newName;
			ret = new FileOperationResult { OldFile = Project.ResolvePath(target.Directory + "/" + origFile), NewFile = Project.ResolvePath(target.Directory + "/" + renamedFile) };
			// A filesystem rename or delete operation is attached only for local projects; remote
			// projects get a result without one.
			if (((ProjectBase)Project).RemoteSettings == null)
				ret.Operation = Project.CreateRenameOperation(ret.OldFile.FullPath, ret.NewFile.FullPath);

			if (matchingExactly.Length != 0)
			{
				// Only the file name part of the token is replaced, so the token keeps its own
				// directory form: token "${DIR}/a.c" renamed to b.c becomes "${DIR}/b.c".
				RelativeFileReference renamedToken = new RelativeFileReference(matchingExactly[0].Value);
				renamedToken.FileName = newName;
				matchingExactly[0].Value = renamedToken.ToString();
			}

			editable.FileChanges.GetOrInsertNew(origFile).NewPath = renamedFile.ToString();
			file.Rename(renamedFile.ToString());
			editable.RenamedFiles.Add(renamedFile.ToString());
			return ret;
		}

		ret = new FileOperationResult { OldFile = Project.ResolvePath(target.Directory + "/" + origFile), NewFile = default(ProjectPath) };
		if (((ProjectBase)Project).RemoteSettings == null)
			ret.Operation = Project.CreateFileOperation(FileOperationKind.Delete, new string[] { ret.OldFile.FullPath });

		if (matchingExactly.Length != 0 && !sourcesProperty.Remove(matchingExactly[0]))
			throw new Exception("Failed to delete the matching source file reference");

		// A null NewPath records a deletion; ResolveTargetReferences then drops the file from the
		// reloaded target.
		editable.FileChanges.GetOrInsertNew(origFile).NewPath = null;
		Project.OnDeactivated();
		return ret;
	}

	/// <summary>
	/// Creates a source file plus a CMake statement in directory's CMakeLists.txt, first creating
	/// or hooking up that list file when CMake does not read it yet.
	/// </summary>
	public void AddNewSourceFile(ProjectPath directory, string name, string cmakeTemplate, string sourceContents)
	{
		ProjectPath listFile = directory.Combine(CMakeListsFileName);
		StringComparer comparer;
		// Windows-style paths compare case-insensitively, others case-sensitively, so lookups in
		// knownFiles follow the host file system.
		if (listFile.Style == PathStyle.Windows)
			comparer = StringComparer.InvariantCultureIgnoreCase;
		else
			comparer = StringComparer.InvariantCulture;

		var knownFiles = Project.ChildFileNodes.ToOverridingDictionary(n => UnixPath.NormalizePath(n.FullPath), comparer);
		if (!knownFiles.ContainsKey(listFile.Path))
		{
			bool exists = Project.FileExists(listFile);
			ProjectPath parentList = default(ProjectPath);
			ProjectPath root = Project.RootDirectory;
			// Walks up the parents of directory until it leaves the project root, picking the
			// nearest CMakeLists.txt that CMake already reads; if none is found, the root
			// CMakeLists.txt is used and must itself be known.
			for (ProjectPath dir = directory.GetParent(); dir.IsWithin(root); dir = dir.GetParent())
			{
				ProjectPath candidate = dir.Combine(CMakeListsFileName);
				if (knownFiles.ContainsKey(candidate.Path))
				{
					parentList = candidate;
					break;
				}
			}

			if (!parentList.IsValid)
				parentList = root.Combine(CMakeListsFileName);

			if (!knownFiles.ContainsKey(parentList.Path))
				throw new Exception(parentList.Path + " is not read by CMake. Please check your settings.");

			string question;
			if (exists)
				question = listFile.Path + " is not referenced from the current CMakeLists.txt files. Do you want to reference it from " + parentList.Path + "?";
			else
				question = listFile.Path + " does not exist. Do you want to create it and reference it from " + parentList.Path + "?";

			if (!UserMessages.AskYesNo(question, new object[0]))
				throw new OperationCanceledException();

			if (!exists)
				Project.CreateFile(directory, CMakeListsFileName, "", false, true);

			EditableFile parentEdit = ((ProjectBase)Project).FileEditor.OpenFile(parentList.ToFileReference(), false);
			// The add_subdirectory path is relative to the parent list file's directory, e.g.
			// parent "proj" and directory "proj/lib/x" give "add_subdirectory(lib/x)".
			string relativePath = UnixPath.SafeMakeRelativePath(parentList.GetParent().Path, directory.Path, true);
			parentEdit.AppendLines(new string[] { "", "add_subdirectory(" + relativePath + ")" });
		}

		// The source extension is always .cpp: name "Widget.h" creates "Widget.cpp". The template
		// receives the original name as {0} and the source file name as {1}.
		string sourceName = UnixPath.GetFileNameWithoutExtension(name) + ".cpp";
		Project.CreateFile(directory, sourceName, sourceContents, false, true);
		((ProjectBase)Project).FileEditor.OpenFile(listFile.ToFileReference(), false).AppendLines(new string[] { "", string.Format(cmakeTemplate, name, sourceName) });
		((ProjectBase)Project).FileEditor.ScheduleReload(null);
	}

	/// <summary>
	/// Deletes the target's declaration statement, all statements produced from the type's
	/// related-statement templates and every token in other targets' reference properties equal to
	/// the target name, after optional confirmation.
	/// </summary>
	public void RemoveTarget(BuildTarget target, bool askConfirmation = true)
	{
		EditableTarget editable = GetOrCreateTarget(ref target, ParseMode.TargetStructure);
		PropertyModel properties = editable.Properties;
		var nameProperty = properties.GetProperty("target.name", false) as CMakeValueProperty;
		if (nameProperty == null)
			throw new Exception("Failed to locate the name declaration for " + target.Info?.name);

		CMakeStatementList declaration = (properties.GetProperty("target.decl", false) as CMakeStatementListProperty)?.Value;
		// Exactly one declaration statement is required; zero or several would make it unclear
		// which one to delete.
		if (declaration == null || declaration.Statements?.Length != 1)
			throw new Exception("Unable to uniquely identify the primary statement belonging to " + target.Info?.name);

		string targetName = nameProperty.Value;
		using (properties.BeginEdit())
		{
			HashSet<CMakeStatementRef> relatedStatements = new HashSet<CMakeStatementRef>();
			List<KeyValuePair<CMakeProperty, CMakePropertyToken>> references = new List<KeyValuePair<CMakeProperty, CMakePropertyToken>>();
			StatementTemplate[] templates = editable.TypeDefinition?.Settings.RelatedStatements ?? new StatementTemplate[0];

			// A template that fails to instantiate is logged and skipped, so removal continues
			// with whatever related statements could be found.
			foreach (var template in templates)
			{
				try
				{
					if (editable.StatementDescriptors.Instantiate(template, _BuildVariables, editable.ParseContext, null) is CMakeStatementList statements)
						foreach (var statement in statements.Statements)
							relatedStatements.Add(statement);
				}
				catch (Exception ex)
				{
					Log.Instance.Report(ex, "failed to update target references");
				}
			}

			// Scans every other target's reference properties; ToArray snapshots the tokens so
			// later removal does not disturb the collection. Failures on one target are logged and
			// do not stop the scan.
			foreach (var otherTarget in Project.TargetNodes.Select(n => n.Target).Where(t => !ReferenceEquals(t, target)))
			{
				try
				{
					foreach (var prop in GetTargetReferences(otherTarget).Properties.EnsureNotNull())
						foreach (var tok in prop.Tokens.ToArray())
							if (tok.Value == targetName)
								references.Add(new KeyValuePair<CMakeProperty, CMakePropertyToken>(prop, tok));
				}
				catch (Exception ex)
				{
					Log.Instance.Report(ex, "failed to update target references for " + otherTarget.Info?.name);
				}
			}

			// The related statement count shown is increased by one to include the declaration
			// itself.
			if (askConfirmation && !UserMessages.AskYesNo(string.Format("{0} will be removed from project.\n{1} statements related to this target and {2} references from other targets will be removed.\nContinue?", targetName, relatedStatements.Count + 1, references.Count), new object[0]))
				throw new OperationCanceledException();

			// Marked deleted before any text changes, so GetOrCreateTarget rejects further edits
			// to this target until the project is saved.
			editable.IsDeleted = true;
			declaration.Statements[0].Delete();
			foreach (var statement in relatedStatements)
				statement.Delete();
			foreach (var reference in references)
				reference.Key.Remove(reference.Value);
		}

		((ProjectBase)Project).FileEditor.ScheduleReload(null);
	}

	/// <summary>
	/// Collects the target's properties named by its type definition's ReferenceProperties,
	/// skipping names that do not resolve. When the type lists none or the target has no
	/// properties, the default set with null Properties is returned, which callers handle through
	/// EnsureNotNull or IsNullOrEmpty.
	/// </summary>
	public TargetReferenceSet GetTargetReferences(BuildTarget target)
	{
		EditableTarget editable = GetOrCreateTarget(ref target, ParseMode.SettingReferences);

		string[] propertyNames = editable.TypeDefinition?.Settings.ReferenceProperties;
		if (propertyNames == null || editable.Properties == null)
			return default(TargetReferenceSet);

		List<CMakeProperty> ret = new List<CMakeProperty>();
		foreach (var name in editable.TypeDefinition.Settings.ReferenceProperties)
		{
			if (editable.Properties.GetProperty(name, false) is CMakeProperty prop)
				ret.Add(prop);
		}

		return new TargetReferenceSet { Target = target, Properties = ret.ToArray() };
	}

	/// <summary>
	/// Rewrites the name argument of each related statement and every matching reference token in
	/// other targets, then the name itself.
	/// </summary>
	public void RenameTarget(BuildTarget target, string newName)
	{
		EditableTarget editable = GetOrCreateTarget(ref target, ParseMode.TargetStructure);
		PropertyModel properties = editable.Properties;
		var nameProperty = properties.GetProperty("target.name", false) as CMakeValueProperty;
		if (nameProperty == null)
			throw new Exception("Failed to locate the name declaration for " + target.Info?.name);

		string oldReference = nameProperty.Value;

		using (properties.BeginEdit())
		{
			StatementTemplate[] templates = editable.TypeDefinition?.Settings.RelatedStatements ?? new StatementTemplate[0];
			foreach (var template in templates)
			{
				try
				{
					if (editable.StatementDescriptors.Instantiate(template, _BuildVariables, editable.ParseContext, null) is CMakeStatementList statements)
						foreach (var statement in statements.Statements)
						{
							var argument = statement.GetNameArgument();
							if (argument?.Value == oldReference)
								argument.Value = newName;
						}
				}
				catch (Exception ex)
				{
					Log.Instance.Report(ex, "failed to update target references");
				}
			}

			foreach (var otherTarget in Project.TargetNodes.Select(n => n.Target).Where(t => !ReferenceEquals(t, target)))
			{
				try
				{
					foreach (var prop in GetTargetReferences(otherTarget).Properties.EnsureNotNull())
						foreach (var tok in prop.Tokens)
							if (tok.Value == oldReference)
								tok.Value = newName;
				}
				catch (Exception ex)
				{
					Log.Instance.Report(ex, "failed to update target references for " + otherTarget.Info?.name);
				}
			}
		}

		nameProperty.Value = newName;
		// The target's statement position is recorded so that, after the reload,
		// ResolveTargetReferences can find the target now declared at that position and map the
		// old target to it in virtual folders.
		_PendingRename = new PendingTargetRename() { Location = new TargetLocationKey(editable.ParseContext.Location.Position), NewName = newName, Target = target };
		((ProjectBase)Project).FileEditor.ScheduleReload(null);
	}

	/// <summary>
	/// Falls back to the code model name when the name property is missing or empty of value.
	/// </summary>
	public string GetTargetDisplayName(BuildTarget target)
	{
		return (GetOrCreateTarget(ref target, ParseMode.TargetName).Properties?.GetProperty("target.name", true) as CMakeValueProperty)?.Value ?? target.Info.name;
	}

	/// <summary>
	/// Builds a reference list for a dialog and writes the user's choices back to the target's
	/// reference properties and edit settings.
	/// </summary>
	public void EditTargetReferences(BuildTarget target)
	{
		Dictionary<string, EditableTargetReference> allRefs = new Dictionary<string, EditableTargetReference>();
		// Later assignments override earlier ones by name: every other target starts unselected
		// and editable, link dependencies become selected and read-only, and existing reference
		// tokens replace both while inheriting type, hint and target from the entry they replace.
		foreach (var t in Project.TargetNodes.Select(n => n.Target))
			if (!ReferenceEquals(t, target))
				allRefs[t.Info.name] = new EditableTargetReference(t) { IsEditable = true };

		foreach (var dependency in (target.LinkInfo?.Dependencies).EnsureNotNull())
		{
			if (dependency.Target != null)
				allRefs[dependency.Target.Info.name] = new EditableTargetReference(dependency.Target) { IsSelected = true, IsEditable = false };
		}

		EditableTarget editable = GetOrCreateTarget(ref target, ParseMode.SettingReferences);
		TargetEditSettings settings = FindEditSettings(target) ?? throw new Exception("Could not get editable settings object for target");
		TargetReferenceSet references = GetTargetReferences(target);
		if (references.Properties.IsNullOrEmpty())
			throw new Exception(target.Info?.name + " does not define a list of properties containing references to other targets");

		foreach (var prop in references.Properties)
			foreach (var tok in prop.Tokens)
				allRefs[tok.Value] = new EditableTargetReference(prop, tok, allRefs.GetOrDefault(tok.Value));

		// Executables are hidden because they cannot be referenced, and empty names are dropped;
		// the list is sorted by name for display.
		EditableTargetReference[] items = allRefs.Values.Where(c => c.TargetType != "EXECUTABLE" && c.Name != "").OrderBy(c => c.Name).ToArray();
		if (GuiServices.ShowModal(new ManageReferencesWindow() { DataContext = items }) == true)
		{
			using (editable.Properties.BeginEdit())
			{
				foreach (var l in items)
				{
					// Unticking an existing token clears its value, which removes it, and records
					// the removed dependency when the token maps to a known target. Ticking a
					// target without a token inserts its name into the first reference property.
					if (l.Token != null && !l.IsSelected)
					{
						if (l.Target != null)
							settings.RemovedDependencies.Add(l.Target.ReferenceID);
						settings.Dependencies.Remove(l.Name);
						l.Token.Value = null;
					}
					else if (l.Token == null && l.Target != null && l.IsSelected)
					{
						references.Properties[0].Insert(null, ParseState.Root, l.Name);
						settings.Dependencies[l.Name] = new TargetDependency() { PathOnDisk = l.Target.Info.nameOnDisk, Target = l.Target, Owner = target };
					}
				}
			}

			Project.RequestReload(false);
		}
	}

	/// <summary>
	/// True when no targets are cached, i.e. nothing has been edited since the last refresh.
	/// </summary>
	public bool IsEmpty => _EditableTargets.Count == 0;

	protected virtual void ClearTargets()
	{
		_EditableTargets.Clear();
	}

	public void EndRefresh()
	{
		if (IsRefreshing)
		{
			IsRefreshing = false;
			ClearTargets();
		}
	}

	/// <summary>
	/// Classifies the freshly loaded model, then replays unsaved edits onto it: a pending target
	/// rename yields a replacer for virtual folders, and pending file renames or deletions are
	/// applied to each target's source groups and source list.
	/// </summary>
	public virtual VirtualFolderItemReplacer ResolveTargetReferences(CMakeCodeModel model, out TargetSettingsOverride overrides)
	{
		overrides = null;
		VirtualFolderItemReplacer replacer = null;
		LoadTargetDefinitions(model);
		if (!IsEmpty || _PendingRename != null)
		{
			foreach (BuildTarget target in model.Targets)
			{
				if (_PendingRename != null)
				{
					TargetTypeInfo typeInfo = target.TypeInfo;
					if (typeInfo != null)
					{
						TargetLocationKey key = new TargetLocationKey(typeInfo.Location.Position);
						// Matching uses the declaration position: the target found at the renamed
						// statement's position but with a different UniqueID is the renamed
						// target.
						if (key.Equals(_PendingRename.Location) && _PendingRename.Target.UniqueID != target.UniqueID)
							replacer = new VirtualFolderItemReplacer() { OldTarget = _PendingRename.Target, NewTarget = target };
					}
				}

				TargetEditSettings settings = FindEditSettings(target);
				if (settings != null)
				{
					foreach (var entry in target.SourceGroups.Entries.EnsureNotNull())
					{
						if (entry.File != null)
						{
							PendingFileRename change = settings.FileChanges.GetOrDefault(entry.File.Path);
							if (change != null)
								entry.File = entry.File.Root.Combine(change.NewPath);
						}
					}

					if (target.SourceFiles != null && settings.FileChanges.Count > 0)
					{
						List<TargetSourceFile> updatedFiles = new List<TargetSourceFile>();
						foreach (var file in target.SourceFiles)
						{
							PendingFileRename change;
							// A file with a recorded change is replaced by its new path, or
							// dropped when the change is a deletion; files without a change are
							// kept as they are.
							if (settings.FileChanges.TryGetValue(file.RelativePath, out change))
							{
								if (change != null && change.NewPath != null)
									updatedFiles.Add(new TargetSourceFile(file.Kind, change.NewPath));
							}
							else
								updatedFiles.Add(file);
						}
						target.SourceFiles = updatedFiles.ToArray();
					}
				}
			}
		}
		return replacer;
	}

	/// <summary>
	/// Definitions are cached and rebuilt only when the custom definition directory setting
	/// changes. A custom directory, resolved relative to the project file, is layered over the base
	/// set; load errors are logged and the base set is kept. Classification runs on every call.
	/// </summary>
	void LoadTargetDefinitions(CMakeCodeModel model)
	{
		if (_TargetDefinition == null || _TargetDefinitionDirectory != Project.CMakeModeSettings.CustomTargetDefinitionDirectory)
		{
			_TargetDefinitionDirectory = Project.CMakeModeSettings.CustomTargetDefinitionDirectory;
			TargetDefinitionSet definitions = GetBaseDefinitions();
			try
			{
				if (!string.IsNullOrEmpty(Project.CMakeModeSettings.CustomTargetDefinitionDirectory))
				{
					string customDir = Path.Combine(Path.GetDirectoryName(Project.ProjectFilePath), Project.TranslatePath(Project.CMakeModeSettings.CustomTargetDefinitionDirectory));
					if (Directory.Exists(customDir))
						definitions = new TargetDefinitionSet(customDir, definitions);
				}
			}
			catch (Exception ex)
			{
				Log.Instance.Report(ex, "failed to load target defnitions");
			}
			_TargetDefinition = definitions;
		}

		TargetClassifier.Classify(model, _TargetDefinition);
	}

	public BuildVariable GetBuildVariable(string name)
	{
		return _BuildVariables.Get(name);
	}

	/// <summary>
	/// The statement location comes from the target's first listed location unless the type info
	/// has a valid location, which takes priority. The base name is the type's default name or the
	/// target name, replaced by the first capture group of the type's name regex when it matches.
	/// </summary>
	TargetParseContext CreateParseContext(BuildTarget target, out TargetTypeDefinition typeDefinition)
	{
		TargetTypeInfo typeInfo = target.TypeInfo;
		string statementName = GetTargetName(target);
		typeDefinition = typeInfo?.TypeDefinition;

		StatementLocation location;
		if (target.Locations == null)
			location = default(StatementLocation);
		else
			location = target.Locations.FirstOrDefault().GetLocation();

		if (typeInfo != null && typeInfo.Location.IsValid)
			location = typeInfo.Location;

		string baseName = typeDefinition?.Settings.DefaultName ?? target.Info.name;
		Match match = typeDefinition?.Settings.NameRegex?.Match(target.Info.name ?? "");
		if (match != null && match.Success)
			baseName = match.Groups[1].Value;

		StatementLocation[] alternativeLocations = typeInfo?.Matches?.ArraySelect(m => m.Location);
		return new TargetParseContext(baseName, target.Locations, location, alternativeLocations, Project.BuildHostSettings, statementName);
	}

	/// <summary>
	/// Builds statement and property descriptors for the target's tags and creates the structured
	/// property model. Each step throws on a null result, and the editable is only updated at the
	/// end, so a failure leaves it uninitialized.
	/// </summary>
	void InstantiateProperties(EditableTarget editable)
	{
		BuildTarget target = editable.Target;
		TargetTypeDefinition typeDefinition;
		TargetParseContext context = CreateParseContext(target, out typeDefinition);
		if (typeDefinition == null)
			throw new Exception("Failed to locate target type definition for " + target.Info?.name);

		HashSet<string> tags = GetTargetTags(target);
		var statementDescriptors = typeDefinition.GetStatementDescriptors(tags, true) ?? throw new Exception("Failed to load statement descriptors for " + target.Info?.name);
		var propertyDescriptors = typeDefinition.GetPropertyDescriptors(tags, null) ?? throw new Exception("Failed to load property descriptors for " + target.Info?.name);
		var properties = propertyDescriptors.CreateModel<StatementDescriptor, StatementContext>(context, _BuildVariables, null, statementDescriptors, ModelCreationMode.Default) ?? throw new Exception("Failed to instantiate structured properties for " + target.Info?.name);

		Log.Instance.Trace("Created property list for " + target.Info?.name + " using " + statementDescriptors.Rules.FirstOrDefault().FileName + " and " + propertyDescriptors.Rules.FirstOrDefault().FileName);

		InitializeLocatedProperties(properties.Items.EnsureNotNull().Concat(statementDescriptors.Items));

		editable.TypeDefinition = typeDefinition;
		editable.Properties = properties;
		editable.ParseContext = context;
		editable.StatementDescriptors = statementDescriptors;
	}

	/// <summary>
	/// Known target types add their own tag; any other type gets only the "GCC" tag, which is
	/// always added.
	/// </summary>
	static HashSet<string> GetTargetTags(BuildTarget target)
	{
		HashSet<string> tags = new HashSet<string>();
		switch (target.Info?.type)
		{
			case "EXECUTABLE":
				tags.Add("EXECUTABLE");
				break;
			case "STATIC_LIBRARY":
				tags.Add("STATIC_LIBRARY");
				break;
			case "SHARED_LIBRARY":
				tags.Add("SHARED_LIBRARY");
				break;
		}
		tags.Add("GCC");
		return tags;
	}

	public void OnTargetChanged(BuildTarget target)
	{
	}

	public void Dispose()
	{
		_BuildVariables.Dispose();
	}

	/// <summary>
	/// Without a source file the cached target properties are returned. With one, a new model built
	/// with the extra SINGLE_FILE tag is created on each call, or null when the type definition has
	/// no single-file settings.
	/// </summary>
	protected override PropertyModel GetSourceProperties(SettingsTarget<BuildTarget> item, TargetSourceFile sourceFile)
	{
		BuildTarget target = item.Target;
		EditableTarget editable = GetOrCreateTarget(ref target, ParseMode.Editable);
		if (editable == null)
			return null;

		if (sourceFile != null)
		{
			string singleFileSettings = editable.TypeDefinition?.Settings.SingleFileSettings;
			if (singleFileSettings == null)
				return null;

			TargetTypeDefinition typeDefinition = editable.TypeDefinition;
			HashSet<string> tags = GetTargetTags(target);
			tags.Add("SINGLE_FILE");
			var statementDescriptors = typeDefinition.GetStatementDescriptors(tags, true) ?? throw new Exception("Failed to load statement descriptors for " + sourceFile);
			var propertyDescriptors = typeDefinition.GetPropertyDescriptors(tags, sourceFile) ?? throw new Exception("Failed to load property descriptors for " + sourceFile);
			return propertyDescriptors.CreateModel<StatementDescriptor, StatementContext>(editable.ParseContext, _BuildVariables, sourceFile, statementDescriptors, ModelCreationMode.Default)
				?? throw new Exception("Failed to instantiate structured properties for " + sourceFile);
		}

		return editable.Properties;
	}

	/// <summary>
	/// Only prepares the target and reads descriptors from its type info, without creating an
	/// editable target; a null target yields null with a null typeInfo.
	/// </summary>
	protected override PropertyDescriptorSet GetPropertyDescriptors(SettingsTarget<BuildTarget> item, TargetSourceFile sourceFile, out TargetTypeInfo typeInfo)
	{
		BuildTarget target = item.Target;
		if (target == null)
		{
			typeInfo = null;
			return null;
		}

		PrepareTarget(ref target, ParseMode.ConfigurationSpecificFilter);
		typeInfo = target.TypeInfo;
		HashSet<string> tags = GetTargetTags(target);
		return typeInfo?.TypeDefinition?.GetPropertyDescriptors(tags, sourceFile);
	}

	public class PendingFileRename
	{
		/// <summary>
		/// Path the file was renamed to, or null when the file was removed.
		/// </summary>
		public string NewPath;
	}

	public partial class CMakeStatementEditor
	{
		public CMakeCommand Statement
		{
			get { return _Statement; }
			private set { _Statement = value; }
		}

		public CMakeStatementEditor(CMakeStatementSource source, CMakeFileContext context)
		{
			_Context = context;
			_Source = source;
			Reparse();
		}

		/// <summary>
		/// Out-of-range positions are clamped: the default int.MaxValue appends, and a negative
		/// position inserts at the front.
		/// </summary>
		public CMakeArgument AddStatement(string text, int position = int.MaxValue)
		{
			CMakeArgument argument = new CMakeArgument(text, true);
			if (position > Statement.Arguments.Count)
				Statement.Arguments.Add(argument);
			else
				Statement.Arguments.Insert(Math.Max(0, position), argument);
			return argument;
		}

		public IEnumerable<CMakeSyntaxNode> Statements
		{
			get { return Statement.Arguments; }
		}

		/// <summary>
		/// Removes every argument whose text equals text and returns how many were removed.
		/// </summary>
		public int RemoveStatements(string text)
		{
			return Statement.Arguments.RemoveAll(a => a.Text == text);
		}

		/// <summary>
		/// Writes the statement back through its source using the formatting detected by the first
		/// Reparse. Throws after Delete, since the source text is gone.
		/// </summary>
		public void Commit()
		{
			if (_IsDeleted)
				throw new Exception("The CMake statement has been deleted");
			CMakeWriter writer = new CMakeWriter(_Formatting);
			Statement.Format(writer);
			_Source.ReplaceText(writer.GetText());
		}

		public void Delete()
		{
			_IsDeleted = true;
			_Source.Remove(true);
		}

		/// <summary>
		/// Rereads the statement from its source lines and parses the first command. Formatting is
		/// inferred only once and kept across later reparses.
		/// </summary>
		public void Reparse()
		{
			string[] lines = _Source.ReadLines();
			CMakeCommand statement = CMakeParser.Parse(_Source.FileName, lines, _Source.Line).GetCommand(0);
			Statement = statement ?? throw new Exception(string.Format("Failed to reparse statement at {0}:{1}", _Source.FileName, _Source.Line));
			if (_Formatting == null)
			{
				try
				{
					if (ReferenceEquals(((CMakeSyntaxNode)Statement).Start.Line, Statement.End.Line))
						_Formatting = new CMakeFormatting();
					else
					{
						// For a multi-line statement, the formatting records how many arguments
						// start on the first line, the indent measured from the start line's
						// second content part, and the largest count of non-trivia arguments on
						// any continuation line. E.g. continuation lines with 3 and 2 arguments
						// give ArgumentsPerLine 3. Any failure here is ignored, leaving the
						// formatting as far as it was built.
						var argumentsByLine = Statement.Arguments.Where(a => !a.IsTrivia).GroupBy(a => a.Start.LineNumber);
						_Formatting = new CMakeFormatting()
						{
							FirstLineArguments = Statement.Arguments.Count(a => a.Start.LineNumber == ((CMakeSyntaxNode)Statement).Start.LineNumber),
							Indent = TextUtils.MeasureIndent(((CMakeSyntaxNode)Statement).Start.Line.Content.Parts[1].Text)
						};
						var continuationLines = argumentsByLine.Where(g => g.Key != ((CMakeSyntaxNode)Statement).Start.LineNumber).ToArray();
						if (continuationLines.Length != 0)
							_Formatting.ArgumentsPerLine = continuationLines.Max(g => g.Count());
					}
				}
				catch
				{
				}
			}
		}
	}

	public partial class TargetEditSettings
	{
		/// <summary>
		/// All collections start empty and non-null, so callers can add to them without checks.
		/// </summary>
		public TargetEditSettings()
		{
			ExistingFiles = new List<string>();
			FileChanges = new Dictionary<string, PendingFileRename>();
			RenamedFiles = new HashSet<string>();
			RemovedDependencies = new HashSet<string>();
			Dependencies = new Dictionary<string, TargetDependency>();
		}
	}

	protected partial class EditableTarget : TargetEditSettings
	{
		/// <summary>
		/// Properties and parse data are filled later by InstantiateProperties.
		/// </summary>
		public EditableTarget(BuildTarget target, string statementName, RemoteHostSettings hostSettings)
		{
			StatementName = statementName;
			HostSettings = hostSettings;
			Target = target;
		}
	}

	/// <summary>
	/// Thrown by GetOrCreateTarget when a target is queued for deletion or has an unsaved rename.
	/// </summary>
	public class TargetModificationException : Exception
	{
		/// <summary>
		/// The text is followed by a space, so messages end with a period and no trailing
		/// space.
		/// </summary>
		public TargetModificationException(string text) : base(text + " Please save your project first.")
		{
		}
	}

	private partial class SourceFileMapper
	{
		/// <summary>
		/// Learns how the list spells directories: for each source whose file name appears exactly
		/// once in the tokens, a differing directory maps the actual directory to the listed one,
		/// e.g. actual "src/a.c" listed as "code/a.c" maps "src" to "code". Errors are swallowed,
		/// leaving a partial map.
		/// </summary>
		public SourceFileMapper(BuildTarget target, CMakeProperty sources)
		{
			_KnownFiles = new HashSet<string>();
			_DirectoryMap = new Dictionary<string, string>();
			_ListedFilesByName = sources.Tokens.Select(t => t.Value).WhereNotNull().ToLookup(UnixPath.GetFileName);
			_Target = target;
			try
			{
				foreach (var file in target.AllSourceFiles)
				{
					_KnownFiles.Add(file.FullPath);
					string fileName = file.FileName;
					string[] listed = _ListedFilesByName[fileName].ToArray();
					if (listed.Length == 1)
					{
						string actualDir = UnixPath.GetDirectoryName(file.RelativePath.Replace('\\', '/'));
						string listedDir = UnixPath.GetDirectoryName(listed[0].Replace('\\', '/'));
						if (actualDir != listedDir)
							_DirectoryMap[actualDir] = listedDir;
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Compares against the normalized full paths of the target's sources, so relativePath is
		/// resolved under target.Directory first.
		/// </summary>
		public bool ContainsSource(string relativePath)
		{
			return _KnownFiles.Contains(UnixPath.NormalizePath(_Target.Directory + "/" + relativePath));
		}

		/// <summary>
		/// Looks up the file's directory in the map, then its parents, carrying the stripped
		/// directory names in rest. With "src" mapped to "code", "src/sub/b.c" becomes
		/// "code/sub/b.c". Without a match up to the root, the path is returned unchanged.
		/// </summary>
		public string MapSourcePath(RelativeFileReference file)
		{
			if (_DirectoryMap.Count != 0)
			{
				RelativeFileReference current = file;
				string rest = file.FileName;
				while (true)
				{
					string mappedDir;
					if (_DirectoryMap.TryGetValue(current.Directory ?? "", out mappedDir))
						return mappedDir + "/" + rest;
					if (string.IsNullOrEmpty(current.Directory))
						break;
					rest = UnixPath.GetFileName(current.Directory) + "/" + rest;
					current = current.GetParent();
				}
			}
			return file.ToString();
		}
	}

	public partial class EditableTargetReference : INotifyPropertyChanged
	{
		/// <summary>
		/// Entry for a target that is not yet referenced; the on-disk name, when present, is shown
		/// as a hint in parentheses.
		/// </summary>
		public EditableTargetReference(BuildTarget target)
		{
			Name = target.Info.name;
			Target = target;
			TargetType = target.Info.type;
			if (target.Info.nameOnDisk != null)
				PathHint = "(" + target.Info.nameOnDisk + ")";
		}

		/// <summary>
		/// Entry for an existing reference token, selected by default; linkedReference supplies the
		/// target details when the token names a known target, otherwise they stay null.
		/// </summary>
		public EditableTargetReference(CMakeProperty prop, CMakePropertyToken tok, EditableTargetReference linkedReference)
		{
			IsEditable = true;
			IsSelected = true;
			Name = tok.Value;
			Property = prop;
			Token = tok;
			TargetType = linkedReference?.TargetType;
			PathHint = linkedReference?.PathHint;
			Target = linkedReference?.Target;
		}

		/// <summary>
		/// Raises PropertyChanged on every set, so the dialog's bindings update.
		/// </summary>
		public bool IsSelected
		{
			get { return _IsSelected; }
			set
			{
				_IsSelected = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public override string ToString()
		{
			return Name;
		}
	}

	private class PendingTargetRename
	{
		public TargetLocationKey Location;
		public string NewName;
		public BuildTarget Target;
	}

	public partial class VirtualFolderItemReplacer
	{
		/// <summary>
		/// Recursively replaces the old target's item with the new one's in every folder and
		/// subfolder, at the first position it occurs in each folder, and returns whether any
		/// replacement was made.
		/// </summary>
		public bool ReplaceItemInFolders(IEnumerable<CMakeBuildSubsystemSettings.VirtualProjectItemFolder> folders)
		{
			bool replaced = false;
			foreach (var folder in folders)
			{
				int index = folder.Contents.IndexOf(OldTarget.VirtualFolderItem);
				if (index != -1)
				{
					folder.Contents[index] = NewTarget.VirtualFolderItem;
					replaced = true;
				}
				replaced |= ReplaceItemInFolders(folder.Subfolders);
			}
			return replaced;
		}
	}
}
