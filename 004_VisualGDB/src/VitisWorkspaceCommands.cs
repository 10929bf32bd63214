/*
 * Provides workspace commands for a Vitis project: it builds and caches structured project
 * properties for each target, adds and deletes platforms, domains, apps and systems through the
 * XSCT engine, edits library references, and pins resource folders. Adding and deleting always end
 * with a full workspace reanalysis, so the parsed tree shows the new disk state. Platform and
 * domain deletion run in two progress tasks: the first asks the workspace service which projects
 * are affected, and the user confirms a list of them. The second closes those projects and removes
 * their directories, ignoring most failures. Library references are kept as entries in the
 * ld.libpath and ld.libraries string lists.
 */
using MeldeTia.Tools;
using Dravidor.GUI.WPF.Dialogs;
using Dravidor.PropertyEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using VisualGDB.Common_GUI.WPF;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;

internal partial class VitisWorkspaceCommands : PropertyEngineForProjects<ParsedVitisWorkspace.ParsedTarget, CompilationItem>, IWorkspacePropertyEngine
{
	/// <summary>
	/// Ignores bspName and returns the default value of BSPSettings.
	/// </summary>
	public BSPSettings CreateEmptyProperties(string bspName) => default(BSPSettings);

	/// <summary>
	/// Loads the app rule file from the resources with the single tag "VITIS", which gives the
	/// rules that GetOrLoadProperties instantiates.
	/// </summary>
	protected override PropertyStore LoadAppPropertyRules(IProjectProvider<ParsedVitisWorkspace.ParsedTarget> provider, SourceReference source, out CompilationItem baseCompilationItem)
		=> LoadPropertiesFromResource(provider, source, new[] { "VITIS", }, "Rules\\PropertyEngine\\xilinx\\app.prop", out baseCompilationItem);

	/// <summary>
	/// Targets are cached by their full path, and a null target gives a null key.
	/// </summary>
	protected string GetTargetKey(ParsedVitisWorkspace.ParsedTarget p) => p?.FullPath;

	/// <summary>
	/// Handles only project-wide properties and returns null for any non-null source. A cached
	/// store is reused until it reports that it is out of date, and then it is rebuilt from the
	/// rules.
	/// </summary>
	protected override IStructuredPropertyStore GetOrLoadProperties(IProjectProvider<ParsedVitisWorkspace.ParsedTarget> provider, SourceReference source)
	{
		if (source != null)
			return null;

		var app = provider.Target;
		// The cache entry is looked up by the target's full path, so providers for the same target
		// share one store.
		var appSpecific = cachedProperties.GetOrInsertNew(GetTargetKey(app));

		// The `!= true` test rebuilds the store both when none exists yet and when IsUpToDate
		// returns false.
		if (appSpecific.StructuredStore?.IsUpToDate() != true)
		{
			var rules = LoadAppPropertyRules(provider, source, out CompilationItem _);
			var backtraceEntry = new TargetBacktraceEntry
			{
				RawFilePath = Project.ProjectFilePath,
				LineNumber = 0,
				StatementName = (app as ParsedVitisWorkspace.ParsedApp)?.Name,
			};

			var context = new InstantiationContext
			{
				Backtrace = new[] { backtraceEntry },
				Statement = new StatementReference { Entry = backtraceEntry, IsPrimary = true },
				BaseDirectory = app.BaseDirectory,
			};

			// A null result throws, so this path never caches a null store.
			appSpecific.StructuredStore = rules.InstantiateStructuredProperties<XilinxPropertyModel, XilinxPropertyModel.Settings>(context, propertyDefinitions, null, variableResolver, this, PropertyScope.Project)
				?? throw new Exception("Failed to instantiate structured properties for " + app.FullPath);
		}

		return appSpecific.StructuredStore;
	}

	/// <summary>
	/// New items can be added under the workspace root, a platform or a system node.
	/// </summary>
	public bool CanAddItem(ProjectItem item) => (item is ParsedVitisWorkspace) || (item is ParsedVitisWorkspace.ParsedPlatform) || (item is SystemNode);

