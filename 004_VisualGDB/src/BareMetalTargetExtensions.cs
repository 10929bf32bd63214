/*
 * Builds the project-tree nodes for an IDF project's main executable and for its component groups.
 * EspIdfMainItem pairs the executable target, held by its base, with a separate StaticLibraryItem
 * for the main component. UpdateFilter refreshes both from one IdfProjectConfig. The main item's
 * node list mixes config nodes, the main component's children and a partition table object read
 * from the SDK config values. Its nested handler enables build, debug and tree commands from the
 * project's load state and sends them to the project or the project model. ComponentGroupItem
 * lists label placeholders and visible targets of one ComponentInfo, and enables component-adding
 * commands only for custom component groups.
 */
using Dravidor;
using MeldeTia.Tools;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using VisualGDB.CMakeClient;

#nullable disable
#pragma warning disable CS8632 // The annotation for nullable reference types should only be used in code within a '#nullable' annotations context.

internal class EspIdfMainItem : StaticLibraryItem, IImageSelectable
{
	/// <summary>
	/// Item for the main component. It is refreshed before the base target in UpdateFilter, and its
	/// child nodes are shown inline under this node.
	/// </summary>
	private StaticLibraryItem idfTarget;
	/// <summary>
	/// Replaced by every UpdateFilter call that receives an IdfProjectConfig, even when a later
	/// check in that call fails. PrependExtraNodes and Value2 read it.
	/// </summary>
	private IdfProjectConfig projectConfig;

	/// <summary>
	/// The base constructor needs the executable target, so a config without one throws before
	/// idfTarget is built. MainComponent is passed on without a check here; UpdateFilter at the end
	/// returns false if it is null.
	/// </summary>
	public EspIdfMainItem(EspIdfCMakeProjectModel parent, IdfProjectConfig config)
		: base(parent, config.ExecutableTarget ?? throw new Exception("Missing main ESP-IDF target"), false)
	{
		idfTarget = new StaticLibraryItem(parent, config.MainComponent, false);
		IsSingleGroup = true;
		projectConfig = config;
		IconIndex = VisualGDB.CMakeClient.CMakeImageIndex.Espressif;
		UpdateFilter(config);
	}

	/// <summary>
	/// The item of the main component, whose children the main node shows inline; the project's
	/// target list names it in place of the main node.
	/// </summary>
	public StaticLibraryItem MainComponentItem => idfTarget;

	public override bool CanRename() => true;

	public override string GetEditLabel() => Label;

	/// <summary>
	/// Writes the new name through the edit manager before updating the label. The cast assumes the
	/// edit manager is an EspIdfProject3 and throws otherwise.
	/// </summary>
	public override void Rename(string newName)
	{
		((EspIdfProject3)project.EditManager).AddToProjectStatement(newName);
		ShortName = newName;
	}

	/// <summary>
	/// Always resolves against the current config's source directory, so it follows a config
	/// replaced by UpdateFilter.
	/// </summary>
	public override FileLocation Value2 => new FileLocation(System.IO.Path.Combine(projectConfig.SourceDirectory, "CMakeLists.txt"));

	protected override void AddSettingsPages(List<PropertyPageEntry> pages)
	{
		base.AddSettingsPages(pages);
		// Stepping i back after RemoveAt keeps the index on the page that slid into the freed
		// slot. For example, with [A, D1, D2, B], removing D1 at i=1 sets i to 0, and the next
		// pass checks D2 at index 1, so adjacent debug pages are all removed.
		for (int i = 0; i < pages.Count; i++)
		{
			if (pages[i].Page is CMakeTargetItem.TargetDebugSettingsObject)
				pages.RemoveAt(i--);
		}
		// The project's own items go in front of every page the base added.
		pages.InsertRange(0, project.GetSolutionExplorerItems());
	}

	/// <summary>
	/// Returns false for anything that is not an IdfProjectConfig and for a config lacking either
	/// target. The main component is updated first, and because of the short-circuit the base
	/// target is left untouched when that update fails.
	/// </summary>
	public override bool UpdateFilter(object projectImportEntity)
	{
		var config = projectImportEntity as IdfProjectConfig;
		if (config == null)
			return false;
		projectConfig = config;
		if (config.ExecutableTarget == null || config.MainComponent == null)
			return false;

		if (!idfTarget.UpdateFilter(config.MainComponent) || !base.UpdateFilter(config.ExecutableTarget))
			return false;

		// The base call, StaticLibraryItem.UpdateFilter, has set ShortName from the path with any
		// "lib" prefix removed. This line overrides that with the executable target's canonical
		// name.
		ShortName = PathUtil2.Canonicalize(config.ExecutableTarget.RawModel.name);
		return true;
	}

