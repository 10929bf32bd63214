/*
 * Shows a target's unit tests as a tree node whose label shows the test state and whose commands
 * depend on that state. TrySetName takes new UnitTestInfo only when its target and state match the
 * current info, so a change of state needs a new node. UnitTestCommandHandler enables tests by
 * switching the active solution configuration to its test counterpart, builds the test targets of
 * all selected test nodes in one call, or opens the test target's source.
 */
using System;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.CMakeClient;

partial class UnitTestGroupNode : ItemNodeBase
{
	public UnitTestInfo TestInfo
	{
		get => testInfo;
		private set => testInfo = value;
	}
	public UnitTestGroupNode(ProjectContext b, UnitTestInfo a) : base(b, false)
	{
		Image = CMakeImageIndex.UnitTest;
		DisplayName = "Unit Tests";
		// Only Disabled and Loading add a suffix; Ready and NotConfigured keep the plain label.
		switch (a.State)
		{
			case UnitTestInfo.TestState.Disabled:
				DisplayName += " (disabled)";
				break;
			case UnitTestInfo.TestState.Loading:
				DisplayName += " (loading)";
				break;
		}

		CommandHandler = new UnitTestCommandHandler(b, a);
		this.TestInfo = a;
		// The settings key joins a fixed prefix with the target's full path; a null target leaves
		// only the prefix.
		Settings = new NullSettings(string.Concat("esp-idf://tests/", a.Target?.FullPath));
	}

	public override bool TrySetName(object a)
	{
		var data = a as UnitTestInfo;
		if (data == null)
			return false;

		// A node with no info accepts any data; otherwise both the target reference and the state
		// must match.
		if (TestInfo != null)
		{
			if (TestInfo.Target != data.Target)
				return false;
			if (TestInfo.State != data.State)
				return false;
		}

		TestInfo = data;
		return true;
	}


	private partial class UnitTestCommandHandler : CommandBase, IMultiSelectionDataModel
	{
		public object CommandKey { get { return BuildAction.UnitTests; } }

		public UnitTestCommandHandler(ProjectContext a, UnitTestInfo b)
		{
			m_Context = a;
			m_TestInfo = b;
		}

		public Nullable<bool> CanExecute(object a)
		{
			if (a is BuildAction)
			{
				switch ((BuildAction)a)
				{
					case BuildAction.EnableTests:
						// Each action is enabled in exactly one state: enabling for NotConfigured,
						// building for Disabled, opening for Ready; Loading enables none of them.
						return new Nullable<bool>(m_TestInfo.State == UnitTestInfo.TestState.NotConfigured);
					case BuildAction.BuildTestTargets:
						return new Nullable<bool>(m_TestInfo.State == UnitTestInfo.TestState.Disabled);
					case BuildAction.OpenTestProject:
						return new Nullable<bool>(m_TestInfo.State == UnitTestInfo.TestState.Ready);
				}
			}
			return null;
		}

		public void Execute(ICommandSource a, object b)
		{
			if (b is BuildAction)
			{
				switch ((BuildAction)b)
				{
					case BuildAction.EnableTests:
						// The default configuration reference finds the current configuration; its
						// name and platform give the test configuration's reference on the same
						// platform.
						var currentProject = ShellHost.Instance.Workspace.Configurations.Lookup(default(SolutionConfigurationRef)) ?? throw new Exception("Unable to locate active solution configuration");
						var ct = currentProject.Key;
						var tct = new SolutionConfigurationRef(ConfigurationNames.GetTestConfigurationName(ct.Name), ct.PlatformID);
						// The user must confirm before anything changes; declining returns without
						// switching.
						if (!Dialogs2.Confirm($"This will switch the active solution configuration to '{tct.Name}'.\nTo get back to building/debugging the main project, switch the solution configuration back to '{currentProject.Key.Name}'.\nProceed?"))
							return;

						bool cancelled;
						// Runs before the test configuration is looked up and activated, and can
						// cancel the switch.
						SolutionHelper.PrepareForSwitch(m_Context, out cancelled);
						if (cancelled)
							return;

						var cfg = (ShellHost.Instance.Workspace.Configurations.Lookup(tct) ?? throw new Exception("Could not locate the '"+tct.Name+"' solution configuration. Please try deleting the .sln file and opening the project file directly. This will re-create the missing test configuration."));
						cfg.Activate();
						return;
					case BuildAction.BuildTestTargets:
						CommandBase[] handled;
						// Goes through ApplyToSelected with only this handler, so one build path
						// serves both a single node and a multiple selection.
						ApplyToSelected(a, b, new UnitTestCommandHandler[] { this }, out handled);
						return;
					case BuildAction.OpenTestProject:
						m_Context.Navigator.ShowTargetSource(m_TestInfo.Target);
						return;
				}
			}
		}

		public void ApplyToSelected(ICommandSource a, object c, CommandBase[] d, out CommandBase[] b)
		{
			b = null;
			if (c is BuildAction)
			{
				if ((BuildAction)c == BuildAction.BuildTestTargets)
				{
					// Only UnitTestCommandHandler instances in the selection are built, all in one
					// BuildTargets call, and then reported back as handled.
					UnitTestCommandHandler[] handlers = d.OfType<UnitTestCommandHandler>().ToArray();
					m_Context.BuildTargets(handlers.ArraySelect(h => h.m_TestInfo.Target), true);
					b = handlers;
				}
			}
		}
	}
}
