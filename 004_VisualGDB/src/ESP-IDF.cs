/*
 * Provides the project tree items for ESP-IDF CMake projects. EspIdfComponentTarget shows one
 * component target: it strips a "lib" prefix from its name, marks library components outside the
 * project directory as build-generated, and sends removal to ComponentProject.RemoveComponent. It
 * also reads private include directories, compile definitions and public include directories from
 * the component's CMake variables. EspIdfMainTarget pairs the main target with a separate
 * component target and takes its data, sources and definition from that one. Its handler enables
 * build and reconfigure commands according to the configuration state. EspIdfComponentNode groups
 * entries under "Components" or "Targets" and offers adding components. LoadingPlaceholderNode
 * shows a path with a " (loading...)" suffix and accepts no data.
 */
using System;
using System.Collections.Generic;
using MeldeTia.Tools;
using System.Linq;
using System.IO;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF.CMake;
using CodeModel = CMakeServerProtocol.Message.Reply.CodeModel;
using ImageIndex = ProjectItemImages.ImageIndex;

class EspIdfComponentTarget : BaseCMakeVirtualProjectItem, IFakeProjectSourceProvider
{
	public EspIdfComponentTarget(ProjectGenerationContext parent, CodeModel.Target target, bool autoCreated = false) : base(parent, target, autoCreated)
	{
		// Library component targets get the package icon, and other targets keep the default.
		if (target.type == LibraryTargetType)
		{
			this.SpecialImageIndex = ImageIndex.Package;
		}
	}

	/// <summary>
	/// After the base accepts, the name is the last segment of UniqueID's path with a leading "lib"
	/// removed, so "libspi_flash" shows as "spi_flash".
	/// </summary>
	public override bool ApplyDisplayName(object newData)
	{
		if (!base.ApplyDisplayName(newData))
			return false;

		var id = UniqueID;
		var name = PathTools.GetFinalPathName(id.ToPath());
		if (name?.StartsWith("lib") == true)
			name = name.Substring(3);
		FakeName = name;
		return true;
	}