	/// <summary>
	/// Builds the partition table node from SDK config values. Any exception, including a missing
	/// ProjectInfo or SdkConfig, is logged and yields null, which PrependExtraNodes then drops.
	/// </summary>
	private PartitionTableFile CreatePartitionTable()
	{
		try
		{
			var config = ((EspIdfCMakeProjectModel)project).ProjectInfo;
			var sdkConfig = config?.SdkConfig ?? throw new Exception("Missing SDKConfig values");

			var table = new PartitionTableFile { Csv = sdkConfig.Find("PARTITION_TABLE_FILENAME")?.GetString() };
			// Offset stays null when the key is absent.
			table.Offset = (int?)sdkConfig.Find("PARTITION_TABLE_OFFSET")?.GetInteger();

			// SINGLE_APP is tested before TWO_OTA, so it wins if both are true. Anything else
			// counts as Custom.
			if (sdkConfig.Find("PARTITION_TABLE_SINGLE_APP")?.BoolValue ?? false)
				table.Layout = PartitionLayout.SingleApp;
			else if (sdkConfig.Find("PARTITION_TABLE_TWO_OTA")?.BoolValue ?? false)
				table.Layout = PartitionLayout.TwoOta;
			else
				table.Layout = PartitionLayout.Custom;

			// Only relative names are rebased; rooted paths are kept. For example, "table.csv"
			// becomes SourceDirectory\table.csv under Custom, and
			// IdfPath\components\partition_table\table.csv under either built-in layout.
			if (table.Csv != null && !Path.IsPathRooted(table.Csv))
			{
				if (table.Layout == PartitionLayout.Custom)
					table.Csv = Path.Combine(config.SourceDirectory, table.Csv);
				else
					table.Csv = NativePath.CombineAll(new string[] { config.IdfPath, "components", "partition_table", table.Csv });
			}

			return table;
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to create partition table object");
			return null;
		}
	}

	protected override void PrependExtraNodes(ref IEnumerable<IIdentifiable> nodes)
	{
		base.PrependExtraNodes(ref nodes);
		// The list is rebuilt in this order: sdkconfig node, components node, the main component's
		// own children, partition table, extras, then the project's extra sections. WhereNotNull
		// removes any null entry, such as a failed partition table.
		nodes = new IIdentifiable[] { projectConfig.SdkConfigNode, projectConfig.ComponentsNode }
			.Concat(idfTarget.GetChildNodes(false))
			.Concat(new IIdentifiable[] { CreatePartitionTable(), projectConfig.ExtrasNode })
			.Concat(project.GetExtraProjectSections())
			.WhereNotNull();
	}

	/// <summary>
	/// True selects the normal icon and false selects the error icon.
	/// </summary>
	public void SetEspressifImage(bool highlighted)
	{
		IconIndex = highlighted ? VisualGDB.CMakeClient.CMakeImageIndex.Espressif : VisualGDB.CMakeClient.CMakeImageIndex.EspressifError;
	}

	protected override CMakeTargetItem.TargetItemNode CreateNode()
	{
		return new EspIdfExecutionHandler(this);
	}

	protected class EspIdfExecutionHandler : ExecutionHandler
	{
		private readonly EspIdfMainItem mainItem;

		public EspIdfExecutionHandler(EspIdfMainItem item)
			: base(item)
		{
			mainItem = item;
		}

		/// <summary>
		/// StopBuild is enabled only while loading. Build and both start commands are enabled in
		/// any mode except loading. Rebuild is enabled only when fully loaded, so a mode that is
		/// neither loading nor loaded allows Build but not Rebuild. Tree commands go to the model
		/// with no item, and all other commands go to the base.
		/// </summary>
		public override bool? GetCommandState(object command)
		{
			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.StopBuild:
						return Project.LoadState.Mode == NodeMode.Loading;
					case CommandId.CollapseAll:
						return true;
					case CommandId.Build:
					case CommandId.StartDebugging:
					case CommandId.StartWithoutDebugging:
						return Project.LoadState.Mode != NodeMode.Loading;
					case CommandId.Rebuild:
						return Project.LoadState.Mode == NodeMode.Loaded;
				}
			}
			else if (command is ProjectTreeCommand command2)
				return ((EspIdfCMakeProjectModel)mainItem.project).CanExecuteCommand(command2, null);

			return base.GetCommandState(command);
		}

		public override void ExecuteCommand(ICommandSource args, object command)
		{
			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.StopBuild:
						Project.Stop();
						return;
					case CommandId.Build:
						// Passes no specific target to BuildTarget, unlike component nodes that
						// carry their own target.
						Project.BuildTarget(null, VisualGDB.ProjectEngine.VirtualProjectBuildType.Build);
						return;
					case CommandId.Rebuild:
						Project.BuildTarget(null, VisualGDB.ProjectEngine.VirtualProjectBuildType.Rebuild);
						return;
					case CommandId.CollapseAll:
						// Does nothing when no session is active or no sink is returned.
						AppHost.ActionRunner.ActiveSession?.CreateOutputSink(NodeExpansionMode.Collapsed, true)?.OnFinished();
						return;
					case CommandId.StartDebugging:
					case CommandId.StartWithoutDebugging:
						// The same call serves both commands; only the third argument differs by
						// command.
						Project.LaunchDebugSession(Project.ActiveConfiguration, false, id == CommandId.StartWithoutDebugging, null);
						return;
					case CommandId.AddResourceDirectory:
						// Uses the main component's target, not the executable target this node
						// wraps.
						Project.EditManager.AddResourceDirectory(mainItem.idfTarget.Target);
						return;
				}
			}
			else if (command is ProjectTreeCommand command2)
			{
				((EspIdfCMakeProjectModel)mainItem.project).ExecuteCommand(command2, null);
				return;
			}

			// Reached only by CommandIds not handled above and by other command types.
			base.ExecuteCommand(args, command);
		}
	}
}