	public void AddNewItem(ProjectItem item)
	{
		var ws = Project.Workspace ?? throw new Exception("Missing workspace object");
		// XSCT is started before the dialog opens, because every branch below sends its command
		// through Project.XsctEngine.
		Project.LaunchXsct();

		var newItem = GenericOKCancelWindow.Run<NewXilinxItemContext>(new AddNewXilinxItemControl(Project, item));
		switch (newItem.Type)
		{
			case NewXilinxItemType.Platform:
				PlatformCommands.AddPlatform(Project.XsctEngine, ws.FullPath);
				break;
			case NewXilinxItemType.Domain:
				DomainCommands.AddDomain(Project.XsctEngine, ws, newItem.Platform, newItem.System);
				break;
			case NewXilinxItemType.App:
			case NewXilinxItemType.StaticLibrary:
				// Static libraries are created by the same call as apps, with the library flag set
				// from the chosen type.
				AppCommands.AddApp(Project.XsctEngine, ws, newItem.Platform, newItem.System, newItem.Type==NewXilinxItemType.StaticLibrary);
				break;
			case NewXilinxItemType.ExternalApp:
				Project.ImportExternalApp(newItem.ELFFile, newItem.Platform, newItem.Domain);
				break;
		}

		// Reanalysis runs after every branch, including a type that matches no case.
		Project.RefreshWorkspace(VitisProject.RefreshFlags.FullReanalysis);
	}

	/// <summary>
	/// A domain group can be deleted only when it holds exactly one domain, because DeleteItem then
	/// treats the group as that domain.
	/// </summary>
	public bool CanDeleteItem(ProjectItem item)
	{
		if ((item is ParsedVitisWorkspace.ParsedPlatform) || (item is ParsedVitisWorkspace.Domain))
			return true;

		if (item is ParsedVitisWorkspace.DomainGroup dg)
		{
			if (dg.Domains?.Count == 1)
				return true;
		}

		if ((item is ParsedVitisWorkspace.ParsedApp) || (item is SystemNode))
			return true;

		return false;
	}

	public void DeleteItem(ProjectItem item)
	{
		var proj = Project.XsctEngine;
		var ws = Project.Workspace ?? throw new Exception("Failed to get the workspace object");

		// A group with one domain is replaced by that domain. A group with any other count matches
		// no type below and throws NotSupportedException.
		if (item is ParsedVitisWorkspace.DomainGroup dg)
		{
			if (dg.Domains?.Count == 1)
				item = dg.Domains[0];
		}

		if (item is ParsedVitisWorkspace.ParsedPlatform pp)
			DeleteItem(proj, ws, pp);
		else if (item is ParsedVitisWorkspace.Domain d)
			DeleteItem(proj, ws, d);
		else if (item is ParsedVitisWorkspace.ParsedApp app)
			DeleteItem(proj, ws, app);
		else if (item is SystemNode sys)
			DeleteItem(proj, ws, sys);
		else
			throw new NotSupportedException();

		Project.RefreshWorkspace(VitisProject.RefreshFlags.FullReanalysis);

	}

