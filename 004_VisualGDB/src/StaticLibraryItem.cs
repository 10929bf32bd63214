/*
 * Tree node for one CMake target inside an IDF component model. The constructor and UpdateFilter
 * set its icon and name: targets in default host mode get a unit-test icon and label, static
 * libraries get a package icon, and a "lib" prefix is removed from the path-based name. Deletion
 * is offered only for non-default static libraries whose binary is not the IDF path or the running
 * assembly's directory. The node list drops CMake source entries and puts a unit tests node first,
 * chosen by CreateTestNode from the edition, the model's unit-test mode and the target's
 * HostState. The nested handler sends tree commands to the project model with this item attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO;
using System.Reflection;
using Dravidor;
using MeldeTia.Tools;

#nullable disable
#pragma warning disable CS8632 // The annotation for nullable reference types should only be used in code within a '#nullable' annotations context.

internal partial class StaticLibraryItem : CMakeTargetItem
{
	/// <summary>
	/// The name a test component's node shows, as the component's unit tests node does.
	/// </summary>
	const string TestTargetName = "Unit Tests";

	public StaticLibraryItem(EspIdfCMakeProjectModel parent, ProjectModel2.ProjectTarget target, bool reconfigureBuildCommands = false)
		: base(parent, target, reconfigureBuildCommands)
	{

		// Default-mode targets get the unit-test icon and fixed label; otherwise static libraries
		// get the package icon, and other types keep the base icon.
		if (HostStateExtensions.IsDefaultMode(target))
		{
			IconIndex = VisualGDB.CMakeClient.CMakeImageIndex.UnitTest;
			ShortName = TestTargetName;
		}
		else if (target.RawModel.type == "STATIC_LIBRARY")
			IconIndex = VisualGDB.CMakeClient.CMakeImageIndex.Package;
	}

	public override bool UpdateFilter(object projectImportEntity)
	{
		if (!base.UpdateFilter(projectImportEntity))
			return false;
		BrowseSettings location = Path2;

		// Strips a leading "lib" from the canonical path name, so "libfoo" becomes "foo". A null
		// name stays null.
		var name = PathUtil2.Canonicalize(location.Path);
		if (name?.StartsWith("lib") == true)
			name = name.Substring(3);
		ShortName = name;
		return true;
	}

	public override DeleteFlags GetSupportedDeleteFlags()
	{
		// Only non-default static libraries can be removed (and their files deleted). Every other
		// target reports None.
		if (Target.RawModel.type != "STATIC_LIBRARY")
			return DeleteFlags.None;

		if (HostStateExtensions.IsDefaultMode(Target))
			return DeleteFlags.None;

		// A library whose binary is the IDF path or this assembly's directory stays. Any exception
		// while resolving paths falls back to None.
		try
		{
			// A target with no FullPath skips the path checks and can be removed and deleted.
			if (Target.FullPath != null)
			{
				var file = Path.GetFullPath(Target.FullPath);
				var idfPath = ((EspIdfCMakeProjectModel)project).ProjectInfo?.IdfPath;
				if (idfPath != null && NativePath.ArePathsEqual(file, idfPath))
					return DeleteFlags.None;
				else if (NativePath.ArePathsEqual(file, Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location)))
					return DeleteFlags.None;
			}
			return (DeleteFlags.RemoveFromProject | DeleteFlags.DeleteFromStorage);
		}
		catch
		{
			return DeleteFlags.None;
		}
	}

	/// <summary>
	/// The flag is passed to RemoveComponent unchanged. Nothing happens when the edit manager is
	/// not an EspIdfProject3.
	/// </summary>
	public override void Delete(bool value)
	{
		(project.EditManager as EspIdfProject3)?.RemoveComponent(Target, value);
	}

	public override bool CanRename() => false;

	protected override void PrependExtraNodes(ref IEnumerable<IIdentifiable> nodes)
	{
		base.PrependExtraNodes(ref nodes);
		// CMake source nodes are removed, and the test node goes first. WhereNotNull drops it when
		// CreateTestNode returns null.
		nodes = nodes.Where(n => !(n is ProjectModel2.CMakeSource)).PrependSlow(CreateTestNode()).WhereNotNull();
	}

	/// <summary>
	/// Without the edition there is no test node. Outside unit-test mode the node is Basic.
	/// Unsupported tests with no test target, or an Excluded state, give no node. A Configured
	/// state gives its existing test target, otherwise Custom while loading or Debug. No state or
	/// any other kind gives Full. UnitTestsItem labels Debug as "(disabled)" and Custom as
	/// "(loading)".
	/// </summary>
	private IIdentifiable CreateTestNode()
	{
		if (!EditionChecker.IsAvailable(EditionChecker.Edition.Custom, false))
			return null;

		if (!((EspIdfCMakeProjectModel)project).IsUnitTestMode)
			return new TestSubsystem(Target, TestSubsystem.TestMode.Basic);

		var state = Target.State as HostState;
		if (state != null && state.TestTarget == null && state.TestsUnsupported)
			return null;
		if (state != null && state.Kind == HostState.HostStateKind.Excluded)
			return null;

		if (state != null && state.Kind == HostState.HostStateKind.Configured)
		{
			if (state.TestTarget != null)
				return state.TestTarget;
			if (state.IsLoading)
				return new TestSubsystem(Target, TestSubsystem.TestMode.Custom);
			return new TestSubsystem(Target, TestSubsystem.TestMode.Debug);
		}

		return new TestSubsystem(Target, TestSubsystem.TestMode.Full);
	}

	protected override CMakeTargetItem.TargetItemNode CreateNode()
	{
		return new ExecutionHandler(this);
	}

	protected class ExecutionHandler : CMakeTargetItem.TargetItemNode
	{
		private readonly StaticLibraryItem item;

		private EspIdfCMakeProjectModel Model => (EspIdfCMakeProjectModel)item.project;

		public ExecutionHandler(StaticLibraryItem item)
			: base(item)
		{
			this.item = item;
		}

		public override bool? GetCommandState(object command)
		{
			if (command is ProjectTreeCommand command2)
				return Model.CanExecuteCommand(command2, item);

			if (command is CommandId id)
			{
				switch (id)
				{
					case CommandId.Rename:
					case CommandId.Unload:
					case CommandId.Remove:
						return false;
					case CommandId.SetAsStartupComponent:
						return true;
					case CommandId.DisableUnitTests:
						// Enabled only for targets in default host mode, which the constructor
						// shows as unit-test nodes.
						return item?.Target != null && HostStateExtensions.IsDefaultMode(item.Target);
					case CommandId.ManageDependencies:
						return true;
				}
			}

			return base.GetCommandState(command);
		}

		public override void ExecuteCommand(ICommandSource args, object command)
		{
			if (command is ProjectTreeCommand command2)
			{
				((EspIdfCMakeProjectModel)item.project).ExecuteCommand(command2, item);
				return;
			}

			if (command is CommandId id)
			{
				if (id == CommandId.SetAsStartupComponent)
					Model.SetMainComponent(item.Target.RawModel.name);
				else if (id == CommandId.DisableUnitTests)
				{
					// With no HostState or no test target, the command does nothing here.
					var testTarget = (item?.Target?.State as HostState)?.TestTarget;
					if (testTarget != null)
						Model.UpdateTestComponents(new ProjectModel2.ProjectTarget[] { testTarget }, false);
				}
				else if (id == CommandId.ManageDependencies)
					Model.ModelBuilder.ManageDependencies(item.Target);
			}

			// Every CommandId also reaches the base handler after any handling above. Only
			// ProjectTreeCommand returns early.
			base.ExecuteCommand(args, command);
		}
	}
}
