/*
 * Tree node for an NRF Connect executable project. It is titled "Targets" with target icons when
 * the project is an auxiliary target, and "Components" with component icons otherwise.
 * GetProjectItems lists the known components that the library manager does not mark disabled and
 * appends unhandled files wrapped as PrebuiltFile. When the model has targets, it then groups the
 * result, optionally by path according to settings. The nested SelectionHandler reports AddNewItem
 * as true only for app library projects. It runs that command through AddLibraryItem when the
 * library manager is a ZephyrLibraryTarget, and does nothing otherwise.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.NRFConnect;
using ImageIndex = ProjectIcons.ImageIndex;

internal class TargetFolderNode : TargetNodeBase<ExecutableProject>
{
	public TargetFolderNode(NRFConnectSubsystem subsystem, ExecutableProject project)
		: base(subsystem, project.Context,
			project.TargetType == TargetType.AuxiliaryTarget ? ImageIndex.NRFConnect_Targets_Closed : ImageIndex.NRFConnect_Components_Closed,
			project.TargetType == TargetType.AuxiliaryTarget ? ImageIndex.NRFConnect_Targets_Open : ImageIndex.NRFConnect_Components_Open,
			project)
	{
		_DefaultSettings = new DefaultSettings(project.UniqueID);
		_CommandHandler = new SelectionHandler(this);
	}

	protected override string GetRootFolderName(ExecutableProject owner) => owner.TargetType == TargetType.AuxiliaryTarget ? "Targets" : "Components";

	protected override IEnumerable<ProjectItem> GetProjectItems(ExecutableProject owner)
	{
		// Comparing with != true keeps components whose state is null as well as those not
		// disabled.
		var result = (from kv in owner.KnownComponents where _Config.LibraryManager.GetComponentState(kv)?.Disabled != true select kv).Cast<ProjectItem>();
		if (owner.UnhandledFiles != null)
			result = result.Concat(from x in owner.UnhandledFiles.EnsureNotNull() select (ProjectItem)new PrebuiltFile(x));

		if (Model.Targets != null)
			result = GroupTargets(_Config.Settings.GroupTargetsByPaths, Model.Targets, result, null, null);

		return result;
	}

	public override bool Matches(object sourceItem) => base.Matches(sourceItem);

	private class SelectionHandler : CommandTargetBase
	{
		private readonly TargetFolderNode _Owner;

		public SelectionHandler(TargetFolderNode owner)
		{
			_Owner = owner;
		}

		public object CommandGroup => CommandId.Default;

		public void OnCommand(ICommandSource source, object command)
		{
			if (command is ProjectCommand cmd && cmd == ProjectCommand.AddNewItem)
			{
				(_Owner._Config.LibraryManager as ZephyrLibraryTarget)?.AddLibraryItem();
			}
		}

		public bool? GetCheckState(object command)
		{
			if (command is ProjectCommand cmd && cmd == ProjectCommand.AddNewItem)
				return _Owner.Model.TargetType == TargetType.AppLibrary;

			return null;
		}
	}
}
