/*
 * Presents a Vitis system project as a tree node: its name and state key come from the parsed
 * system node, its children are the embedded projects, and its commands queue system builds
 * through the owning project. The nested browse object shows properties whose edits go into the
 * per-system entry of the Xilinx Vitis build settings. That entry is created on first write, and
 * each write is followed by a configuration update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend;
using static VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.ParsedVitisWorkspace;
using MeldeTia.Tools;

class SystemProjectItem : SnapshotNodeBase<VitisSystemNode>
{
	public SystemProjectItem(VitisProject ui, VitisSystemNode ti) : base(ui, ti, true)
	{
		ImageIndex = TreeIcons.ImageIndex.Module;
		AlwaysShowSubItems = true;
	}
	protected override void InitializeFromSystem(VitisSystemNode ti)
	{
		{
			DisplayName = ti.Name ?? "???";
		}
		// Nodes whose app has a project file are keyed by that file; otherwise the node's unique
		// ID is used as the state key.
		string projectPath = ti.App?.ProjectFile;
		if(ti.App?.ProjectFile != null)
			StateKey = Project.MakeFileRef(projectPath);
		else
			StateKey = new DefaultSettings(ti.UniqueID);
	}
	
	protected override BrowseObjectHost<VitisProject, TreeIcons.ImageIndex, ParsedTarget, BuildSettings, VitisSystemNode>.BrowseObject CreateBrowseObject()
	{
	return new BrowseObjectImpl(this).Annotate(UI, "System Project");
	}
	protected override IEnumerable<ProjectItem> GetChildItems(VitisSystemNode ti)
	{
		return ti.EmbeddedProjects;
	}
	public override object Kind{get{return CommandId.System;}}
	protected override bool? CanExecuteCommand(object suggestedKey)
	{
		switch(suggestedKey)
		{
			case CommandId.SDK:
			case CommandId.BuildSystem:
			case CommandId.StandaloneBSP:
				// A null toolchain status counts as idle, because only an explicit IsBusy of true
				// disables these three commands.
				return AppHost.Toolchain2.Status?.IsBusy != true;
			default:
				return base.CanExecuteCommand(suggestedKey);
		}
	}		
	protected override void ExecuteCommand(ICommandSource state, object suggestedKey)
	{
		switch(suggestedKey)
		{
			case CommandId.SDK:
				// All three commands queue a system build of this node alone. BuildSystem also
				// sets Rebuild, and the three commands differ in the two flags passed to
				// QueueBuild.
				Project.QueueBuild(new BuildRequest.SystemBuild {Projects = new[]{CurrentItem.Name}}, false, false);
				break;
			case CommandId.BuildSystem:
				Project.QueueBuild(new BuildRequest.SystemBuild {Projects = new[]{CurrentItem.Name}, Rebuild = true}, false, true);
				break;
			case CommandId.StandaloneBSP:
				Project.QueueBuild(new BuildRequest.SystemBuild {Projects = new[]{CurrentItem.Name}}, true, true);
				break;
			default:
				base.ExecuteCommand(state, suggestedKey);
				break;
		}
	}

	public class BrowseObjectImpl : BrowseObjectHost<VitisProject, TreeIcons.ImageIndex, ParsedTarget, BuildSettings, VitisSystemNode>.BrowseObjectBase<SystemProjectItem>
	{
		public string Name { get { return Object?.Name; } }
		public string FullPath { get { return Object?.App?.ProjectFile; } }

		/// <summary>
		/// Looks up the settings entry whose SystemName matches the app name. With create set, a
		/// missing entry is appended to SystemProjects. When there is no app name or no Xilinx
		/// build settings, create returns a fresh object not attached to the configuration, so
		/// setters can still write to it.
		/// </summary>
		XilinxVitisBuildSubsystemSettings.SystemProjectSettings ProvideSubsystemSettings(bool create = false)
		{
			string systemName = Object?.App?.Name;
			if(systemName != null)
			{
				var settings = _Item.Project.BuildConfiguration?.Build as XilinxVitisBuildSubsystemSettings;
				if(settings != null)
				{
					var systemSettings = settings.SystemProjects?.FirstOrDefault(s => s.SystemName == systemName);
					if(systemSettings == null && create)
						settings.SystemProjects = settings.SystemProjects.EnsureNotNull().AppendSlow(systemSettings = new XilinxVitisBuildSubsystemSettings.SystemProjectSettings {SystemName = systemName}).ToArray();

					return systemSettings;
				}
			}
			return create ? new XilinxVitisBuildSubsystemSettings.SystemProjectSettings() : null;
		}
		public string PlatformFile
		{
			get { return ProvideSubsystemSettings()?.PlatformFileOverride ?? Object?.App?.PlatformFile; }
			set
			{
				// Choosing the app's own platform file clears the override, so the getter falls
				// back to the parsed value again.
				if(value == Object?.App?.PlatformFile)
					value = null;
				ProvideSubsystemSettings(true).PlatformFileOverride = value.NullIfEmpty();
				_Item.Project.UpdateConfiguration();
			}
		}

		[DisplayLabel("BIF file path", null)]
		public string BIFFile
		{
			get { return ProvideSubsystemSettings()?.BIFFile; }
			set
			{
				ProvideSubsystemSettings(true).BIFFile = value.NullIfEmpty();
				_Item.Project.UpdateConfiguration();
			}
		}

		public BrowseObjectImpl(SystemProjectItem item) : base(item)
		{
		}
	}
}
