/*
 * Implements the item commands for a workspace tree. It adds and deletes platforms, domains,
 * systems and apps through an XsctSession, edits an app's linker library references, and pins
 * resource folders. Each add or delete ends by rebuilding the project with GUIAspectChanged.
 * Structured properties for an app are built from the app.prop rule file once per target path and
 * cached in _Context until they stop reporting valid; they read values through _Evaluator, which
 * keeps one RegistryValueSource per app name. Each delete first queries or names what will go and
 * asks for confirmation, throwing OperationCanceledException if declined, then removes session
 * items before their folders on disk.
 */
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Legacy;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.WPF.Dialogs;
using GardaTec.Dialogs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VisualGDB.Common_GUI.WPF.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisTypes;

internal partial class VitisItemCommands : TargetResolver<ParsedVitisWorkspace.ParsedTarget, NodeHelper>, BuildLog2
{
	/// <summary>
	/// The project these commands act on; it supplies the parsed workspace, the XSCT session, the
	/// settings store and the rebuild call.
	/// </summary>
	readonly XilinxVitisProject _Settings;

	/// <summary>
	/// The structured properties of each app, by the app's path; made again when the project's
	/// rules were not instantiated for it.
	/// </summary>
	readonly Dictionary<string, PropertyHolder> _Context = new Dictionary<string, PropertyHolder>(StringComparer.InvariantCultureIgnoreCase);

	/// <summary>
	/// The app property pages are made from the project's rule files (the project reads them).
	/// </summary>
	/// <summary>
	/// The settings of the workspace's apps that the properties are read from (one source an
	/// app, kept while the commands live) and the statement rules that make them.
	/// </summary>
	readonly AppSettingsFactory _Evaluator;
	/// <summary>
	/// Statement rules from VitisAppSettingRule, passed together with _Evaluator whenever
	/// CreateSession instantiates properties.
	/// </summary>
	readonly StatementRouter<ProjectItem, ProjectItem.Factory> _Environment = VitisAppSettingRule.CreateRouter();

	/// <summary>
	/// Passes null as the base's first argument; both fields built here are shared by every session
	/// this instance creates.
	/// </summary>
	public VitisItemCommands(XilinxVitisProject project)
		: base(null, project)
	{
		_Settings = project;
		_Evaluator = new AppSettingsFactory(project);
	}

	/// <summary>
	/// Opens the settings of an app by its name; an app opened before is brought in step with the
	/// workspace and handed out again.
	/// </summary>
	class AppSettingsFactory : IStatementFactory<ProjectItem, ProjectItem.Factory>
	{
		readonly XilinxVitisProject _Project;
		/// <summary>
		/// Keyed by app name with the default case-sensitive comparer, unlike _Context, which
		/// ignores case.
		/// </summary>
		readonly Dictionary<string, RegistryValueSource> _Apps = new Dictionary<string, RegistryValueSource>();

		public AppSettingsFactory(XilinxVitisProject project)
		{
			_Project = project;
		}

		/// <summary>
		/// A repeat request for the same name synchronizes and returns the cached source rather
		/// than making a new one; e.g. two calls with "a" return one instance, synchronized on the
		/// second call.
		/// </summary>
		public IStatementList<ProjectItem, ProjectItem.Factory> CreateStatement(string app)
		{
			if (_Apps.TryGetValue(app, out var settings))
				settings.Synchronize();
			else
				_Apps[app] = settings = new RegistryValueSource(_Project, app);
			return settings;
		}
	}

	/// <summary>
	/// Ignores its argument and returns the default BuildStatement.
	/// </summary>
	public BuildStatement GetEmptyValue(string PlatformFile)
	{
		return default(BuildStatement);
	}

	/// <summary>
	/// Delegates to the base GetOrBuildResult with the VITIS tag and the app.prop rule path as
	/// written, relative.
	/// </summary>
	protected override PropertyDescriptorSet Resolve(ITargetHolder<ParsedVitisWorkspace.ParsedTarget> matcher, ComponentEntry name, out NodeHelper target)
	{
		return GetOrBuildResult(matcher, name, new [] { "VITIS" }, "Rules\\PropertyEngine\\xilinx\\app.prop", out target);
	}

