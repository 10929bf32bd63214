/*
 * Fills the project's status node with child nodes for the current load state and answers the
 * status menu's commands. UpdateChildren rebuilds the children on each call: a progress node while
 * loading, an error node plus an optional linked-item node on failure, and nothing for other
 * states. The private command handler turns stop, reload, force-reload, configuration switching
 * and show-output into ProjectHost calls. It enables each command by load state.
 */
using System;
using VisualGDB.CMakeClient;

class CMakeStatusNode : StatusNodeBase
{
	public CMakeStatusNode(ProjectHost project) : base(project, new CommandHandler(project))
	{
	}

	public override ImageReference Image
	{
		get { return ImageReference.FromEnum(CMakeImageIndex.CMake); }
	}

	public void UpdateChildren(ProjectLoadState state)
	{
		// Clearing first means repeated calls never stack old nodes. Any state other than Loading
		// or Failed leaves the node with no children.
		Children.Clear();
		switch (state)
		{
			case ProjectLoadState.Loading:
				Children.Add(new ProgressNode(Commands));
				return;
			case ProjectLoadState.Failed:
				Children.Add(new ErrorNode(Commands));
				LinkedItem linkedItem = ((ProjectHost)Project).GetLinkedItem();
				if (linkedItem != null)
					Children.Add(new LinkedItemNode((ProjectHost)Project, linkedItem));
				return;
		}
	}

	private class ProgressNode : StatusNodeBase.ProgressItem
	{
		public ProgressNode(CommandBase commands) : base(commands)
		{
		}

		public override ImageReference Image
		{
			get { return ImageReference.FromEnum(CMakeImageIndex.Progress); }
		}

		/// <summary>
		/// Shows the main output pane, or does nothing if there is no output window. The value
		/// ShowPane returns is disposed at once by the empty using block.
		/// </summary>
		public override bool Execute()
		{
			using (ShellHost.Instance.OutputWindow?.ShowPane(OutputPaneKind.Main, true))
			{
			}
			return true;
		}
	}

	private class ErrorNode : StatusNodeBase.MessageItem
	{
		public ErrorNode(CommandBase commands) : base(commands, null)
		{
		}

		public override ImageReference Image
		{
			get { return ImageReference.FromEnum(CMakeImageIndex.Error); }
		}
	}

	/// <summary>
	/// CommandTarget is the status menu, so this handler serves the status node's menu commands.
	/// Commands it does not recognize are ignored.
	/// </summary>
	private class CommandHandler : CommandBase
	{
		readonly ProjectHost _Project;

		public CommandHandler(ProjectHost project)
		{
			_Project = project;
		}

		public object CommandTarget
		{
			get { return BuildAction.StatusMenu; }
		}

		public void HandleCommand(ICommandSource context, object command)
		{
			if (command is BuildAction)
			{
				BuildAction action = (BuildAction)command;
				switch (action)
				{
					case BuildAction.StopLoading:
						_Project.StopLoading();
						return;
					case BuildAction.Reload:
						_Project.StartReload(ProjectHost.ReloadKind.Normal, null);
						return;
					case BuildAction.ForceReload:
						_Project.StartReload(ProjectHost.ReloadKind.Forced, null);
						return;
					case BuildAction.SwitchConfigToOpen:
					case BuildAction.SwitchConfigToOpenVariable:
						_Project.SwitchConfigToOpen(action == BuildAction.SwitchConfigToOpenVariable, null);
						return;
					case BuildAction.ShowOutput:
						// The null checks make this a no-op when there is no output window or no
						// pane is returned. Any returned pane handle is disposed at once.
						ShellHost.Instance.OutputWindow?.ShowPane(OutputPaneKind.Main, true)?.Dispose();
						return;
				}
			}
		}

		/// <summary>
		/// Returns null for any command not listed, including non-BuildAction commands. StopLoading
		/// is enabled only while loading, ForceReload only after failure, and reload or
		/// configuration switching whenever the project is not loading.
		/// </summary>
		public bool? QueryStatus(object command)
		{
			if (command is BuildAction)
			{
				switch ((BuildAction)command)
				{
					case BuildAction.StopLoading:
						return _Project.LoadStatus.State == ProjectLoadState.Loading;
					case BuildAction.ShowOutput:
						return true;
					case BuildAction.Reload:
					case BuildAction.SwitchConfigToOpen:
					case BuildAction.SwitchConfigToOpenVariable:
						return _Project.LoadStatus.State != ProjectLoadState.Loading;
					case BuildAction.ForceReload:
						return _Project.LoadStatus.State == ProjectLoadState.Failed;
				}
			}
			return null;
		}
	}
}
