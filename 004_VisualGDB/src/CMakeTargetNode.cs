/*
 * Shows a CMake build target as a tree node. The constructor picks an icon and label from the kind
 * of target, TrySetName refreshes the label from the target's settings, and Visibility decides
 * whether a settings page is offered. AddExtraItems reshapes the child list: link items are
 * dropped, and the entry chosen by GetPreferredRunConfigurationEntry is placed first. Commands go
 * through TargetCommandHandler, created by CreateHandler, which sends leaf commands to the
 * ProjectContext and handles a few build actions itself before passing to the base handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using MeldeTia.Tools;
using VisualGDB.CMakeClient;

partial class CMakeTargetNode : SourceItemBase
{
	public CMakeTargetNode(ProjectContext engine, BuildTarget target, bool isGlobalGroup = false) : base(engine, target, isGlobalGroup)
	{
		// The unit-test proxy check runs before the static-library check, so a proxy that is also
		// a static library still gets the unit-test icon and group label.
		if (target.IsUnitTestProxy())
		{
			Image = CMakeImageIndex.UnitTest;
			DisplayName = UnitTestGroupDisplayName;
		}
		else if (target.Model.type == "STATIC_LIBRARY")
			Image = CMakeImageIndex.Package;
	}

	public override bool TrySetName(object a)
	{
		// The base must accept the new data first; if it fails, the display name is left
		// unchanged.
		if (!base.TrySetName(a))
			return false;

		NullSettings p = Settings;
		string n = PathHelper.GetBaseName(p.GetTargetName());
		// Strips a leading lib, so a base name libfoo shows as foo; a null base name stays null
		// and becomes the display name.
		if (n != null && n.StartsWith("lib"))
			n = n.Substring(3);
		DisplayName = n;
		return true;
	}

	public override TargetSettingsAvailability Visibility
	{
		get
		{
			// Settings are offered only for static libraries that are not unit-test proxies and
			// whose sources lie outside both the SDK directory and the directory of the running
			// assembly.
			if (Target.Model.type != "STATIC_LIBRARY")
				return TargetSettingsAvailability.NotAvailable;

			if (Target.IsUnitTestProxy())
				return TargetSettingsAvailability.NotAvailable;

			// Resolving a path can throw on a malformed path; any exception hides the settings
			// instead of escaping the property getter.
			try
			{
				if (Target.SourcePath != null)
				{
					string dir = Path.GetFullPath(Target.SourcePath);
					string root = ((ProjectContext)Host).ProjectData?.SdkDirectory;
					if (root != null && dir.PathStartsWith(root))
						return TargetSettingsAvailability.NotAvailable;

					if (dir.PathStartsWith(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)))
						return TargetSettingsAvailability.NotAvailable;

				}
				// A target with no source path gets settings.
				return TargetSettingsAvailability.Available;
			}
			catch
			{
				return TargetSettingsAvailability.NotAvailable;
			}
		}
	}


	public override void ApplyFlag(bool open)
	{
		(Host.ProjectController as CMakeProjectController)?.SetTargetFlag(Target, open);
	}

	public override bool IsRunnable => false;

	protected override void AddExtraItems(ref IEnumerable<TreeItem> topLevelRefs)
	{
		base.AddExtraItems(ref topLevelRefs);

		// Link items are filtered out before the preferred entry is put first; WhereNotNull then
		// drops that entry when GetPreferredRunConfigurationEntry returns null.
		topLevelRefs = topLevelRefs.Where(e => !(e is LinkItem)).PrependSlow(GetPreferredRunConfigurationEntry()).WhereNotNull();
	}

	TreeItem GetPreferredRunConfigurationEntry()
	{
		// The global option gates everything; hosts without explicit run support then get a
		// NotConfigured placeholder before any per-target settings are read.
		if (!GlobalConfig.GetClientOptionValue(GlobalConfig.Setting.RunOnTargetImplicitly, false))
			return null;

		if (!((ProjectContext)Host).SupportsExplicitRun)
			return new UnitTestInfo(Target, UnitTestInfo.TestState.NotConfigured);

		TargetSettings cfg = Target.Settings as TargetSettings;
		// Targets whose settings are not TargetSettings skip every check below and end with a
		// Ready entry.
		if (cfg != null && cfg.TestTarget == null && cfg.IgnoreTests)
			return null;

		if (cfg != null && cfg.Kind == TargetSettings.TestKind.None)
			return null;

		if (cfg != null && cfg.Kind == TargetSettings.TestKind.UnitTests)
		{
			// An existing test target is itself the entry; otherwise a placeholder reports whether
			// tests are still loading or disabled.
			if (cfg.TestTarget != null)
				return cfg.TestTarget;
			if (cfg.IsLoading)
				return new UnitTestInfo(Target, UnitTestInfo.TestState.Loading);
			return new UnitTestInfo(Target, UnitTestInfo.TestState.Disabled);
		}

		return new UnitTestInfo(Target, UnitTestInfo.TestState.Ready);
	}

	protected override SourceItemBase.CommandHandlerBase CreateHandler()
	{
		return new TargetCommandHandler(this);
	}

	protected partial class TargetCommandHandler : SourceItemBase.CommandHandlerBase
	{
		private ProjectContext Context => (ProjectContext)m_Group.Host;

		public TargetCommandHandler(CMakeTargetNode a) : base(a)
		{
			m_Group = a;
		}

		public override Nullable<bool> CanExecute(object a)
		{
			switch (a)
			{
				case CommandId leaf:
					return Context.IsPreferredLeafItem(leaf, m_Group);
				case BuildAction cmd:
					switch (cmd)
					{
						case BuildAction.Rename:
						case BuildAction.Delete:
						case BuildAction.Unload:
							// Targets cannot be renamed, deleted or unloaded from this node.
							return new Nullable<bool>(false);
						case BuildAction.SetAsDebugTarget:
							return new Nullable<bool>(true);
						case BuildAction.BuildTests:
							// The null-conditional chain yields false when the node or its target
							// is missing.
							return new Nullable<bool>(m_Group?.Target?.IsUnitTestProxy() == true);
						case BuildAction.ShowTarget:
							return new Nullable<bool>(true);
					}
					// Build actions not listed here fall through to the base handler.
					break;
			}
			return base.CanExecute(a);
		}

		public override void Execute(ICommandSource a, object b)
		{
			if (b is CommandId)
			{
				var leaf = (CommandId)b;
				// Leaf commands return early, so the base handler never sees them.
				Context.ExecuteLeafCommand(leaf, m_Group);
				return;
			}
			if (b is BuildAction)
			{
				BuildAction cmd = (BuildAction)b;
				if (cmd == BuildAction.SetAsDebugTarget)
					Context.SelectDebugTarget(m_Group.Target.Model.name);
				else if (cmd == BuildAction.BuildTests)
				{
					BuildTarget testTarget = (m_Group?.Target?.Settings as TargetSettings)?.TestTarget;
					// BuildTests does nothing when no test target is configured.
					if (testTarget != null)
						Context.BuildTargets(new BuildTarget[] { testTarget }, false);
				}
				else if (cmd == BuildAction.ShowTarget)
					Context.Navigator.ShowTarget(m_Group.Target);
			}
			// Build actions handled above still reach the base Execute afterwards.
			base.Execute(a, b);
		}
	}
}
