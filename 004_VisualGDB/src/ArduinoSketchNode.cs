/*
 * Builds the project-tree node for an Arduino sketch target. It adds extra child nodes: the core
 * library, a group of the other libraries, an error folder and, when possible, a SPIFFS image
 * node. Sketch image entries are placed under the sketch's root folder hierarchy. A nested command
 * handler sends refresh, flash programming, serial terminal and configuration-log commands to the
 * ArduinoProject and passes every other command to the base class. A nested browse object exposes
 * two source-grouping settings, and changing either one reloads the sources.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.AdvancedProjectHelpers;

internal class ArduinoSketchNode : SourceItemNode
{
	readonly ArduinoProject arduinoProject;
	bool isInitialized;
	CommandHandler commandHandler;

	public ArduinoSketchNode(ArduinoProject project, SketchTarget context)
		: base(project, context, true, true)
	{
		arduinoProject = project;
		// UpdateFilter runs while isInitialized is still false, and the flag is set only after it
		// returns; the command handler is created last.
		UpdateFilter(context);
		isInitialized = true;
		commandHandler = new CommandHandler(project, context);
	}

	protected override IIdentifiable[] GetExtraNodes()
	{
		List<IIdentifiable> nodes = new List<IIdentifiable>();

		ProjectAnalysisResult analysis = SourceItem.Context;

		// The analysis result is cast through object, and when it is not a ProjectNodeContext the
		// method returns an empty array.
		ProjectNodeContext openEmbedded = (object)analysis as ProjectNodeContext;
		if (openEmbedded != null)
		{
			if (openEmbedded.CoreTarget != null)
				nodes.Add(new LibraryNode(openEmbedded, openEmbedded.CoreTarget, true));

			// Targets whose extension is not a FileItem, and the board's core, are left out. The
			// rest are sorted by name, with a missing name sorting as an empty string, so those
			// come first.
			var libraries = (from library in SourceItem.Context.CodeModel.Targets.Values
							 let extension = library.Extension as FileItem
							 where extension != null && !extension.IsCore
							 orderby extension.Library?.Name ?? ""
							 select new LibraryNode(openEmbedded, library, false)).ToArray();

			// The library group node is added even when the query yields no libraries.
			nodes.Add(new FileGroupNode(libraries));

			if (openEmbedded.Error != null)
				nodes.Add(new FolderNode3(openEmbedded.Error));

			// Any exception while building the SPIFFS descriptor or node is logged and swallowed,
			// so the core, library and error nodes already collected are still returned.
			try
			{
				ImageBuilder.ImageDescriptor spiffsInfo = ((ArduinoProject)(object)project).CreateSpiffsBuildInfo();

				// The image node is added only when the board has a SPIFFS partition (the descriptor
				// names its image tool); otherwise no SPIFFS node appears.
				if (spiffsInfo.ToolPath != null)
				{
					var spiffs = new ImageFileNode(spiffsInfo);
					// The image node is refreshed before it is added to the list.
					project.RefreshNode<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>(spiffs, true);
					nodes.Add(spiffs);
				}
			}
			catch (Exception ex)
			{
				Diagnostics2.Log.Error(ex, "failed to create SPIFFS node");
			}
		}

		return nodes.ToArray();
	}

	protected override bool ShouldGroup(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FilterDefinition filter)
	{
		// Only filters that IsSketchImageEntry accepts are grouped, and all others stay ungrouped.
		if (ArduinoProject.IsSketchImageEntry(filter))
			return true;

		return false;
	}

	protected override IEnumerable<IIdentifiable> GroupChildren(IEnumerable<SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode> info)
	{
		// File nodes are keyed by display name, compared with the virtual source folder path
		// comparer.
		var additionGroupsByName = info.ToOverridingDictionary(a => GetPlatformPath(a), VirtualSourceFolder.PathComparer.Instance);
		// The root sketch folder builds its tree from the keyed files, and the result is its
		// children followed by every value of that dictionary.
		return ((object)project as ArduinoProject).ProjectModeSettings.RootSketchFolder
			.CreateBackendObjectRecursively<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>(project, SourceItem, additionGroupsByName, null)
			.Children.Concat(additionGroupsByName.Values.Cast<IIdentifiable>());
	}

	protected override object CreateBrowseObject()
	{
		return new BrowseObjectImpl(arduinoProject, this);
	}

	string GetPlatformPath(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file)
	{
		// A null display name becomes an empty string, so the dictionary key is never null.
		return project.GetItemDisplayName(file) ?? "";
	}

	class CommandHandler : SourceItemNode.SourceItemCommands
	{
		readonly ArduinoProject arduinoProject;

		public CommandHandler(ArduinoProject project, BuildTarget2 target)
			: base(project, target, default(ProjectTreeCommand?))
		{
			arduinoProject = project;
		}

		public override bool? GetCommandState(object command)
		{
			// CommandId.Refresh is always reported as enabled and refreshes the code model.
			if (command is CommandId && (CommandId)command == CommandId.Refresh)
				return true;

			if (command is ProjectTreeCommand)
			{
				// These three commands are always enabled. They handle programming, the device
				// terminal and the configuration log, and all other commands fall through to the base
				// class.
				switch ((ProjectTreeCommand)command)
				{
					case ProjectTreeCommand.ProgramFlash:
					case ProjectTreeCommand.OpenSerialTerminal:
					case ProjectTreeCommand.ShowConfigurationLog:
						return true;
				}
			}

			return base.GetCommandState(command);
		}

		public override void ExecuteCommand(ICommandSource args, object command)
		{
			if (command is CommandId && (CommandId)command == CommandId.Refresh)
			{
				// Refresh reloads the code model and returns without reaching the base handler.
				arduinoProject.ReloadCodeModel(true, null);
				return;
			}

			if (command is ProjectTreeCommand)
			{
				switch ((ProjectTreeCommand)command)
				{
					case ProjectTreeCommand.ProgramFlash:
						// Flash programming goes through the project's prompting path, with true
						// passed as its argument.
						arduinoProject.ProgramWithPrompt(true);
						return;

					case ProjectTreeCommand.OpenSerialTerminal:
						arduinoProject.OpenDeviceTerminal();
						return;

					case ProjectTreeCommand.ShowConfigurationLog:
						// This is the same reload call that Refresh makes, with an extra third
						// argument of true.
						arduinoProject.ReloadCodeModel(true, null, true);
						return;
				}
			}

			// Commands not matched above, including other ProjectTreeCommand values, are left to
			// the base implementation.
			base.ExecuteCommand(args, command);
		}
	}

	class BrowseObjectImpl : SourceItemNode.BrowseObject
	{
		readonly ArduinoProject _ArduinoProject;

		public BrowseObjectImpl(ArduinoProject project, SourceItemNode item) : base(project, item)
		{
			this._ArduinoProject = project;
		}

		public bool GroupSourcesByTypes
		{
			// Both grouping properties read and write through the base class's _Project, not
			// through the _ArduinoProject field.
			get { return _Project.AdvancedModeSettings.GroupSourcesByTypes; }
			set
			{
				// Returning early when the value is unchanged avoids a needless remaking of the tree.
				if (_Project.AdvancedModeSettings.GroupSourcesByTypes == value)
					return;
				_Project.AdvancedModeSettings.GroupSourcesByTypes = value;
				_Project.ReloadSources();
			}
		}

		public bool GroupSourcesByPaths
		{
			get { return _Project.AdvancedModeSettings.GroupSourcesByPaths; }
			set
			{
				// As with GroupSourcesByTypes, an unchanged value returns before the settings are
				// written or the sources reloaded.
				if (_Project.AdvancedModeSettings.GroupSourcesByPaths == value)
					return;
				_Project.AdvancedModeSettings.GroupSourcesByPaths = value;
				_Project.ReloadSources();
			}
		}
	}
}