/// <summary>
/// Folder node over one ComponentInfo. Its children are label placeholders followed by targets not
/// hidden in the edit manager.
/// </summary>
internal class ComponentGroupItem : FolderItemBase<ComponentInfo>
{
	/// <summary>
	/// OtherTarget groups get gear folder icons; every other type gets package folder icons.
	/// </summary>
	public ComponentGroupItem(EspIdfCMakeProjectModel parent, ComponentInfo info)
		: base(parent,
			info.Name,
			info.Type == VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake.TargetType.OtherTarget ? VisualGDB.CMakeClient.CMakeImageIndex.Folder_Gear_Closed : VisualGDB.CMakeClient.CMakeImageIndex.Folder_Package_Closed,
			info.Type == VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake.TargetType.OtherTarget ? VisualGDB.CMakeClient.CMakeImageIndex.Folder_Gear_Open : VisualGDB.CMakeClient.CMakeImageIndex.Folder_Package_Open,
			info)
	{
		// Keyed by the component's UniqueID.
		Path2 = new BrowseSettings(info.UniqueID);
		Commands = new ComponentCommandHandler(this);
	}

	/// <summary>
	/// OtherTarget groups are labelled "Targets"; every other type is labelled "Components".
	/// </summary>
	protected override string GetItemName(ComponentInfo info)
	{
		if (info.Type != VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake.TargetType.OtherTarget)
			return "Components";
		return "Targets";
	}

	protected override IEnumerable<IIdentifiable> GetChildren(ComponentInfo info)
	{
		// Each label becomes a PendingPackage whose Name and UniqueID are both the label. These
		// placeholders come before the visible targets.
		return info.Labels.EnsureNotNull()
			.Select<string, IIdentifiable>(label => new PendingPackage { Name = label, UniqueID = label })
			.Concat(info.Targets.Where(IsVisible).Cast<IIdentifiable>());
	}

	public override bool UpdateFilter(object projectImportEntity)
	{
		return base.UpdateFilter(projectImportEntity);
	}

	private bool IsVisible(ProjectModel2.ProjectTarget target)
	{
		// A target with no state counts as visible; only an explicit IsHidden of true hides it.
		return project.EditManager.GetTargetState(target)?.IsHidden != true;
	}

	/// <summary>
	/// Handles component-adding commands for the group. When the edit manager is not an
	/// EspIdfProject3, the null-conditional call makes execution a no-op.
	/// </summary>
	private class ComponentCommandHandler : ICommandHandler
	{
		private readonly ComponentGroupItem owner;

		public ComponentCommandHandler(ComponentGroupItem owner)
		{
			this.owner = owner;
		}

		public object CommandGroupId => ProjectTreeCommand.ComponentGroup;

		public void ExecuteCommand(ICommandSource args, object command)
		{
			if (command is CommandGroup group)
			{
				// AddNewComponent adds an empty component, and AddExistingComponent adds an
				// existing one.
				if (group == CommandGroup.AddNewComponent || group == CommandGroup.AddExistingComponent)
				{
					(owner.project.EditManager as EspIdfProject3)?.AddComponent(group == CommandGroup.AddNewComponent ? EspIdfProject3.AddKind.Empty : EspIdfProject3.AddKind.ExistingComponent);
					return;
				}
			}
			else if (command is ProjectTreeCommand command2)
			{
				if (command2 == ProjectTreeCommand.AddComponent)
					(owner.project.EditManager as EspIdfProject3)?.AddComponent(EspIdfProject3.AddKind.Empty);
			}
		}

		public bool? QueryCommandState(object command)
		{
			if (command is CommandGroup group)
			{
				if (group == CommandGroup.AddNewComponent || group == CommandGroup.AddExistingComponent)
				{
					// Both group commands are enabled only for CustomComponent groups and disabled
					// for every other type.
					if (owner.UnderlyingObject.Type == VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake.TargetType.CustomComponent)
						return true;
					return false;
				}
			}
			else if (command is ProjectTreeCommand command2)
			{
				if (command2 == ProjectTreeCommand.AddComponent)
					return true;
			}

			// Null is returned for any command this handler does not recognize.
			return null;
		}
	}
}
