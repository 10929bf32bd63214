/*
 * Builds the menu entries for per-project custom shortcuts and alternate debugger setups from the
 * projects the tracker reports. GetShortcuts walks the projects in the configured scope and
 * creates one CustomShortcutCommand per shortcut. When no shortcut entry is created, it yields one
 * ConfigureShortcutsCommand per project instead. Each shortcut keeps both its index and its name,
 * and re-resolves the index by name before it runs or reports itself enabled, so a reordered list
 * does not run a different shortcut. GetCommands wraps each debugger setup and also returns the
 * entry whose name matches the selected setup. Both return nothing while the custom-shortcuts
 * feature is off.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.VisualGDBSettings.CommonSettings;

internal class CustomShortcutProvider
{
	/// <summary>
	/// Supplies the projects and their contexts, filtered by scope.
	/// </summary>
	private SmartTerminalProjectTracker _projectWatcher;
	private AddInServices _services;

	public CustomShortcutProvider(SmartTerminalProjectTracker projectWatcher, AddInServices services)
	{
		_projectWatcher = projectWatcher;
		_services = services;
	}

	public interface ICustomShortcut : IRefreshable
	{
		bool IsEnabled { get; }
	}

	/// <summary>
	/// Only checks that the configured scope contains at least one project, not that any of them
	/// defines a shortcut.
	/// </summary>
	public bool HasCustomShortcuts => !DataExtensions.IsNullOrEmpty(_projectWatcher.GetProjects(ExtensibilityHelper.Host.GetSettings().Common.GUI.CustomShortcutScope));

	class CustomShortcutCommand : ICustomShortcut, IRefreshable
	{
		public readonly SmartTerminalProjectTracker.ProjectContextBase project;
		/// <summary>
		/// Appended to the name by ToString; null when only one project is in scope, which adds
		/// nothing.
		/// </summary>
		private readonly string _suffix;
		/// <summary>
		/// Can be moved by TryResolveShortcut; _name is what identifies the shortcut.
		/// </summary>
		private int _index;
		private string _name;
		/// <summary>
		/// The context at creation time; IsEnabled compares it by reference, so the entry turns
		/// disabled once the project returns a different context object.
		/// </summary>
		private readonly ProjectContext _context;

		public CustomShortcutCommand(SmartTerminalProjectTracker.ProjectContextBase project, int index, ProjectContext context, string suffix)
		{
			this.project = project;
			_suffix = suffix;
			_index = index;
			_name = context.Shortcuts.GetShortcutName(index);
			_context = context;
		}

		/// <summary>
		/// The fast path accepts the current index when the name there still matches, even if the
		/// name occurs elsewhere too. Example: created at index 2 as "Flash"; if "Flash" now sits
		/// only at 0, the scan finds 0 and _index becomes 0. If two entries are named "Flash", it
		/// fails as ambiguous and leaves _index unchanged.
		/// </summary>
		public bool TryResolveShortcut(ProjectContext ctx, out string error)
		{
			if (ctx.Shortcuts.GetShortcutName(_index) != _name)
			{
				// -1 means no entry with this name has been seen yet.
				int found = -1;
				for (int count = ctx.Shortcuts.GetShortcutCount(), i = 0; i < count; i++)
				{
					if (ctx.Shortcuts.GetShortcutName(i) == _name)
					{
						if (found >= 0)
						{
							error = "Ambiguous shortcut name: " + _name;
							return false;
						}
						found = i;
					}
				}

				if (found < 0)
				{
					error = "The shortcut is no longer defined";
					return false;
				}
				_index = found;
			}

			error = null;
			return true;
		}

		public void Refresh()
		{
			Log.Default.Info($"Running custom shortcut #{_index}...");
			// A null context or an unresolvable name becomes an exception whose message is the
			// resolution error.
			var ctx = project.GetProjectContext(true) ?? throw new Exception("Failed to obtain the project context for the action");
			if (!TryResolveShortcut(ctx, out var reason))
				throw new Exception(reason);

			ctx.Shortcuts.Run(_index);
		}

		public bool IsEnabled
		{
			get
			{
				// Any exception makes the entry disabled, so querying the state never throws.
				try
				{
					if (project.IsInvalidated)
						return false;
					if (!project.IsActiveFor(ExtensibilityHelper.Host.GetSettings().Common.GUI.CustomShortcutScope))
						return false;

					var ctx = project.GetProjectContext(false);
					// Reference comparison against the context captured in the constructor.
					if (ctx != _context)
						return false;

					if (!TryResolveShortcut(ctx, out _))
						return false;

					return true;
				}
				catch
				{
					return false;
				}
			}
		}

		public override string ToString() => _name + _suffix;
	}

	/// <summary>
	/// Fallback entry that opens the custom-shortcuts property page for one project.
	/// </summary>
	class ConfigureShortcutsCommand : ICustomShortcut, IRefreshable
	{
		readonly AddInServices _services;
		SmartTerminalProjectTracker.ProjectContextBase _project;

		public ConfigureShortcutsCommand(AddInServices services, SmartTerminalProjectTracker.ProjectContextBase project)
		{
			_services = services;
			_project = project;
		}

		/// <summary>
		/// Unlike CustomShortcutCommand, this does not check whether the project is invalidated.
		/// </summary>
		public bool IsEnabled => _project.IsActiveFor(ExtensibilityHelper.Host.GetSettings().Common.GUI.CustomShortcutScope);

		public void Refresh()
		{
			AddInServices.GDBProjectProperties.ExecuteForProject(_services, _project.Project, typeof(VisualGDB.Common_GUI.WPF.Property_pages.CustomShortcutsPropertyPage.Stub));
		}

		public override string ToString() => "Configure shortcuts for " + _project.Name + "...";
	}

	/// <summary>
	/// Implements ICommandEntry but not ICustomShortcut, so it appears only in GetCommands.
	/// </summary>
	class DebuggerSetupCommand : ICommandEntry, IRefreshable
	{
		private string _name;
		private AlternateDebuggerSetup _setup;
		private SmartTerminalProjectTracker.ProjectContextBase _project;
		private AddInServices _services;

		public DebuggerSetupCommand(AddInServices services, SmartTerminalProjectTracker.ProjectContextBase project, AlternateDebuggerSetup setup)
		{
			_name = setup.CommandName;
			_setup = setup;
			_project = project;
			_services = services;
		}

		public void Refresh()
		{
			try
			{
				// Options are built from the setup's command name; errors are sent to ErrorLog
				// instead of reaching the caller.
				var opts = DebugSessionOptionsBuilder.CreateSessionOptionsForProject(_services, _project.Project, _name);
				if (_setup.EmbeddedAttach)
					opts.SpecialStartMode = ZalmeZa.Debugging.DebugSessionStartMode.EmbeddedAttach;
				_services.LaunchDebugSessionViaGdbOrVisualStudio(opts, false);
			}
			catch (Exception ex)
			{
				ErrorLog.Report(ex);
			}
		}


		public override string ToString() => _name;
	}

	public ICommandEntry[] GetCommands(ProjectScopeFilter scopeFilter, out IRefreshable matchingDebuggerEntry)
	{
		matchingDebuggerEntry = null;
		if (!FeatureControl.IsFeatureEnabled(FeatureControl.Feature.CustomShortcuts, false))
			return new ICommandEntry[0];

		// Returns no entries only when both conditions hold: the code-sense host has that
		// interface and all supported projects were requested.
		if (_services.Package.CommandManager.CodeSenseCompatibilityHost is CppProjectEngine.Interfaces.IClangCodeSenseCompatibleProjectHost && scopeFilter == ProjectScopeFilter.AllSupportedProjects)
		{
			return new ICommandEntry[0];
		}

		List<ICommandEntry> _list = new List<ICommandEntry>();

		foreach (var project in _projectWatcher.GetProjects(scopeFilter).EnsureNotNull())
		{
			// The pattern match skips projects whose settings or setup array is null.
			if (project.Settings?.DebuggerSetups is AlternateDebuggerSetup[] setupList)
			{
				var selectedName = project.Settings.SelectedDebuggerSetupName;
				for (var idx = 0; idx < setupList.Length; idx++)
				{
					var wrapper = new DebuggerSetupCommand(_services, project, setupList[idx]);
					_list.Add(wrapper);
					// Only the first setup whose name equals the selected name is reported; later
					// duplicates are still listed.
					if (matchingDebuggerEntry == null && setupList[idx].CommandName == selectedName)
						matchingDebuggerEntry = wrapper;
				}
			}
		}

		return _list.ToArray();
	}

	/// <summary>
	/// This is a lazy iterator: the feature check, the scope lookup and all project queries run
	/// only when the caller enumerates it. includeAll widens the scope to every supported project.
	/// </summary>
	public IEnumerable<ICustomShortcut> GetShortcuts(bool includeAll = false)
	{
		if (!FeatureControl.IsFeatureEnabled(FeatureControl.Feature.CustomShortcuts, false))
			yield break;

		var scope = ExtensibilityHelper.Host.GetSettings().Common.GUI.CustomShortcutScope;
		if (includeAll)
			scope = ProjectScopeFilter.AllSupportedProjects;

		var all = _projectWatcher.GetProjects(scope);
		// Suffixes are used only when the scope contains more than one project; a null project
		// list counts as none.
		var needSuffixes = all != null && all.Length > 1;
		int totalMapped = 0;

		foreach (var p in all.EnsureNotNull())
		{
			ProjectContext context = null;
			int shortcutCount = 0;
			if (!p.HasCustomization)
				continue;

			// If a project's context cannot be queried, the error is logged and that project
			// yields nothing.
			try
			{
				context = p.GetProjectContext(false);
				shortcutCount = context?.Shortcuts?.GetShortcutCount() ?? 0;
			}
			catch (Exception ex)
			{
				Log.Background.Exception(ex, "failed to query custom shortcuts for project");
			}

			if (context == null || shortcutCount <= 0)
				continue;

			for (int idx = 0; idx < shortcutCount; idx++)
			{
				ICustomShortcut shortcut = null;
				try
				{
					// With two projects, a shortcut "Build" in project "App" is shown as "Build
					// (App)".
					shortcut = new CustomShortcutCommand(p, idx, context, needSuffixes ? " (" + p.Name + ")" : null);
					totalMapped++;
				}
				catch (Exception ex)
				{
					Log.Background.Exception(ex, "failed to create a custom shortcuts #" + idx);
				}

				if (shortcut != null)
					yield return shortcut;
			}
		}

		// Checked only after all projects have been walked. It then adds a configure entry for
		// every project in scope, including those skipped for having no customization.
		if (totalMapped == 0)
		{
			foreach (var p in all.EnsureNotNull())
				yield return new ConfigureShortcutsCommand(_services, p);
		}
	}
}