	/// <summary>
	/// Non-library targets are never read-only. A library whose source directory lies inside the
	/// project directory is editable, and any other is BuildGenerated. Exceptions from path
	/// handling fall back to None.
	/// </summary>
	public override IsReadOnlyToken LocationKind
	{
		get
		{
			if (base.Target.type != LibraryTargetType)
				return IsReadOnlyToken.None;
			try
			{
				var root = ((ProjectGenerationContext)Project).UnderlyingProject?.ProjectDirectory;
				// Both paths are trimmed and given one trailing separator so only whole
				// directories match: root "C:\p" does not match "C:\proj\x", since "C:\p\" is not
				// a prefix of "C:\proj\x\". Comparison ignores case.
				if (root != null && ((this.Target.sourceDirectory != null) && (Path.GetFullPath(Target.sourceDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar).StartsWith(root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.InvariantCultureIgnoreCase)))
					return IsReadOnlyToken.None;
				return IsReadOnlyToken.BuildGenerated;
			}
			catch
			{
				return IsReadOnlyToken.None;
			}
		}
	}

	/// <summary>
	/// Does nothing when the project's component accessor is not a ComponentProject.
	/// </summary>
	public override void ApplyInclusion(bool force)
	{
		(Project.Components as ComponentProject)?.RemoveComponent(Target, force);
	}

	public override bool CanBeRenamed
	{
		get { return false; }
	}

	protected override void FilterReferenceItems(ref IEnumerable<ModelElement> items)
	{
		base.FilterReferenceItems(ref items);
		// Reference lists are hidden from this node's children.
		items = items.Where(item => !(item is CodeModel.ReferenceList));
	}

	void IFakeProjectSourceProvider.Reload()
	{
		// These members go through ResolveTargetData, which EspIdfMainTarget overrides to use its
		// component target.
		ResolveTargetData().Reload();
	}

	ComponentSettings IFakeProjectSourceProvider.GetSettings()
	{
		return ResolveTargetData().Settings;
	}

	BuildArguments IFakeProjectSourceProvider.GetPrivateIncludeDirectories()
	{
		return ResolveTargetData().GetArguments("COMPONENT_PRIV_INCLUDEDIRS", null, ComponentArgumentParser.ArgumentKind.IncludeDirectories);
	}

	BuildArguments IFakeProjectSourceProvider.GetCompileDefinitions()
	{
		return ResolveTargetData().GetArguments("component_compile_definitions", null, ComponentArgumentParser.ArgumentKind.PreprocessorMacros);
	}
	
	/// <summary>
	/// Replaces the exported public settings page with one whose include directories come from
	/// COMPONENT_ADD_INCLUDEDIRS.
	/// </summary>
	protected override void ReplaceExportedSettings(List<MenuItemData> items)
	{
		base.ReplaceExportedSettings(items);
		for (int i = 0; i < items.Count; i++)
		{
			if (items[i].Item is VisualGDB.CMakeClient.ProjectItems.SettingsObjects.TargetSettingsObject.ExportedPublic)
				items[i] = new MenuItemData() { Text = items[i].Text, Item = new PublicIncludeSettings(this) };
		}
	}

	protected override CMakeContextMenuImplementation CreateNodeHandler()
	{
		return new ComponentNodeHandler(this);
	}

	private class PublicIncludeSettings : VisualGDB.CMakeClient.ProjectItems.SettingsObjects.TargetSettingsObject.ExportedPublic
	{
		public PublicIncludeSettings(BaseCMakeVirtualProjectItem item) : base(item)
		{
		}

		[PropertyDisplayName("Additional Include Directories", "Specifies include directories that will apply for all targets referencing this target EXCEPT this target itself.")]
		public override BuildArguments IncludeDirectories
		{
			get { return _Target.ResolveTargetData().GetArguments("COMPONENT_ADD_INCLUDEDIRS", null, ComponentArgumentParser.ArgumentKind.IncludeDirectories); }
		}
	}

	protected class ComponentNodeHandler : CMakeContextMenuImplementation
	{
		private readonly EspIdfComponentTarget m_Item;

		public ComponentNodeHandler(EspIdfComponentTarget item) : base(item)
		{
			this.m_Item = item;
		}

		/// <summary>
		/// Project-specific commands are decided by the project for this item. Debugging and
		/// startup-target commands are disabled, and everything else goes to the base.
		/// </summary>
		public override bool? GetEnabledState(object commandID)
		{
			switch (commandID)
			{
				case VisualGDBProjectCommand vcmd:
					return ((ProjectGenerationContext)m_Item.Project).GetCommandState(vcmd, m_Item);
				case CMakeProjectCommand cmd:
					switch (cmd)
					{
						case CMakeProjectCommand.StartDebugging:
						case CMakeProjectCommand.StartWithoutDebugging:
						case CMakeProjectCommand.SetAsStartupTarget:
							return false;
					}
					break;
			}
			return base.GetEnabledState(commandID);
		}

		public override void ExecuteCommand(global::IVsMessageLogger output, object commandID)
		{
			switch (commandID)
			{
				case VisualGDBProjectCommand vcmd:
					((ProjectGenerationContext)m_Item.Project).OnMenuCommand(vcmd, m_Item);
					return;
			}
			base.ExecuteCommand(output, commandID);
		}
	}
}

class EspIdfMainTarget : EspIdfComponentTarget, IESPIDF
{
	/// <summary>
	/// Component target created with the main one; it supplies target data, source items and the
	/// component definition to open.
	/// </summary>
	readonly EspIdfComponentTarget AssociatedComponent;
	/// <summary>
	/// Last generation data seen; ApplyDisplayName stores it before checking it.
	/// </summary>
	BuildGenerationWithComponent ESPIDF_CodeModelTarget;

	public override CommonTargetAccessor.TargetData ResolveTargetData()
	{
		// Reads settings from the component target, not the main target.
		return Project.Components.GetTargetData(AssociatedComponent.Target);
	}

	/// <summary>
	/// The base receives the main target, and a missing one throws before anything else is built.
	/// </summary>
	public EspIdfMainTarget(ProjectGenerationContext parent, BuildGenerationWithComponent gen) : base(parent, gen.MainTarget ?? throw new Exception("Missing main ESP-IDF target"), false)
	{
		AssociatedComponent = new EspIdfComponentTarget(parent, gen.ComponentTarget, false);
		AutoDeleted = true;
		ESPIDF_CodeModelTarget = gen;
		SpecialImageIndex = ImageIndex.Espressif;
		// Runs the override below, which also names the associated component.
		ApplyDisplayName(gen);
	}