	/// <summary>
	/// Gives null for a null target, otherwise its FullPath; CreateSession uses this as the cache
	/// key.
	/// </summary>
	protected string GetTargetPath(ParsedVitisWorkspace.ParsedTarget target)
	{
		if (target == null)
			return null;

		return target.FullPath;
	}

	protected override PropertySet CreateSession(ITargetHolder<ParsedVitisWorkspace.ParsedTarget> matcher, ComponentEntry name)
	{
		// Only the target-level session, with a null name, is served; any component entry yields
		// null.
		if (name != null)
			return null;

		var target = matcher.Value2;
		// The key ignores case, so two paths that differ only in case share one holder.
		var context = _Context.GetOrInsertNew(GetTargetPath(target));
		// Properties are rebuilt when none are held yet or the held set no longer reports valid; a
		// valid cached set is returned unchanged.
		if (context.Properties?.IsValid() != true)
		{
			var props = Resolve(matcher, name, out var _);
			var backtrace = new Dravidor.PropertyEngine.TargetBacktraceEntry { RawFilePath = _Settings.ProjectFilePath, LineNumber = 0, StatementName = (target as ParsedVitisWorkspace.ParsedApp)?.Name };

			// If CreateProperties returns null, an exception naming the target path is thrown and
			// the holder keeps its previous value.
			context.Properties = props.CreateProperties<ProjectItem, ProjectItem.Factory>(new IRewriteLogger()
			{
				Backtrace = new[] { backtrace },
				Statement = new Dravidor.PropertyEngine.StatementReference { Backtrace = backtrace, IsPrimary = true },
				BaseDirectory = target.BaseDirectory
			}, _Evaluator, null, _Environment, this) ?? throw new Exception($"Failed to instantiate structured properties for {target.FullPath}");
		}
		return context.Properties;
	}

	public bool CanAddTo(IIdentifiable o)
	{
		// Adding is offered on the workspace, a platform or a system node; any other item gives
		// false.
		if (o is ParsedVitisWorkspace || o is ParsedVitisWorkspace.ParsedPlatform)
			return true;

		if (o is SystemNode)
			return true;
		return false;
	}

    public void AddItem(IIdentifiable o)
	{
		// The workspace must already be parsed; XSCT is launched before the dialog, and each
		// wizard below is handed _Settings.XsctInstance.
		var ws = _Settings.ParsedWorkspace ?? throw new Exception("Missing workspace object");
		_Settings.LaunchXsct();
		var ctx = GenericOKCancelWindow.Run<NewXilinxItemContext>(new AddNewXilinxItemControl(_Settings, o), null, null);
		// App and StaticLibrary share one wizard, told apart by its last flag; a type matching no
		// case does nothing, yet the project is still rebuilt.
		switch(ctx.Type)
		{
			case NewXilinxItemType.Platform:
				PlatformWizardHost.ShowNewPlatformWizard(_Settings.XsctInstance, ws.FullPath);
				break;
			case NewXilinxItemType.Domain:
				WorkspaceImport.ShowImportWizard(_Settings.XsctInstance, ws, ctx.Platform, ctx.System);
				break;
			case NewXilinxItemType.App:
			case NewXilinxItemType.StaticLibrary:
				XilinxDomainWizard.ShowNewXilinxWizard(_Settings.XsctInstance, ws, ctx.Platform, ctx.System, ctx.Type == NewXilinxItemType.StaticLibrary);
				break;
			case NewXilinxItemType.ExternalApp:
				_Settings.ImportExternalApp(ctx.ELFFile, ctx.Platform, ctx.Domain);
				break;
		}
		_Settings.RebuildProject(CoderefreshInitializationType.GUIAspectChanged);
    }

	public bool CanDelete(IIdentifiable o)
	{
		if(o is ParsedVitisWorkspace.ParsedPlatform || o is ParsedVitisWorkspace.Domain)
			return true;
		// A domain group can be deleted only when it holds exactly one domain, which DeleteItem
		// then deletes in its place.
		if(o is ParsedVitisWorkspace.DomainGroup dg && dg.Domains?.Count == 1)
			return true;
		if(o is ParsedVitisWorkspace.ParsedApp || o is SystemNode)
			return true;
		return false;
	}

