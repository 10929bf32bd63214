/*
 * Represents one ESP-IDF project or component node in the project tree. A component uses the
 * default tree provider and exposes its own browse object with grouping and header-scan options. A
 * project uses a filtered tree provider. The project name is read from and written to PROJECT_NAME
 * in the target's Makefile. Writes go through the host's EspIdfComponentManager so they share its
 * makefile documents.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

internal class EspIdfProject : ProjectBase, IProjectSettings
{
	readonly ServiceProvider services;
	readonly bool isComponent;

	public ProjectFileItem FileItem => (ProjectFileItem)Item;
	public bool IsComponent => isComponent;

	public EspIdfProject(ServiceProvider services, ProjectFileItem item, bool isComponent = false)
		: base(services, item, true, true)
	{
		this.services = services;
		this.isComponent = isComponent;
		AttachItem(item);
		ShowAsComponent = isComponent;

		if (IsComponent)
		{
			TreeProvider = new ProjectBase.DefaultTreeProvider(services, item, null);
			return;
		}

		TreeProvider = new FilteredTreeProvider(services, item, null, TreeFilterMode.Default);
	}

	public override bool HasCustomBrowseObject => IsComponent;

	/// <summary>
	/// Parses PROJECT_NAME from the Makefile next to the target's makefile. A missing makefile, a
	/// parse failure or an empty value all fall back to the node's Text.
	/// </summary>
	public override string ProjectName
	{
		get
		{
			try
			{
				var makefile = FileItem.Target?.Makefile;
				if (makefile == null)
					throw new Exception("Failed to locate the primary makefile for the current target");

				var parser = new MakefileParser(((ProjectContext2)Host).ResolvePath(makefile.Directory).FullPath + "\\Makefile", (string[])null);
				string name = parser.GetVariableValue("PROJECT_NAME", 0, -1);
				if (!string.IsNullOrEmpty(name))
					return name;
			}
			catch
			{
			}

			return Text;
		}
	}

	public override void SetProjectName(string name)
	{
		var makefile = FileItem.Target?.Makefile;
		if (makefile == null)
			throw new Exception("Failed to locate the primary makefile for the current target");

		var makefilePath = ((ProjectContext2)Host).ResolvePath(makefile.Directory + "/Makefile");
		((EspIdfComponentManager)Host.ComponentManager).GetVariable(makefilePath, "PROJECT_NAME", null, AssignmentKind.Immediate, VariableScope.TopLevel).Value = SrcDirList.FromValue(name);
		CachedName = name;
	}

	protected override ProjectNodeChild[] GetChildNodes()
	{
		// SourceGroups can be null and is dropped then. The two ProjectSourceGroup children differ
		// only by their boolean flag.
		return MeldeTia.Tools.DataExtensions.WhereNotNull(new ProjectNodeChild[] { FileItem.SourceGroups, new ProjectSourceGroup(FileItem, false), new ProjectSourceGroup(FileItem, true) }).ToArray();
	}

	protected override object GetSelectedObject()
	{
		if (IsComponent)
			return new ProjectBrowseObject(services, this);

		return base.GetSelectedObject();
	}

	protected override void UpdateProjectTreeMenuOverride(List<PropertyRecord> items)
	{
		base.UpdateProjectTreeMenuOverride(items);
	}

	class ProjectBrowseObject : ProjectBase.BrowseObject
	{
		readonly ServiceProvider services;

		public ProjectBrowseObject(ServiceProvider services, ProjectBase project)
			: base(services, project)
		{
			this.services = services;
		}

		public string RootDirectory => ((EspIdfProject)Owner).FileItem?.RootTarget?.Directory;

		/// <summary>
		/// Both grouping setters return early when the value is unchanged, so the tree is refreshed
		/// only on a real change.
		/// </summary>
		public bool GroupSourcesByPaths
		{
			get
			{
				return _Project.Options.GroupSourcesByPaths;
			}
			set
			{
				if (_Project.Options.GroupSourcesByPaths == value)
					return;
				_Project.Options.GroupSourcesByPaths = value;
				_Project.RefreshTree();
			}
		}

		public bool GroupSourcesByTypes
		{
			get
			{
				return _Project.Options.GroupSourcesByTypes;
			}
			set
			{
				if (_Project.Options.GroupSourcesByTypes == value)
					return;
				_Project.Options.GroupSourcesByTypes = value;
				_Project.RefreshTree();
			}
		}

		/// <summary>
		/// This option lives in the shared settings, not the project options. Changing it updates
		/// the UI state and rechecks file changes to reload everything.
		/// </summary>
		public HeaderScanMode HeaderScanMode
		{
			get
			{
				return services.Settings.HeaderScanMode;
			}
			set
			{
				if (services.Settings.HeaderScanMode == value)
					return;
				services.Settings.HeaderScanMode = value;

				_Project.UpdateUIState();
				_Project.CheckFileChangesAndReloadAll(false, null);
			}
		}
	}
}