	public override SourceLocation RootLocation
	{
		get
		{
			return new SourceLocation(((ESPIDFProject)Project).RootDirectory);
		}
	}

	protected override void ReplaceExportedSettings(List<MenuItemData> items)
	{
		base.ReplaceExportedSettings(items);
		for (int i = 0; i < items.Count; i++)
		{
			if (items[i].Item is VisualGDB.CMakeClient.ProjectItems.SettingsObjects.TargetSettingsObject.LinkerGeneral || items[i].Item is TargetDebugSettingsObject)
				items.RemoveAt(i--);
		}
		items.InsertRange(0, Project.ESPIDF_GetProjectConfigurationCommands());
	}

	public override bool ApplyDisplayName(object newData)
	{
		// The data is stored even if a target is missing and false is returned.
		if (!(newData is BuildGenerationWithComponent cci))
			return false;
		ESPIDF_CodeModelTarget = cci;
		if (cci.MainTarget == null || cci.ComponentTarget == null)
			return false;
		this.FakeName = PathTools.GetFinalPathName(cci.MainTarget.name);

		// If the component rejects its target, the base call is skipped. When the base call
		// succeeds, EspIdfComponentTarget.ApplyDisplayName sets FakeName again from UniqueID.
		return AssociatedComponent.ApplyDisplayName(cci.ComponentTarget) && base.ApplyDisplayName((object)cci.MainTarget);
	}

	protected override void FilterReferenceItems(ref IEnumerable<ModelElement> items)
	{
		// Children are the main list file, the config file, the component's sources, the component
		// list file and the query files; the base filter is not applied.
		items = new ModelElement[] { ESPIDF_CodeModelTarget.MainListFile, ESPIDF_CodeModelTarget.ConfigFile }
			.Concat(AssociatedComponent.GetSourceItems())
			.Concat(new ModelElement[] { ESPIDF_CodeModelTarget.ComponentListFile })
			.Concat(Project.GetQueryFiles());
	}

	public void SetActiveImage(bool isMain)
	{
		this.SpecialImageIndex = isMain ? ImageIndex.ESPIDFMainLibrary : ImageIndex.ESPIDFRegularLibrary;
	}

	protected override CMakeContextMenuImplementation CreateNodeHandler()
	{
		return new MainTargetNodeHandler(this);
	}

	protected class MainTargetNodeHandler : ComponentNodeHandler
	{
		private readonly EspIdfMainTarget m_Item;

		public MainTargetNodeHandler(EspIdfMainTarget item) : base(item)
		{
			this.m_Item = item;
		}

		/// <summary>
		/// Build is enabled only when configured, Reconfigure and the log only when not configured,
		/// and reconfigure from scratch only after a failure. Project commands are asked with a
		/// null item, meaning the whole project.
		/// </summary>
		public override bool? GetEnabledState(object commandID)
		{
			switch (commandID)
			{
				case CMakeProjectCommand cmd:
					switch (cmd)
					{
						case CMakeProjectCommand.BuildProject: return ((ESPIDFProject)CurrentProject).ConfigurationStatus.State == CMakeConfigurationState.Configured;
						case CMakeProjectCommand.OpenSettings: return true;
						case CMakeProjectCommand.Reconfigure:
						case CMakeProjectCommand.ShowConfigurationLog: return !(((ESPIDFProject)CurrentProject).ConfigurationStatus.State == CMakeConfigurationState.Configured);
						case CMakeProjectCommand.ReconfigureFromScratch: return ((ESPIDFProject)CurrentProject).ConfigurationStatus.State == CMakeConfigurationState.Failed;
					}
					break;

				case VisualGDBProjectCommand vcmd:
					return ((ProjectGenerationContext)m_Item.Project).GetCommandState(vcmd, null);
			}
			return base.GetEnabledState(commandID);
		}