	public void DeleteItem(IIdentifiable o)
	{
		var model = _Settings.XsctInstance;
		var wspace = _Settings.ParsedWorkspace ?? throw new Exception("Failed to get the workspace object");
		// A single-domain group is replaced by its domain, so it takes the domain branch below.
		if (o is ParsedVitisWorkspace.DomainGroup dg && dg.Domains?.Count == 1)
			o = dg.Domains[0];

		if (o is ParsedVitisWorkspace.ParsedPlatform platform)
			DeletePlatform(model, wspace, platform);
		else if (o is ParsedVitisWorkspace.Domain domain)
			DeleteDomain(model, wspace, domain);
		else if (o is ParsedVitisWorkspace.ParsedApp app)
			DeleteApp(model, wspace, app);
		else if (o is SystemNode pa)
			DeletePlatformApp(model, wspace, pa);
		else
			throw new NotSupportedException();
		// Reached only after a branch completes; a declined confirmation throws before this
		// rebuild.
		_Settings.RebuildProject(CoderefreshInitializationType.GUIAspectChanged);
	}

	private static void DeletePlatform(XsctSession svc, ParsedVitisWorkspace ws, ParsedVitisWorkspace.ParsedPlatform platform)
	{
		// The platform folder is the directory of its platform file; it appears in the prompts and
		// is removed last.
		var platformDir = Path.GetDirectoryName(platform.PlatformFile);

		// Gathers the systems that the platform contains; an exception while querying is logged
		// and the systems found so far are returned, so an empty list leads to the shorter prompt.
		var systems = svc.ExecuteWithProgress(reporter => 
		{
			var retval = new List<SystemProjectProperties>();
			try
			{
				foreach (var system in svc.GetSystemList())
				{
					var props = svc.GetSystemProperties(system);
					if (platform.ContainsProject(props))
						retval.Add(props);
				}
			}
			catch(Exception ex)
			{
				Diagnostics2.Log.Error(ex, $"failed to query system project list");
			}
			return retval;
		}, "Analyzing workspace...", 500, "Querying apps...", "Querying systems...");
		if(systems.Count > 0)
		{
			// Lists each system with its applications indented beneath it.
			var sb = new StringBuilder($"Deleting the '{platform.Name}' platform will delete the '{platformDir}' directory and the following systems/applications:\r\n");
			foreach (var system in systems)
			{
				sb.AppendLine($"\t{system.Name}");
				foreach (var app in system.Applications.EnsureNotNull())
					sb.AppendLine($"\t\t{app}");
			}

			sb.AppendLine("The platform and projects will be physically deleted from the disk.");
			if (!Dialogs2.Confirm(sb.ToString()))
				throw new OperationCanceledException();
		}
		else if (!Dialogs2.Confirm($"Do you want to delete the {platformDir} directory?"))
			throw new OperationCanceledException();

		// Each system's apps are deleted before the system, and all systems before the platform
		// and its folder; apps here are always deleted with isLibrary false.
		svc.ExecuteWithProgress(reporter => 
		{
			foreach (var system in systems)
			{
				foreach (var app in system.Applications.EnsureNotNull())
					DeleteApp(svc, ws, reporter, app, false);
				DeleteSystem(svc, ws, reporter, system.Name);
			}

			// Marks the first progress task done before the platform step.
			reporter.ReportTaskCompletion(true);

			try
			{
				// Exceptions from the session's platform delete and from the folder cleanup are
				// each caught and dropped, so the cleanup still runs if the session step fails.
				svc.DeletePlatform(platform.Name);
			}
			catch
			{
			}
			
			try
			{
				PackageInstaller.CleanupPackageFolder(platformDir);
			}
			catch
			{
			}
			return 0;
		}, "Deleting items", 500, "Removing applications...", "Removing platform...");
	}

	/// <summary>
	/// Shared by the other delete paths: removes the item from the session, then removes its folder
	/// if the parsed workspace lists an app of that name.
	/// </summary>
	static void DeleteApp(XsctSession svc, ParsedVitisWorkspace ws, IItemizedProgressReporter reporter, string appName, bool isLibrary)
	{
		try
		{
			if(isLibrary)
				svc.DeleteLibrary(appName);
			else
				svc.DeleteApp(appName);
        }
        catch
        {
        }

        // SingleOrDefault throws if two apps share the name; when none is found, path stays null
        // and the disk step is skipped.
        var path = ws.Apps.SingleOrDefault(x => x.Name == appName)?.BaseDirectory;
		if (path != null && Directory.Exists(path))
		{
			reporter.AppendLogLine($"Deleting {path}...");
			try
			{
				PackageInstaller.CleanupPackageFolder(path);
			}
			catch
			{
			}
		}
	}

