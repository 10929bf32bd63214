/*
 * Provides project-tree behaviour for a Vitis workspace: it builds and caches per-target property
 * stores and carries out the add, delete, library-reference and resource-folder actions.
 * GetOrCreateProperties keys a cache by target path and rebuilds an entry only when its store is
 * missing or invalid. EditLibraryReferences reads and writes the linker path and library lists
 * through that store. Add and delete actions run through the workspace's query messenger and Vitis
 * tool, ask for confirmation first, and then request a background regeneration of property files.
 * Deleting a platform, domain or system removes the apps it contains before the container itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MeldeTia.Tools;
using Dravidor.GUI.WPF.FilesAndLists;
using Dravidor.PropertyEngine;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisTypes;

internal class VitisWorkspaceNodeHandler : TargetNodeProviderBase<ParsedVitisWorkspace.ParsedTarget, TargetPropertySet>, IVitisActionHandler
{
	/// <summary>
	/// Keyed by the target's full path; entries start empty and are filled lazily by
	/// GetOrCreateProperties.
	/// </summary>
	readonly Dictionary<string, CachedTargetProperties> myCachedProjects = new Dictionary<string, CachedTargetProperties>();

	public ProjectNodeItem GetNodeByName(string name)
	{
		return null;
	}

	protected override PropertyBuildResult LoadPropertyDefinitions(NodeContext<ParsedVitisWorkspace.ParsedTarget> c, ActionOptions receiver, out TargetPropertySet rt)
	{
		// Every target, whatever its kind, is described by the same app.prop rules file.
		return CreatePropertyFile(c, receiver, new string[] { "VITIS" }, "Rules\\PropertyEngine\\xilinx\\app.prop", out rt);
	}

	protected string GetTargetPath(ParsedVitisWorkspace.ParsedTarget target)
	{
		// A null target yields a null path instead of throwing.
		return target?.FullPath;
	}

	protected override PropertyStore GetOrCreateProperties(NodeContext<ParsedVitisWorkspace.ParsedTarget> c, ActionOptions receiver)
	{
		// Only calls without a receiver get a store; EditLibraryReferences relies on this by
		// passing null.
		if (receiver != null)
			return null;
		var target = c.Item;
		var entry = myCachedProjects.GetOrInsertNew(GetTargetPath(target));
		// The `!= true` test treats both a missing store and one that reports itself invalid as
		// needing a rebuild.
		if (entry.Properties?.IsValid() != true)
		{
			var prf = LoadPropertyDefinitions(c, receiver, out var rt);
			var backtrace = new TargetBacktraceEntry() { RawFilePath = myWorkspaceProject.WorkspaceFilePath, LineNumber = 0, StatementName = (target as ParsedVitisWorkspace.ParsedApp)?.Name };
			// A failed instantiation throws, so a null store is never cached.
			entry.Properties = prf.CreateProjectTreeAndWorkspace<ResolvedProperties, ResolvedProperties.ResolvedPropertiesFactory>(new PropertyInstantiationRequest() { OriginalValues = new[] { backtrace }, CompleteValues = new BacktraceContext() { OriginalValue = backtrace, CanBeOverriden = true }, BaseDirectoryOverride = target.BaseDirectory }, CachedBSPDescriptions, null, myProjectPropertiesObject, this, PropertyParseOptions.Default)
				?? throw new Exception("Failed to instantiate structured properties for " + target.FullPath);
		}
		return entry.Properties;
	}

	public bool CanAddItemTo(IWorkspaceNode item)
	{
		// The workspace root, platforms and system nodes accept new items; the dialog decides
		// which kind is created.
		if (item is ParsedVitisWorkspace || item is ParsedVitisWorkspace.ParsedPlatform)
			return true;
		if (item is SystemNode)
			return true;
		return false;
	}

	public void AddNewItem(IWorkspaceNode parent)
	{
		var ws = myWorkspaceProject.Workspace ?? throw new Exception("Missing workspace object");
		myWorkspaceProject.SaveAndUpdate();
		var newItem = GenericOKCancelWindow.Run<NewXilinxItemContext>(new AddNewXilinxItemControl(myWorkspaceProject, parent), null);
		// A type not handled below does nothing, but regeneration still runs afterwards.
		switch (newItem.Type)
		{
			case NewXilinxItemType.Platform:
				PlatformOperations.CreatePlatform(myWorkspaceProject.QueryMessenger, ws.FullPath);
				break;
			case NewXilinxItemType.Domain:
				DomainOperations.CreateDomain(myWorkspaceProject.QueryMessenger, ws, newItem.Platform, newItem.System);
				break;
			case NewXilinxItemType.App:
			case NewXilinxItemType.StaticLibrary:
				// Apps and static libraries share one call; the last argument is true only for
				// StaticLibrary.
				AppOperations.CreateApp(myWorkspaceProject.QueryMessenger, ws, newItem.Platform, newItem.System, newItem.Type == NewXilinxItemType.StaticLibrary);
				break;
			case NewXilinxItemType.ExternalApp:
				myWorkspaceProject.ImportExternalApp(newItem.ELFFile, newItem.Platform, newItem.Domain);
				break;
		}
		myWorkspaceProject.TriggerBackgroundProjectRegeneration(ProjectRegenerationRequirement.PropertyFilesMustBeRegenerated);
	}

	public bool CanDeleteItem(IWorkspaceNode item)
	{
		if (item is ParsedVitisWorkspace.ParsedPlatform || item is ParsedVitisWorkspace.Domain)
			return true;
		var dg = item as ParsedVitisWorkspace.DomainGroup;
		if (dg != null)
		{
			// A group is deletable only when it holds exactly one domain; a null Domains list
			// gives null, which is not 1, so the result is false.
			if (dg.Domains?.Count == 1)
				return true;
		}
		if (item is ParsedVitisWorkspace.ParsedApp || item is SystemNode)
			return true;
		return false;
	}

	public void DeleteItem(IWorkspaceNode item)
	{
		var q = myWorkspaceProject.QueryMessenger;
		var ws = myWorkspaceProject.Workspace ?? throw new Exception("Failed to get the workspace object");
		var dg = item as ParsedVitisWorkspace.DomainGroup;
		if (dg != null)
		{
			// This mirrors CanDeleteItem: the lone domain replaces its group, while a group with
			// several domains reaches NotSupportedException.
			if (dg.Domains?.Count == 1)
				item = dg.Domains[0];
		}
		if (item is ParsedVitisWorkspace.ParsedPlatform platform)
			DeletePlatform(q, ws, platform);
		else if (item is ParsedVitisWorkspace.Domain domain)
			DeleteDomain(q, ws, domain);
		else if (item is ParsedVitisWorkspace.ParsedApp app)
			DeleteApp(q, ws, app);
		else if (item is SystemNode comp)
			DeleteComponent(q, ws, comp);
		else
			throw new NotSupportedException();
		// Regeneration runs only when the deletion returns normally; a declined confirmation
		// throws OperationCanceledException and skips it.
		myWorkspaceProject.TriggerBackgroundProjectRegeneration(ProjectRegenerationRequirement.PropertyFilesMustBeRegenerated);
	}

	static void DeletePlatform(WorkspaceContext q, ParsedVitisWorkspace ws, ParsedVitisWorkspace.ParsedPlatform platform)
	{
		var platformDir = Path.GetDirectoryName(platform.PlatformFile);

		// Every existing system project is queried, and those the platform contains are kept, so
		// they can be listed in the confirmation and deleted afterwards.
		var applications = q.PerformQueryWithStatusWindow(receiver => {
			var result = new List<SystemProjectProperties>();
			foreach (var s in q.VitisTool.GetExistingProjectFiles())
			{
				var props = q.VitisTool.GetSystemProjectProperties(s);
				if (platform.ContainsProject(props))
					result.Add(props);
			}
			return result;
		}, "Analyzing workspace...", 500, "Querying apps...", "Querying systems...");

		if (applications.Count > 0)
		{
			StringBuilder sb = new StringBuilder("Deleting the '" + platform.Name + "' platform will delete the '" + platformDir + "' directory and the following systems/applications:\r\n");
			foreach (var i in applications)
			{
				sb.AppendLine("\t" + i.Name);
				// EnsureNotNull lets a system with no application list still be shown.
				foreach (var j in (i.Applications).EnsureNotNull())
					sb.AppendLine("\t\t" + j);
			}
			sb.AppendLine("The platform and projects will be physically deleted from the disk.");
			if (!ConfirmationDialog.DoYouWantTo(sb.ToString()))
				throw new OperationCanceledException();
		}
		else
		{
			if (!ConfirmationDialog.DoYouWantTo("Do you want to delete the " + platformDir + " directory?"))
				throw new OperationCanceledException();
		}
		q.PerformQueryWithStatusWindow(delegate (IProgressReporter receiver)
		{
			foreach (var s in applications)
			{
				foreach (var ap in s.Applications.EnsureNotNull())
					DeleteApp(q, ws, receiver, ap, false);
				DeleteComponent(q, ws, receiver, s.Name);
			}
			// Marks the application phase complete before the platform phase, matching the two
			// step texts passed below.
			receiver.ReportTaskCompletion(true);
			// Errors from removing the platform are swallowed, so the directory deletion below
			// still runs.
			try
			{
				q.DeletePlatform(platform.Name);
			}
			catch
			{
			}

			try
			{
				DirectoryRemover.DeleteDirectorySafely(platformDir);
			}
			catch
			{
			}

			return 0;
		}, "Deleting items", 500, "Removing applications...", "Removing platform...");
	}

	static void DeleteApp(WorkspaceContext q, ParsedVitisWorkspace ws, IProgressReporter n, string name, bool isLibrary)
	{
		// Tool failures are ignored so that the app's directory is still removed from disk.
		try
		{
			if (isLibrary)
				q.VitisTool.DeleteLibrary(name);
			else
				q.VitisTool.DeleteApplication(name);
		}
		catch (Exception)
		{
		}

		// The directory comes from the parsed workspace by name; SingleOrDefault throws if two
		// apps share that name.
		var appDir = ws.Apps.SingleOrDefault(a => a.Name == name)?.BaseDirectory;
		if (appDir != null && Directory.Exists(appDir))
		{
			n.AppendLogLine($"Deleting {appDir}...");
			try
			{
				DirectoryRemover.DeleteDirectorySafely(appDir);
			}
			catch
			{
			}
		}
	}

	static void DeleteComponent(WorkspaceContext q, ParsedVitisWorkspace ws, IProgressReporter n, string name)
	{
		// This call is not wrapped, so an exception from it stops the method before any directory
		// is touched.
		q.VitisTool.DeleteSwComponent(name);
		var projectFile = ws.Systems.SingleOrDefault(s => s.Name == name)?.ProjectFile;
		if (projectFile != null)
		{
			// The component's directory is the folder that holds its project file.
			var componentDir = Path.GetDirectoryName(projectFile);
			if (Directory.Exists(componentDir))
			{
				n.AppendLogLine($"Deleting {componentDir}...");
				try
				{
					DirectoryRemover.DeleteDirectorySafely(componentDir);
				}
				catch
				{
				}
			}
		}
	}

	static void DeleteDomain(WorkspaceContext q, ParsedVitisWorkspace ws, ParsedVitisWorkspace.Domain domain)
	{
		var platform = domain.ContainingPlatform ?? throw new Exception("Missing platform");
		var applications = q.PerformQueryWithStatusWindow(receiver =>
		{
			var result = new List<AppProjectProperties>();
			// Apps are kept only when both the platform contains them and their domain name
			// matches this domain.
			foreach ( var s in q.VitisTool.GetExistingApplications(null))
			{
				var props = q.VitisTool.GetAvailableApplicationProperties(s);
				if (platform.ContainsProject(props) && props.Domain == domain.Name)
					result.Add(props);
			}
			return result;
		}, "Analyzing workspace...", 500, "Querying apps...");

		if (applications.Count > 0)
		{
			StringBuilder sb = new StringBuilder("Deleting the '" + domain.Name + "' domain will delete the following systems/applications:\r\n");
			foreach (var i in applications)
			{
				sb.AppendLine("\t" + i.Name);
			}
			sb.AppendLine("The domain BSP and projects will be physically deleted from the disk.");
			if (!ConfirmationDialog.DoYouWantTo(sb.ToString()))
				throw new OperationCanceledException();
		}
		else
		{
			if (!ConfirmationDialog.DoYouWantTo("Do you want to delete the " + domain.Name + " domain?"))
				throw new OperationCanceledException();
		}
		q.PerformQueryWithStatusWindow(delegate (IProgressReporter receiver)
		{
			foreach (var s in applications)
			{
				q.VitisTool.DeleteApplication(s.Name);
				var appDir = ws.Apps.SingleOrDefault(a => a.Name == s.Name)?.BaseDirectory;
				if (appDir != null && Directory.Exists(appDir))
				{
					receiver.AppendLogLine($"Deleting {appDir}...");
					try
					{
						DirectoryRemover.DeleteDirectorySafely(appDir);
					}
					catch
					{
					}
				}
			}
			receiver.ReportTaskCompletion(true);
			try
			{
				// The platform is selected before the domain is deleted, and a failure in either
				// step is ignored.
				q.VitisTool.SelectPlatform(platform.Name);
				q.DeleteDomain(domain.Name);
			}
			catch
			{
			}
			return 0;
		}, "Deleting items", 500, "Removing applications...", "Removing domain...");
	}

	static void DeleteApp(WorkspaceContext q, ParsedVitisWorkspace ws, ParsedVitisWorkspace.ParsedApp app)
	{
		if (!ConfirmationDialog.DoYouWantTo("Do you want to delete the " + app.Name + " app?"))
			throw new OperationCanceledException();

		// Deletion runs inside a status window and reuses the helper, passing IsLibrary so
		// libraries are removed through the library call.
		q.PerformQueryWithStatusWindow(delegate (IProgressReporter receiver)
		{
			DeleteApp(q, ws, receiver, app.Name, app.IsLibrary);
			return 0;
		}, "Deleting items", 500, "Deleting application...");
	}

	static void DeleteComponent(WorkspaceContext q, ParsedVitisWorkspace ws, SystemNode comp)
	{
		if (!ConfirmationDialog.DoYouWantTo("Do you want to delete the '" + comp.OriginalName + "' system and all applications it contains?"))
			throw new OperationCanceledException();

		q.PerformQueryWithStatusWindow(delegate (IProgressReporter receiver)
		{
			// Each app of the system goes first, with its library flag, and then the system
			// component itself.
			foreach (var s in comp.SwProjects.EnsureNotNull())
				DeleteApp(q, ws, receiver, s.Name, s.IsLibrary);
			receiver.ReportTaskCompletion(true);
			DeleteComponent(q, ws, receiver, comp.OriginalName);
			return 0;
		}, "Deleting items", 500, "Deleting applications...", "Deleting system...");
	}

	internal void EditLibraryReferences(ReferenceDialogContext item)
	{
		// Only library apps are offered as references.
		var libraries = (myWorkspaceProject.Workspace ?? throw new Exception("Failed to obtain Vitis workspace")).Apps.Where(a => a.IsLibrary).ToArray();
		var availableReferences = new List<ReferenceDialog.EditableTargetReference>();
		var p = GetOrCreateProperties(item, null);
		// Both lists are loaded into sets, so duplicate entries collapse and the order they are
		// written back in is not kept.
		var currentLibPaths = SettingsListHelper.GetValues(p.GetProperty("ld.libpath", true)).ToHashSet(null);
		var currentLibs = SettingsListHelper.GetValues(p.GetProperty("ld.libraries", true)).ToHashSet(null);
		foreach (var target in libraries)
		{
			// Libraries without a name are not offered.
			if (target.Name == null)
				continue;
			var svc = new LibraryReference(target.Name);
			// A reference counts as selected only if both its path variable and its name are
			// present; for example, "mylib" needs "${workspace_loc:/mylib/${ConfigName}}" in
			// ld.libpath and "mylib" in ld.libraries.
			var isSelected = currentLibPaths.Contains(svc.LibraryPathVariable) && currentLibs.Contains(svc.Name);
			availableReferences.Add(new ReferenceDialog.EditableTargetReference(target.Name, "(in " + Path.GetDirectoryName(target.ProjectFile) + ")", isSelected, svc) { IsEditable = true });
		}

		if (ManageReferencesWindow.Run(new ReferenceDialog.ReferenceDialogModel() { AvailableReferences = availableReferences.ToArray() }, null))
		{
			bool contentChanged = false;
			// Only entries whose selection changed touch the sets, so untouched values, including
			// foreign ones, stay as they were.
			foreach (var i in availableReferences)
				if (i.IsSelected != i.WasSelectedInitially)
				{
					var subs = i.Tag as LibraryReference;
					if (subs != null)
					{
						if (i.IsSelected)
						{
							currentLibPaths.Add(subs.LibraryPathVariable);
							currentLibs.Add(subs.Name);
						}
						else
						{
							// Deselecting removes both the path and the name, even if another
							// entry added the same values.
							currentLibPaths.Remove(subs.LibraryPathVariable);
							currentLibs.Remove(subs.Name);
						}
						contentChanged = true;
					}
				}

			// Properties are written back only when at least one selection changed.
			if (contentChanged)
			{
				SettingsListHelper.SetValues(p.GetProperty("ld.libpath", true), currentLibPaths.ToArray());
				SettingsListHelper.SetValues(p.GetProperty("ld.libraries", true), currentLibs.ToArray());
			}
		}
	}

	public void PinResourceFolder(string projectName)
	{
		var prjDir = myWorkspaceProject.CachedPropertyObject.WorkspaceDirectory;
		// Browsing starts in the workspace directory; a null result means the user cancelled and
		// nothing changes.
		var dir = LocalFSAccessor.Instance.BrowseFolder(new FolderBrowseRequest() { InitialValue = prjDir, Title = "Pin a resource folder..."});
		if (dir != null)
		{
			// The folder is stored relative to the workspace directory, then settings are reloaded
			// before regeneration so the new entry is picked up.
			myWorkspaceProject.TheProjectSettings.ProjectModeSettings.ResourceDirectories.Add(new PhysicalFolderReference() { TargetName = projectName, RelativePath = PathUtils.GetRelativePath(prjDir, dir, false) });
			myWorkspaceProject.ReloadProjectSettings();
			myWorkspaceProject.TriggerBackgroundProjectRegeneration(ProjectRegenerationRequirement.PropertyFilesMustBeRegenerated);
		}
	}

	private class CachedTargetProperties
	{
		public PropertyStore Properties;
	}

	private class LibraryReference
	{
		public readonly string Name;

		public string LibraryPathVariable
		{
			get
			{
				// Builds a workspace-relative location from the library name plus a ConfigName
				// placeholder, for example "${workspace_loc:/mylib/${ConfigName}}" for "mylib".
				return "${workspace_loc:/" + Name + "/${ConfigName}}";
			}
		}

		public LibraryReference(string name)
		{
			Name = name;
		}
	}
}
