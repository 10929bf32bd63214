/*
 * Builds the dynamic command lists for a quick selector: one command per custom shortcut per
 * project context, a fallback configure entry per context when no shortcut command was created,
 * and debugger-setup commands. Shortcut commands remember the index and name of their shortcut at
 * creation and re-locate it by name before running, because the project's shortcut list may change
 * after the menu was built. Both lists are gated by an edition check. Project scope comes from the
 * GUI settings unless the caller asks for all projects.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB;
using static VisualGDB.VisualGDBSettings.CommonSettings;
using VisualGDB.VSPackage;
using VisualGDB.Common_GUI.WPF.Property_pages;
using MeldeTia.Tools;

class ShortcutCommandProvider
{
	ProjectContextTracker tracker;
	AddIn addIn;

	public ShortcutCommandProvider(ProjectContextTracker tracker, AddIn addIn)
	{
		this.tracker = tracker;
		this.addIn = addIn;
	}

	public interface IShortcutCommand : DynamicCommandItem
	{
		bool CanExecute { get; }
	}

	/// <summary>
	/// Wraps one custom shortcut of one project context. ToString gives the menu text, with the
	/// project name appended when several contexts are listed.
	/// </summary>
	class ShortcutCommand : IShortcutCommand, DynamicCommandItem
	{
		public readonly ProjectContextTracker.ProjectContext Entry;
		readonly string projectSuffix;
		int index;
		string name;
		readonly ProjectConfiguration projectContext;

		public ShortcutCommand(ProjectContextTracker.ProjectContext entry, int index, ProjectConfiguration projectContext, string projectSuffix)
		{
			Entry = entry;
			this.projectSuffix = projectSuffix;
			this.index = index;
			this.name = projectContext.Shortcuts.GetShortcutName(index);
			this.projectContext = projectContext;
		}

		/// <summary>
		/// Keeps the index if the name there still matches; otherwise scans every shortcut for the
		/// name. For example, with "Flash" stored at index 2 and the list now holding it only at 0,
		/// the index becomes 0; at 0 and 3 it is ambiguous; if absent, it is no longer defined. The
		/// field is updated, so later calls start from the found index.
		/// </summary>
		public bool TryResolveShortcut(ProjectConfiguration ctx, out string error)
		{
			if (ctx.Shortcuts.GetShortcutName(index) != name)
			{
				int foundAt = -1;
				for (int i = 0, c = ctx.Shortcuts.ShortcutCount; i < c; i++)
					if (ctx.Shortcuts.GetShortcutName(i) == name)
					{
						if (foundAt >= 0)
						{
							error = "Ambiguous shortcut name: " + name;
							return false;
						}
						foundAt = i;
					}

				if (foundAt < 0)
				{
					error = "The shortcut is no longer defined";
					return false;
				}
				index = foundAt;
			}
			error = null;
			return true;
		}

		public void Execute()
		{
			Diagnostics2.Log.Info(string.Format("Running custom shortcut #{0}...", index));
			// Resolves again against the context fetched here, so a stale index is either
			// corrected or turned into an exception instead of running a different shortcut.
			var ctx = Entry.GetBuildContext(true) ?? throw new Exception("Failed to obtain the project context for the action");
			string error;
			if (!TryResolveShortcut(ctx, out error))
				throw new Exception(error);
			ctx.Shortcuts.RunShortcut(index);
		}

		public bool CanExecute
		{
			get
			{
				try
				{
					if (Entry.IsClosed)
						return false;
					if (!Entry.IsInScope(AppHost.ActionRunner.Settings.Common.GUI.CustomShortcutScope))
						return false;
					var ctx = Entry.GetBuildContext(false);
					// This is a reference comparison: the command stays enabled only while the
					// context returns the same configuration object it was built from.
					if (ctx != projectContext)
						return false;
					string _;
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

		public override string ToString()
		{
			return name + projectSuffix;
		}
	}

	/// <summary>
	/// Fallback entry that opens the custom-shortcuts property page for the context's project.
	/// </summary>
	class ShortcutConfigureCommand : IShortcutCommand, DynamicCommandItem
	{
		private readonly AddIn addIn;
		private ProjectContextTracker.ProjectContext context;

		public ShortcutConfigureCommand(AddIn addIn, ProjectContextTracker.ProjectContext context)
		{
			this.addIn = addIn;
			this.context = context;
		}

		public bool CanExecute
		{
			get
			{
				return context.IsInScope(AppHost.ActionRunner.Settings.Common.GUI.CustomShortcutScope);
			}
		}

		public void Execute()
		{
			AddIn.GDBProjectProperties.ExecuteForProject(addIn, context.Project, typeof(CustomShortcutsPropertyPage.Stub));
		}

		public override string ToString()
		{
			return "Configure shortcuts for " + context.Name + "...";
		}
	}

	class DebuggerSetupCommand : DynamicCommandItem
	{
		string commandName;
		AlternateDebuggerSetup setup;
		ProjectContextTracker.ProjectContext context;
		AddIn addIn;

		public DebuggerSetupCommand(AddIn addIn, ProjectContextTracker.ProjectContext context, AlternateDebuggerSetup setup)
		{
			this.commandName = setup.CommandName;
			this.setup = setup;
			this.context = context;
			this.addIn = addIn;
		}

		/// <summary>
		/// Resolves launch options for the project by the setup's command name, forces attach mode
		/// when the setup requests embedded attach, and starts the debugger. Failures are reported
		/// rather than thrown to the caller.
		/// </summary>
		public void Execute()
		{
			try
			{
				var options = LaunchOptionsResolver.GetLaunchOptions(addIn, context.Project, commandName);
				if (setup.EmbeddedAttach)
					options.SpecialStartMode = ZalmeZa.Debugging.DebugSessionStartMode.Attach;
				addIn.launchGDBPlatformsDebuggerHost(options, false);
			}
			catch (Exception ex)
			{
				ErrorReporter.ReportException(ex);
			}
		}

		public override string ToString()
		{
			return commandName;
		}
	}

	public IEnumerable<IShortcutCommand> GetShortcuts(bool withoutShortcutFilter = false)
	{
		if (!EditionChecker.IsAvailable(EditionChecker.Edition.CustomShortcutsInQuickSelector, false))
			yield break;

		ProjectScopeFilter scopeFilter = AppHost.ActionRunner.Settings.Common.GUI.CustomShortcutScope;
		if (withoutShortcutFilter)
			scopeFilter = ProjectScopeFilter.AllProjects;

		var contexts = tracker.GetContextsForScope(scopeFilter);
		// Project-name suffixes are added only when more than one context is in scope, to tell
		// shortcuts with equal names apart.
		bool appendProjectNames = contexts != null && contexts.Length > 1;
		int created = 0;

		foreach (var p in contexts.EnsureNotNull())
		{
			ProjectConfiguration ctx = null;
			int count = 0;
			if (!p.HasProjectCustomization)
				continue;

			try
			{
				ctx = p.GetBuildContext(false);
				// A null configuration or shortcut list counts as zero shortcuts. A throwing query
				// is logged and that project is skipped.
				count = ctx?.Shortcuts?.ShortcutCount ?? 0;
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to query custom shortcuts for project");
			}

			if (ctx == null || count <= 0)
				continue;

			for (int i = 0; i < count; i++)
			{
				IShortcutCommand command = null;
				try
				{
					command = new ShortcutCommand(p, i, ctx, appendProjectNames ? " (" + p.Name + ")" : null);
					created++;
				}
				catch (Exception ex)
				{
					Diagnostics2.Log.Error(ex, "failed to create a custom shortcuts #" + i.ToString());
				}

				if (command != null)
					yield return command;
			}
		}

		// When no shortcut command was created, including when every creation failed or no context
		// had customization, each context in scope gets a configure entry instead.
		if (created == 0)
			foreach (var p in contexts.EnsureNotNull())
				yield return new ShortcutConfigureCommand(addIn, p);
	}

	public bool HasCustomShortcuts
	{
		get
		{
			// True when any project context exists in the configured scope, whether or not it
			// defines shortcuts.
			return !tracker.GetContextsForScope(AppHost.ActionRunner.Settings.Common.GUI.CustomShortcutScope).IsNullOrEmpty();
		}
	}

	public DynamicCommandItem[] GetCommandsForScope(ProjectScopeFilter scopeFilter, out DynamicCommandItem defaultCommand)
	{
		defaultCommand = null;
		if (!EditionChecker.IsAvailable(EditionChecker.Edition.CustomShortcutsInQuickSelector, false))
			return new DynamicCommandItem[0];
		// No commands are returned when the selected hierarchy is this project-host type and all
		// projects are requested.
		if (addIn.Package.CommandManager.SelectedHierarchy is CppProjectEngine.Interfaces.IClangCodeSenseCompatibleProjectHost && scopeFilter == ProjectScopeFilter.AllProjects)
			return new DynamicCommandItem[0];

		var rv = new List<DynamicCommandItem>();
		foreach (var p in tracker.GetContextsForScope(scopeFilter).EnsureNotNull())
		{
			var setups = p.Settings?.DebuggerSetups;
			if (setups == null)
				continue;

			string selectedSetup = p.Settings.SelectedDebuggerSetupName;
			for (int i = 0; i < setups.Length; i++)
			{
				var command = new DebuggerSetupCommand(addIn, p, setups[i]);
				rv.Add(command);
				// The first setup whose command name equals its project's selected setup becomes
				// the default. Later matches, including those in other projects, don't replace it.
				if (defaultCommand == null && setups[i].CommandName == selectedSetup)
					defaultCommand = command;
			}
		}

		return rv.ToArray();
	}
}