	private static void DeleteSystem(XsctSession svc, ParsedVitisWorkspace ws, IItemizedProgressReporter ipr, string name)
	{
		// Unlike DeleteApp, an exception from the session's system delete is not caught and leaves
		// the progress callback.
		svc.DeleteSystem(name);
		// The system's folder is the directory that holds its project file.
		var path = ws.Systems.SingleOrDefault(x => x.Name == name)?.ProjectFile;
		if (path != null)
		{
			var dir = Path.GetDirectoryName(path);
			if (Directory.Exists(dir))
			{
				ipr.AppendLogLine($"Deleting {dir}...");
				try
				{
					PackageInstaller.CleanupPackageFolder(dir);
				}
				catch
				{
				}
			}
		}
	}

    private static void DeleteDomain(XsctSession svc, ParsedVitisWorkspace ws, ParsedVitisWorkspace.Domain domain)
	{
		var platform = domain.ContainingPlatform ?? throw new Exception("Missing platform");
		// Gathers the apps that the platform contains and that name this domain; unlike
		// DeletePlatform, query exceptions are not caught here.
		var apps = svc.ExecuteWithProgress(reporter =>
		{
			var retval = new List<AppProjectProperties>();
			foreach (var app in svc.GetAppList(null))
			{
				var props = svc.GetAppProperties(app);
				if (platform.ContainsProject(props) && props.Domain == domain.Name)
					retval.Add(props);
			}
			return retval;
		}, "Analyzing workspace...", 500, "Querying apps...");
		if (apps.Count > 0)
		{
			var sb = new StringBuilder($"Deleting the '{domain.Name}' domain will delete the following systems/applications:\r\n");
			foreach (var app in apps)
			{
				sb.AppendLine($"\t{app.Name}");
			}

			sb.AppendLine("The domain BSP and projects will be physically deleted from the disk.");
			if (!Dialogs2.Confirm(sb.ToString()))
				throw new OperationCanceledException();
		}
		else if (!Dialogs2.Confirm($"Do you want to delete the {domain.Name} domain?"))
			throw new OperationCanceledException();

		svc.ExecuteWithProgress(reporter =>
		{
			foreach (var app in apps)
			{
				// Apps here are removed with DeleteApp regardless of kind, and a session failure
				// is not caught.
				svc.DeleteApp(app.Name);

				var path = ws.Apps.SingleOrDefault(x => x.Name == app.Name)?.BaseDirectory;
				if (path != null && Directory.Exists(path))
				{
					reporter.AppendLogLine($"Deleting {path}...");
					try
					{
						PackageInstaller.CleanupPackageFolder(path);
					}
					catch
					{
					}
				}
			}
			reporter.ReportTaskCompletion(true);
			try
			{
				// The domain's platform is made active before the domain is deleted; exceptions
				// from either call are caught and dropped.
				svc.SetActivePlatform(platform.Name);
				svc.DeleteDomain(domain.Name);
			}
			catch
			{
			}
			return 0;
		}, "Deleting items", 500, "Removing applications...", "Removing domain...");
	}

	static void DeleteApp(XsctSession svc, ParsedVitisWorkspace ws, ParsedVitisWorkspace.ParsedApp app)
	{
		if (!Dialogs2.Confirm($"Do you want to delete the {app.Name} app?"))
			throw new OperationCanceledException();

		svc.ExecuteWithProgress(reporter =>
		{
			DeleteApp(svc, ws, reporter, app.Name, app.IsLibrary);
			return 0;
		}, "Deleting items", 500, "Deleting application...");
	}

	static void DeletePlatformApp(XsctSession svc, ParsedVitisWorkspace ws, SystemNode app)
	{
		if (!Dialogs2.Confirm($"Do you want to delete the '{app.SystemName}' system and all applications it contains?"))
			throw new OperationCanceledException();

		svc.ExecuteWithProgress(reporter =>
		{
			// Each app of the system is deleted using its own library flag before the system
			// itself.
			foreach (var sys in app.Apps.EnsureNotNull())
				DeleteApp(svc, ws, reporter, sys.Name, sys.IsLibrary);
			reporter.ReportTaskCompletion(true);
			DeleteSystem(svc, ws, reporter, app.SystemName);
			return 0;
		}, "Deleting items", 500, "Deleting applications...", "Deleting system...");
	}