	/// <summary>
	/// Deletes a platform, each system that the platform contains, and each app in those systems,
	/// after the user confirms.
	/// </summary>
	private static void DeleteItem(XsctEngine proj, ParsedVitisWorkspace ws, ParsedVitisWorkspace.ParsedPlatform pp)
	{
		List<VitisTypes.SystemProjectProperties> filteredProjects = null;
		filteredProjects = proj.RunTaskWithProgress(_ =>
		{
			List<VitisTypes.SystemProjectProperties> result = new List<VitisTypes.SystemProjectProperties>();
			// If the query fails, the error is logged and the systems found so far are still
			// returned, so the deletion can go ahead with a partial list.
			try
			{
				foreach (string system in proj.WSService.getSystemProjects())
				{
					var props = proj.WSService.getSystemProjectProperties(system);
					if (pp.ContainsProject(props))
						result.Add(props);
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.Instance.LogException(ex, "failed to query system project list");
			}

			return result;
		}, "Analyzing workspace...", taskDescriptions: new[] { "Querying apps...", "Querying systems..." });

		// With no affected systems, the user only confirms removal of the platform directory.
		// Declining either prompt throws OperationCanceledException before anything is deleted.
		if (filteredProjects.Count > 0)
		{
			var msg = new System.Text.StringBuilder($"Deleting the '{pp.Name}' platform will delete the '{Path.GetDirectoryName(pp.PlatformFile)}' directory and the following systems/applications:\r\n");
			foreach (var system in filteredProjects)
			{
				msg.AppendLine($"\t{system.Name}");
				foreach (var app in system.Applications.EnsureNotNull())
					msg.AppendLine($"\t\t{app}");
			}

			msg.AppendLine("The platform and projects will be physically deleted from the disk.");
			if (!Dialogs2.Confirm(msg.ToString()))
				throw new OperationCanceledException();
		}
		else if (!Dialogs2.Confirm($"Do you want to delete the {Path.GetDirectoryName(pp.PlatformFile)} directory?"))
			throw new OperationCanceledException();

		proj.RunTaskWithProgress(progress =>
		{
			foreach (var sys in filteredProjects)
			{
				// Apps are closed as applications here, because the library flag passed is false.
				foreach(var app in sys.Applications.EnsureNotNull())
					DeleteAppFiles(proj, ws, progress, app, false);

				DeleteSystemFiles(proj, ws, progress, sys.Name);
			}

			// Marks the first progress stage, "Removing applications...", as done before the
			// platform is removed.
			progress.ReportTaskCompletion(true);
			try
			{
				// Each removal step swallows its own exception, so the directory is still deleted
				// if the XSCT removal fails.
				proj.RemoveVitisCreatingWorkspace(pp.Name);
			}
			catch
			{
			}

			try
			{
				ToolLocators.DeleteDirectory(Path.GetDirectoryName(pp.PlatformFile));
			}
			catch
			{
			}

			return 0;
		}, "Deleting items", taskDescriptions: new[] { "Removing applications...", "Removing platform..." });
	}

	/// <summary>
	/// Closes the app or library in the workspace service, ignoring errors, and then deletes its
	/// directory if it exists.
	/// </summary>
	private static void DeleteAppFiles(XsctEngine proj, ParsedVitisWorkspace ws, ProgressReporter progress, string app, bool isLibrary)
	{
		try
		{
			if (isLibrary)
				proj.WSService.closeComponentAsync(app);
			else
				proj.WSService.closeApplicationAsync(app);
		}
		catch
		{ //Ignored
		}

		// The directory comes from the parsed workspace by exact name; LINQ's SingleOrDefault
		// throws if two apps share the name.
		string appDir = ws.Apps.SingleOrDefault(a => a.Name == app)?.BaseDirectory;
		if (appDir != null && Directory.Exists(appDir))
		{
			progress.AppendLogLine($"Deleting {appDir}...");
			
			try
			{
				ToolLocators.DeleteDirectory(appDir);
			}
			catch
			{
			}
		}
	}

	/// <summary>
	/// Deletes the system through the service, then removes the folder that contains the system's
	/// project file if that folder still exists.
	/// </summary>
	private static void DeleteSystemFiles(XsctEngine proj, ParsedVitisWorkspace ws, ProgressReporter progress, string systemName)
	{
		proj.WSService.deleteSystemAsync(systemName);

		string sysFile = ws.Systems.SingleOrDefault(s=>s.Name == systemName)?.ProjectFile;
		if (sysFile != null)
		{
			string sysDir = Path.GetDirectoryName(sysFile);
			if (Directory.Exists(sysDir))
			{
				progress.AppendLogLine($"Deleting {sysDir}...");

				try
				{
					ToolLocators.DeleteDirectory(sysDir);
				}
				catch
				{
				}
			}
		}
	}

	private static void DeleteItem(XsctEngine proj, ParsedVitisWorkspace ws, ParsedVitisWorkspace.Domain dom)
	{
		List<VitisTypes.AppProjectProperties> filteredProjects = null;
		// A domain that has no containing platform throws before the user is asked anything.
		var pp = dom.ContainingPlatform?? throw new Exception("Missing platform");

		filteredProjects = proj.RunTaskWithProgress(_ =>
		{
			List<VitisTypes.AppProjectProperties> result = new List<VitisTypes.AppProjectProperties>();
			foreach(var app in proj.WSService.getApplicationProjects(null))
			{
				var props = proj.WSService.getApplicationProjectProperties(app);
				// An app is affected only if its platform is this one and its domain name matches
				// exactly.
				if (pp.ContainsProject(props) && props.Domain == dom.Name)
					result.Add(props);
			}

			return result;
		}, "Analyzing workspace...", taskDescriptions: new[] { "Querying apps..." });

		if (filteredProjects.Count > 0)
		{
			var msg = new System.Text.StringBuilder($"Deleting the '{dom.Name}' domain will delete the following systems/applications:\r\n");
			foreach (var app in filteredProjects)
				msg.AppendLine($"\t{app.Name}");

			msg.AppendLine("The domain BSP and projects will be physically deleted from the disk.");
			if (!Dialogs2.Confirm(msg.ToString()))
				throw new OperationCanceledException();
		}
		else if (!Dialogs2.Confirm($"Do you want to delete the {dom.Name} domain?"))
			throw new OperationCanceledException();

		proj.RunTaskWithProgress(progress =>
		{
			// Each affected app is closed and its directory deleted; any error while deleting the
			// directory is ignored.
			foreach (var app in filteredProjects)
			{
				proj.WSService.closeApplicationAsync(app.Name);

				string appDir = ws.Apps.SingleOrDefault(a => a.Name == app.Name)?.BaseDirectory;
				if (appDir != null && Directory.Exists(appDir))
				{
					progress.AppendLogLine($"Deleting {appDir}...");

					try
					{
						ToolLocators.DeleteDirectory(appDir);
					}
					catch
					{
					}

				}
			}

			progress.ReportTaskCompletion(true);
			try
			{
				// RemoveSWDomain is given only the domain name, so the owning platform is selected
				// first. An error in either call is swallowed.
				proj.SelectPlatform(pp.Name);
				proj.RemoveSWDomain(dom.Name);
			}
			catch
			{
			}

			return 0;
		}, "Deleting items", taskDescriptions: new[] { "Removing applications...", "Removing domain..." });
	}

	/// <summary>
	/// Deletes one app or library after the user confirms; the library flag comes from the parsed
	/// app.
	/// </summary>
	private static void DeleteItem(XsctEngine proj, ParsedVitisWorkspace ws, ParsedVitisWorkspace.ParsedApp app)
	{
		if (!Dialogs2.Confirm($"Do you want to delete the {app.Name} app?"))
			throw new OperationCanceledException();

		proj.RunTaskWithProgress(progress=> 
		{
			DeleteAppFiles(proj, ws, progress, app.Name, app.IsLibrary);
			return 0;
		}, "Deleting items", taskDescriptions: new[] { "Deleting application..." });
	}

	/// <summary>
	/// Deletes every app in the system first, then the system's own files.
	/// </summary>
	private static void DeleteItem(XsctEngine proj, ParsedVitisWorkspace ws, SystemNode app)
	{
		if (!Dialogs2.Confirm($"Do you want to delete the '{app.Name}' system and all applications it contains?"))
			throw new OperationCanceledException();

		proj.RunTaskWithProgress(progress =>
		{
			foreach(var a in app.Applications.EnsureNotNull())
				DeleteAppFiles(proj, ws, progress, a.Name, a.IsLibrary);

			progress.ReportTaskCompletion(true);

			DeleteSystemFiles(proj, ws, progress, app.Name);
			return 0;
		}, "Deleting items", taskDescriptions: new[] { "Deleting applications...", "Deleting system..." });
	}

	/// <summary>
	/// Lets the user pick which workspace libraries the configuration links. The sets are built
	/// from the current lists, the dialog changes them, and they are written back.
	/// </summary>
	internal void ManageLibraryReferences(ItemConfiguration cfg)
	{
		var apps = (Project.Workspace ?? throw new Exception("Failed to obtain Vitis workspace")).Apps.Where(a => a.IsLibrary).ToArray();
		List<ManageReferencesModel.EditableTargetReference> referencesCollection = new List<ManageReferencesModel.EditableTargetReference>();

		var psi = GetOrLoadProperties(cfg, null);
		// The lists become sets, so duplicate entries collapse into one and their order may change
		// when they are written back.
		var currentLibPath = new HashSet<string>(StringListExtensions.ToElementList(psi.GetStringList("ld.libpath", true)));
		var currentLibraries = new HashSet<string>(StringListExtensions.ToElementList(psi.GetStringList("ld.libraries", true)));

		foreach (var lib in apps)
		{
			if (lib.Name != null)
			{
				var tmp = new LibraryReferenceKey(lib.Name);
				// A library shows as selected only when both its path and its file are present, so
				// a half-present reference shows as unselected.
				bool selected = currentLibPath.Contains(tmp.WorkspaceLibraryPath) && currentLibraries.Contains(tmp.LibraryFile);
				referencesCollection.Add(
					new ManageReferencesModel.EditableTargetReference(lib.Name, $"(in {Path.GetDirectoryName(lib.ProjectFile)})", selected, tmp) { IsEditable = true });
			}
		}

		if (ManageReferencesWindow.Run(new ManageReferencesModel.Request { References = referencesCollection.ToArray() }, null))
		{
			bool anyChanges = false;
			foreach (var reference in referencesCollection)
			{
				// Only references whose selection changed touch the sets, so entries that do not
				// belong to workspace libraries stay as they are.
				if (reference.IsSelected != reference.WasSelectedInitially)
				{
					if (reference.Tag is LibraryReferenceKey tmp)
					{
						if (reference.IsSelected)
						{
							currentLibPath.Add(tmp.WorkspaceLibraryPath);
							currentLibraries.Add(tmp.LibraryFile);
						}
						else
						{
							currentLibPath.Remove(tmp.WorkspaceLibraryPath);
							currentLibraries.Remove(tmp.LibraryFile);
						}

						anyChanges = true;
					}
				}
			}

			// The lists are rewritten only after at least one change, which keeps an unchanged
			// configuration untouched.
			if (anyChanges)
			{
				StringListExtensions.SetElements(psi.GetStringList("ld.libpath", true), currentLibPath.ToArray());
				StringListExtensions.SetElements(psi.GetStringList("ld.libraries", true), currentLibraries.ToArray());
			}
		}
	}

	/// <summary>
	/// Asks for a folder, starting in the workspace directory, and records it as a resource
	/// directory of the given target.
	/// </summary>
	public void PinResourceFolder(string baseDir)
	{
		var initialDir = Project.WorkspaceInfo.Directory;
		var dir = Dravidor.GUI.WPF.FilesAndLists.LocalFSAccessor.Instance.BrowseFolder(
			new Dravidor.GUI.WPF.FilesAndLists.FolderBrowseRequest(AppHost.WindowUtils.GetTopLevelWindowForCurrentThread(), "Pin a resource folder...")
			{
				InitialValue = initialDir,
			});

		if(dir != null)
		{

			// The path is stored relative to the workspace directory. For example, choosing a
			// subfolder "res" of that directory stores "res".
			Project.CoreProjectSettings.ProjectModeSettings.ResourceDirectories.Add(new VisualGDB.ExternalProjectSubsystems.PhysicalFolderReference
			{
				TargetName = baseDir,
				RelativePath = PathHelper.MakeRelativePath(initialDir, dir, false),
			});
			// References are refreshed before the workspace is reanalysed, so the reanalysis sees
			// the new folder.
			Project.RefreshReferences();
			Project.RefreshWorkspace(VitisProject.RefreshFlags.FullReanalysis);
		}
	}

	/// <summary>
	/// Holds the cached property store for one target, indexed by the target's full path.
	/// </summary>
	private class CachedProperties
	{
		public IStructuredPropertyStore StructuredStore;
	}

	/// <summary>
	/// Builds the two linker entries for a workspace library. For the name "mylib" these are
	/// "mylib.${ConfigName}.a" and "${workspace_loc:/mylib/${ConfigName}}".
	/// </summary>
	class LibraryReferenceKey
	{
		public string LibraryFile => Name + ".${ConfigName}.a";
		/// <summary>
		/// The doubled braces give a literal "${", and the closing "}}" of the second part closes
		/// both placeholders.
		/// </summary>
		public string WorkspaceLibraryPath=> $"${{workspace_loc:/{Name}" + "/${ConfigName}}";

		private readonly string Name;

		public LibraryReferenceKey(string name)
		{
			this.Name = name;
		}
	}
}