		public override void ExecuteCommand(global::IVsMessageLogger output, object commandID)
		{
			switch (commandID)
			{
				case CMakeProjectCommand cmd:
					switch (cmd)
					{
						case CMakeProjectCommand.BuildProject: CurrentProject.Build(); return;
						case CMakeProjectCommand.Reconfigure: CurrentProject.Reconfigure(false, false, 0); return;
						case CMakeProjectCommand.ReconfigureFromScratch: CurrentProject.Reconfigure(true, false, 0); return;
						// Opens the default settings page and disposes what ShowSettings returns.
						case CMakeProjectCommand.OpenSettings: VisualGDBServices.Instance.SettingsEditor?.ShowSettings(SettingsPage.Default, true)?.Dispose(); return;
						// Opens the definition of the associated component rather than the main
						// target.
						case CMakeProjectCommand.EditComponentDefinition: CurrentProject.Components.OpenTargetDefinition(m_Item.AssociatedComponent.Target); return;
						case CMakeProjectCommand.ShowConfigurationLog: CurrentProject.ShowConfigurationLog(); return;
					}
					break;

				case VisualGDBProjectCommand vcmd:
					((ProjectGenerationContext)m_Item.Project).OnMenuCommand(vcmd, null);
					return;
			}
			base.ExecuteCommand(output, commandID);
		}
	}
}

class EspIdfComponentNode : LazyCMakeVirtualSubprojectProjectItem<BinaryTarget>
{
	/// <summary>
	/// OtherTarget entries use folder icons, and all others use library icons.
	/// </summary>
	public EspIdfComponentNode(ProjectGenerationContext parent, BinaryTarget component) 
		: base(parent, component.Name, component.Type == TargetType.OtherTarget ? ImageIndex.Folder : ImageIndex.Library, component.Type == TargetType.OtherTarget ? ImageIndex.FolderOpen : ImageIndex.OpenLibrary, component)
	{
		UniqueID = new StableUniqueID(component.UniqueID);
		UIImplementation = new ComponentNodeCommands(this);
	}

	protected override string GetGroupName(BinaryTarget component)
	{
		return component.Type == TargetType.OtherTarget ? "Targets" : "Components";
	}

	protected override IEnumerable<ModelElement> GetChildItems(BinaryTarget component)
	{
		// Children are the extra files as ResourceTarget items, followed by the targets except any
		// whose object library is the main component.
		return component.ExtraFiles.EnsureNotNull().Select(f => (ModelElement)new ResourceTarget(f)).Concat(component.Targets.Where(ProjectFilter).Cast<ModelElement>());
	}

	public override bool ApplyNodeData(object newData)
	{
		return base.ApplyNodeData(newData);
	}

	private bool ProjectFilter(CodeModel.Target t)
	{
		// Keeps targets without a component object library or whose library is not the main
		// component.
		return Project.Components.GetComponentObjectLibrary(t)?.IsMainComponent != true;
	}

	private class ComponentNodeCommands : INodeCommandHandler
	{
		private readonly EspIdfComponentNode m_Node;

		public ComponentNodeCommands(EspIdfComponentNode node)
		{
			this.m_Node = node;
		}

		public object CommandIdentifier => VisualGDBProjectCommand.ComponentGroup;

		public void ExecuteCommand(global::IVsMessageLogger output, object commandID)
		{
			if (commandID is SolutionCommand cmd)
			{
				if (cmd == SolutionCommand.AddNewComponent || cmd == SolutionCommand.AddExistingComponent)
					(m_Node.Project.Components as ComponentProject)?.AddComponent(cmd == SolutionCommand.AddNewComponent);
			}
		}

		/// <summary>
		/// Adding components is enabled only on CustomComponent nodes. Every other command gets
		/// null.
		/// </summary>
		public bool? GetCommandState(object commandID)
		{
			if (commandID is SolutionCommand cmd)
			{
				if (cmd == SolutionCommand.AddNewComponent || cmd == SolutionCommand.AddExistingComponent)
				{
					if (m_Node.Component.Type == TargetType.CustomComponent)
						return true;
					else
						return false;
				}
			}
			return null;
		}
	}
}

class LoadingPlaceholderNode : UntypedProjectItemPlaceholder
{
	public LoadingPlaceholderNode(ProjectGenerationContext prj, ResourceTarget gen) : base(prj, false)
	{
		UniqueID = new StableUniqueID(gen.UniqueID);
		FakeName = gen.Path + " (loading...)";
		SpecialImageIndex = ImageIndex.Package;
	}

	public override bool IsValidTarget(object newData)
	{
		// Never accepts new data, so it is replaced rather than updated.
		return false;
	}
}