	internal void ManageLibraryReferences(AppView view)
	{
		// Only library apps are offered as references.
		var apps = (_Settings.ParsedWorkspace ?? throw new Exception("Failed to obtain Vitis workspace")).Apps.Where(x => x.IsLibrary).ToArray();

		List<CMakeEditManager.EditableTargetReference> references = new List<CMakeEditManager.EditableTargetReference>();

		// Works on the cached target-level properties of the view's app.
		var backend = CreateSession(view, null);

		// A library counts as selected only when both its search path and its name are present in
		// these sets.
		var selectedPaths = PropertyExtensions.GetList(backend.FindProperty("ld.libpath", true)).ToHashSet(null);
		var selectedNames = PropertyExtensions.GetList(backend.FindProperty("ld.libraries", true)).ToHashSet(null);

		foreach (var app in apps)
		{
			if (app.Name == null)
				continue;
			// For an app named mylib, WorkspaceLocationPath is
			// ${workspace_loc:/mylib/${ConfigName}} and ProjectName is mylib.
			var relative = new LocationVariable(app.Name);
			bool selected = selectedPaths.Contains(relative.WorkspaceLocationPath) && selectedNames.Contains(relative.ProjectName);
			references.Add(new CMakeEditManager.EditableTargetReference(app.Name, $"(in {Path.GetDirectoryName(app.ProjectFile)})", selected, relative) { IsEditable = true });
		}

		PortableGUIService svc = AppHost.GUIService;
		if (ManageReferencesDialog.Run(svc, references.ToArray(), null))
		{
			bool modified = false;
			// Only references whose selection changed are applied; path and name are added or
			// removed together so both lists stay in step.
			foreach (var r in references)
			{
				if (r.IsSelected == r.WasSelectedInitially)
					continue;
				
				if(r.Tag is LocationVariable rpr)
				{
					if (r.IsSelected)
					{
						selectedPaths.Add(rpr.WorkspaceLocationPath);
						selectedNames.Add(rpr.ProjectName);
					}
					else
					{
						selectedPaths.Remove(rpr.WorkspaceLocationPath);
						selectedNames.Remove(rpr.ProjectName);
					}
					modified = true;
				}
			}
			if(modified)
			{
				// Lists are written back only when something changed, and since they come from
				// hash sets, their order can differ from what was read.
				PropertyExtensions.SetList(backend.FindProperty("ld.libpath", true), selectedPaths.ToArray());
				PropertyExtensions.SetList(backend.FindProperty("ld.libraries", true), selectedNames.ToArray());
			}
		}
	}

	/// <summary>
	/// Held in _Context so that a session rebuilt in CreateSession replaces the old one in place.
	/// </summary>
	private class PropertyHolder
	{
		public PropertySet Properties;
	}

	private class LocationVariable
	{
		public string ProjectName;

        /// <summary>
        /// Doubled braces produce literal braces, so ${ConfigName} is kept as text in the result.
        /// </summary>
        public string WorkspaceLocationPath => $"${{workspace_loc:/{ProjectName}/${{ConfigName}}}}";
        public LocationVariable(string projectName)
		{
			this.ProjectName = projectName;
        }
	}


	public void PinResourceFolder(string Target)
	{
		// The chosen folder is stored relative to the project directory under the given target
		// name, then settings are saved and the project rebuilt; a cancelled dialog returns null
		// and changes nothing.
		string projectDir = _Settings.ProjectLocation.LocalPath;
		string path = AppHost.GUIService.CommonDialogs.ShowOpenFolderDialog("Pin a resource folder...", projectDir);
		if (path != null)
		{
			_Settings.ProjectMode.ResourceDirectories.Add(new PhysicalFolderReference()
			{
				TargetName = Target,
				RelativePath = NativePath.GetRelativePath2(projectDir, path, false)
			});
			_Settings.SaveSettings();
			_Settings.RebuildProject(CoderefreshInitializationType.GUIAspectChanged);
		}
	}
}
