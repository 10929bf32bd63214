/*
 * Presents an ESP-IDF target as a project tree group. The main project is expanded by default,
 * acts as the project root and uses a basic data context. It also exposes a browse object with
 * source-grouping and header-scan settings. Other targets use a target data context whose command
 * opens project properties. Both the displayed name and a rename go through the PROJECT_NAME
 * variable of the Makefile in the target's primary makefile directory.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

#nullable enable

internal partial class ESPIDFTargetGroup : Group, IConfigurableComponentSupport
{
	public ESPIDFTarget Target => (ESPIDFTarget)Item;

	public bool IsMainProject => isMainProject;

	public ESPIDFTargetGroup(ExternalProject core, ESPIDFTarget target, bool isMainProject = false)
		: base(core, target, true, true)
	{
		ownerProject = core;
		this.isMainProject = isMainProject;
		DataContextInitialized(target);
		((HierarchyBase<ProjectNodeContext, ExternalProjectIcons.ExternalProjectImageIndex, CodeModelTarget>)this).IsExpandedByDefault = isMainProject;
		if (IsMainProject)
			DataContext = new Group.BasicDataContext(core, target, default(CommandId?));
		else
			DataContext = new TargetDataContext(core, target, null, CommandId.ProjectProperties);
	}

	public override bool IsProjectRoot => IsMainProject;

	public override string DisplayName
	{
		get
		{
			try
			{
				// The throw for a missing descriptor or directory lands in the catch below, so any
				// lookup or parse failure falls back to DefaultName instead of surfacing.
				ProjectDirectory directory = Target.Descriptor?.PrimaryMakefileDirectory ?? throw new Exception("Failed to locate the primary makefile for the current target");
				var makefile = new Makefile(Project.Resolve(directory.Path).FullPath + "\\Makefile", null);
				string name = makefile.GetVariableValue("PROJECT_NAME", 0, -1);
				// A Makefile without PROJECT_NAME, or with an empty value, also falls back to
				// DefaultName.
				if (!string.IsNullOrEmpty(name))
					return name;
			}
			catch
			{
			}
			return DefaultName;
		}
	}

	public override void Rename(string newName)
	{
		// Unlike DisplayName, nothing here catches this exception, so a rename on a target without
		// a primary makefile directory fails to the caller.
		ProjectDirectory directory = Target.Descriptor?.PrimaryMakefileDirectory ?? throw new Exception("Failed to locate the primary makefile for the current target");
		NullSettings makefile = Project.Resolve(directory.Path + "/Makefile");
		((ESPIDFExtensionContext)Project.Extension).EditMakefileVariable(makefile, "PROJECT_NAME", null, Makefile.AssignmentKind.Simple, MakefileEditMode.FirstAssignment).Value = MakefileValue.FromString(newName);
		displayNameOverride = newName;
	}

	protected override TreeItem[] GetSpecialNodes()
	{
		// WhereNotNull drops ConfigurationNode when the target has none, leaving just the two
		// source nodes, which differ only by their boolean flag.
		return new TreeItem[] { Target.ConfigurationNode, new ESPIDFSourceNode(Target, false), new ESPIDFSourceNode(Target, true) }.WhereNotNull().ToArray();
	}

	protected override object GetBrowseableObject()
	{
		// Only the main project gets the richer browse object; other targets keep the base group's
		// one.
		if (IsMainProject)
			return new ProjectBrowseObject(ownerProject, this);
		return base.GetBrowseableObject();
	}

	protected override void CollectSourceFiles(List<SourceFile> files)
	{
		base.CollectSourceFiles(files);
	}

	private partial class ProjectBrowseObject : Group.BrowseObject
	{
		public ProjectBrowseObject(ExternalProject core, Group group) : base(core, group)
		{
			project = core;
		}

		public string SourceDirectory => ((ESPIDFTargetGroup)Owner).Target?.SourceRoot?.Path;

		public bool GroupSourcesByPaths
		{
			get => _Project.DataContext.GroupSourcesByPaths;
			set
			{
				// An unchanged value returns early, so setting the same option does not rebuild
				// the children.
				if (_Project.DataContext.GroupSourcesByPaths == value)
					return;
				_Project.DataContext.GroupSourcesByPaths = value;
				_Project.RefreshChildren();
			}
		}

		public bool GroupSourcesByTypes
		{
			get => _Project.DataContext.GroupSourcesByTypes;
			set
			{
				if (_Project.DataContext.GroupSourcesByTypes == value)
					return;
				_Project.DataContext.GroupSourcesByTypes = value;
				_Project.RefreshChildren();
			}
		}

		public HeaderScanMode HeaderScanMode
		{
			get => project.Settings.HeaderScanMode;
			set
			{
				// The header scan mode lives in project settings, so a real change marks the
				// project modified and refreshes its properties rather than its children.
				if (project.Settings.HeaderScanMode == value)
					return;
				project.Settings.HeaderScanMode = value;
				_Project.MarkModified();
				_Project.RefreshProjectProperties(false, null);
			}
		}
	}
}
