/*
 * Tree node for an mbed target's source folder, shown with a chip icon. Its config and library
 * dependency child nodes are built from the target's LibraryBuildData. It enables the clone-target
 * and board-management commands. Its browse object exposes the target directory and the source
 * grouping options.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

class MbedSourceFolderNode : SourceItemNode
{
	private MbedTarget Target
	{
		get
		{
			return (MbedTarget)base.SourceItem;
		}
	}

	private LibraryBuildData BuildData
	{
		get
		{
			// Null when the target has no node or its source is not LibraryBuildData.
			return Target?.Node?.Source as LibraryBuildData;
		}
	}

	public MbedSourceFolderNode(MbedProjectSubsystem subsystem, MbedTarget target)
		: base(subsystem, target, true, false)
	{
		IsSingleGroup = true;
		IconIndex = ExternalProjectImages.ExternalProjectImageIndex.Chip;
		Commands = new SourceNodeProperties(subsystem, target);
	}

	public override FileLocation Value2
	{
		get
		{
			// The node's location is the project file, not the target directory.
			return new FileLocation(project.ProjectFilePath);
		}
	}

	public override bool UpdateFilter(object item)
	{
		if (!base.UpdateFilter(item))
			return false;

		return true;
	}

	protected override IIdentifiable[] GetExtraNodes()
	{
		// Any child node that Create returns as null is left out.
		return new IIdentifiable[]
		{
			MbedConfigNodes.Create(Target.Context, BuildData),
			LibraryDependencyNodes.Create(Target.Context, BuildData, base.SourceItem)
		}.WhereNotNull().ToArray();
	}

	protected override object CreateBrowseObject()
	{
		return new BrowseObjectImpl((MbedProjectSubsystem)project, this);
	}

	protected override void AddProperties(List<PropertyPageEntry> properties)
	{
		base.AddProperties(properties);
	}

	private class SourceNodeProperties : SourceItemNode.SourceItemCommands
	{
		private readonly MbedProjectSubsystem m_Subsystem;
		private readonly MbedTarget m_Target;

		public SourceNodeProperties(MbedProjectSubsystem subsystem, MbedTarget target)
			: base(subsystem, target, default(ProjectTreeCommand?))
		{
			m_Subsystem = subsystem;
			m_Target = target;
		}

		public override bool? GetCommandState(object command)
		{
			if (command is ProjectTreeCommand id)
			{
				switch (id)
				{
					case ProjectTreeCommand.CloneTarget:
						// Cloning needs a target directory, so it is disabled when there is none.
						// Board management is always available.
						return m_Target?.TargetDirectory != null;
					case ProjectTreeCommand.ManageMbedBoards:
						return true;
				}
			}

			return base.GetCommandState(command);
		}

		public override void ExecuteCommand(ICommandSource args, object command)
		{
			if (command is ProjectTreeCommand id)
			{
				switch (id)
				{
					case ProjectTreeCommand.CloneTarget:
						m_Subsystem.CloneMbedTarget(m_Target.TargetDirectory, m_Target.ProjectDirectory);
						return;
					case ProjectTreeCommand.ManageMbedBoards:
						// Opens the board selection dialog through the project's code model.
						m_Subsystem.CodeModel.ManageMbedPlatforms();
						return;
				}
			}

			base.ExecuteCommand(args, command);
		}
	}

	private class BrowseObjectImpl : SourceItemNode.BrowseObject
	{
		private readonly MbedProjectSubsystem _ESP32Project;

		public BrowseObjectImpl(MbedProjectSubsystem project, SourceItemNode item)
			: base(project, item)
		{
			_ESP32Project = project;
		}

		public string SourceDirectory
		{
			get
			{
				// Null when the node has no target.
				return ((MbedSourceFolderNode)owner).Target?.TargetDirectory;
			}
		}

		public bool GroupModulesByPaths
		{
			get
			{
				return _Project.AdvancedModeSettings.GroupSourcesByPaths;
			}
			// Setting either grouping option reloads sources only when the value actually changes.
			set
			{
				if (_Project.AdvancedModeSettings.GroupSourcesByPaths == value)
					return;

				_Project.AdvancedModeSettings.GroupSourcesByPaths = value;
				_Project.ReloadSources();
			}
		}

		public bool GroupSourcesByTypes
		{
			get
			{
				return _Project.AdvancedModeSettings.GroupSourcesByTypes;
			}
			set
			{
				if (_Project.AdvancedModeSettings.GroupSourcesByTypes == value)
					return;

				_Project.AdvancedModeSettings.GroupSourcesByTypes = value;
				_Project.ReloadSources();
			}
		}
	}
}
