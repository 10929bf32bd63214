/*
 * Target node for a Raspberry Pi subsystem, shown with the Raspberry Pi icon. After the base fills
 * the item list, the SDK entry is moved out of the ref infos array and into the items list. Its
 * browse object sends CommandId commands to the subsystem's status-query and execute methods,
 * passing null as the second argument. Every other command goes to the base.
 */
using System.Collections.Generic;
using System.Linq;
using ImageIndex = ProjectIcons.ImageIndex;

internal class RaspberryPiTarget : TargetNode
{
	public RaspberryPiTarget(RaspberryPiSubsystem subsystem, ExtendedCodeModel model) : base(subsystem, model)
	{
		ImageIndex = ImageIndex.RaspberryPi;
	}

	protected override void AddTargetItems(List<ProjectItem> items, ExtendedCodeModel model, Dictionary<string, ComponentRegistry.Entry> entries, ref ExtendedCodeModel.ProjectItemInfo[] infos)
	{
		base.AddTargetItems(items, model, entries, ref infos);
		var sdk = infos.FirstOrDefault(x => RaspberryPiSubsystem.IsSdkTarget(x));
		if (sdk != null)
		{
			// Only the first SDK match is dropped, and it is matched by reference. The array is
			// rebuilt so that callers see infos without it.
			infos = infos.Where(x => !ReferenceEquals(x, sdk)).ToArray();
			items.Add((ProjectItem)sdk);
		}
	}

	protected override TargetNode.BrowseObjectBase CreateBrowseObject(ProjectContext3 context)
	{
		return new CommandBrowseObject(context);
	}

	protected class CommandBrowseObject : TargetNode.BrowseObjectBase
	{
		public CommandBrowseObject(ProjectContext3 context) : base(context)
		{
		}

		public override bool? GetCheckState(object command)
		{
			if (command is CommandId id)
				return ((RaspberryPiSubsystem)(object)Subsystem).QueryCommandStatus(id, null);

			return base.GetCheckState(command);
		}

		public override void HandleCommand(ICommandSource source, object command)
		{
			if (command is CommandId id)
			{
				((RaspberryPiSubsystem)(object)Subsystem).ExecuteCommand(id, null);
				return;
			}

			base.HandleCommand(source, command);
		}
	}
}
