/*
 * Tree node for an ESP-IDF ELF target, shown either as the project itself or, in component mode,
 * as a component. Component mode decides the command set, whether the node can be renamed and
 * which browse object it exposes. The edit label is read from PROJECT_NAME in the primary Makefile
 * on disk. Rename writes that same variable through the component handler's makefile cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;

internal partial class EspIdfProject2 : SourceItemNode, EditableNode
{
    readonly EspIdfProject m_ESPIDFCOI;
    readonly bool FIsComponentMode;

    /// <summary>
    /// Despite the name, this is the underlying ELF target.
    /// </summary>
    public ElfBuildTarget HasError => (ElfBuildTarget)SourceItem;
    public bool IsComponentTarget => FIsComponentMode;

    /// <summary>
    /// forceComponentMode also makes the node a single group and picks the source-item commands
    /// instead of a ValueEditorNode with the Properties command.
    /// </summary>
    public EspIdfProject2(EspIdfProject coi, ElfBuildTarget node, bool forceComponentMode = false) : base(coi, node, true, true)
    {
        m_ESPIDFCOI = coi;
        FIsComponentMode = forceComponentMode;
        UpdateFilter(node);
        IsSingleGroup = forceComponentMode;
        if (IsComponentTarget)
            Commands = new SourceItemNode.SourceItemCommands(coi, node, null);
        else
            Commands = new ValueEditorNode(coi, node, null, ProjectTreeCommand.Properties);
    }

    public override bool CanRename() => IsComponentTarget;
    // Shows PROJECT_NAME from the primary Makefile. Any failure, or an empty value, falls back
    // to Label.
    public override string GetEditLabel()
    {
        try
        {
            var mpi = HasError.Record?.MakefileDir ?? throw new Exception("Failed to locate the primary makefile for the current target");
            var makefile = new Makefile(project.GetBrowseSettings(mpi.Path).LocalPath + "\\Makefile", null);
            var name = makefile.GetValue("PROJECT_NAME", 0, -1);
            if (!string.IsNullOrEmpty(name))
                return name;
        }
        catch
        {
        }
        return Label;
    }

    public override void Rename(string name)
    {
        var mpi = HasError.Record?.MakefileDir ?? throw new Exception("Failed to locate the primary makefile for the current target");
        var makefile = project.GetBrowseSettings(mpi.Path + "/Makefile");
        // Uses the Simple operator rather than Append, so the name is assigned to PROJECT_NAME,
        // not added to its value.
        var v = ((EspIdfComponentHandler)project.CodeModelEditor).GetMakefileVariable(makefile, "PROJECT_NAME", null, Makefile.AssignmentOperator.Simple, InsertPosition.After);
        v.Variables = ItemValue.FromString(name);
        ShortName = name;
    }

    protected override IIdentifiable[] GetExtraNodes()
    {
        // Null entries are dropped, so a target without a ConfigurationNode shows only the folder
        // and special-target sources.
        return new IIdentifiable[] { HasError.ConfigurationNode, new FolderNodeSource(HasError), new SpecialTargetsSource(HasError) }.WhereNotNull().ToArray();
    }

    protected override object CreateBrowseObject()
    {
        // Only component nodes get the BrowseProperties page; other nodes use the base browse
        // object.
        if (IsComponentTarget)
            return new BrowseProperties(m_ESPIDFCOI, this);
        return base.CreateBrowseObject();
    }

    protected override void AddProperties(List<PropertyPageEntry> properties)
    {
        base.AddProperties(properties);
    }

    private partial class BrowseProperties : SourceItemNode.BrowseObject
    {
        readonly EspIdfProject m_COI;

        public BrowseProperties(EspIdfProject coi, SourceItemNode project) : base(coi, project)
        {
            m_COI = coi;
        }

        /// <summary>
        /// Null when the target or its folder is unknown.
        /// </summary>
        public string ComponentPath => ((EspIdfProject2)owner).HasError?.Folder?.Path;

        public bool GroupSourcesByPaths
        {
            get
            {
                return _Project.AdvancedModeSettings.GroupSourcesByPaths;
            }
            set
            {
                // Both grouping setters do nothing when the value is unchanged; otherwise they
                // save the settings and reload the sources.
                if (_Project.AdvancedModeSettings.GroupSourcesByPaths == value)
                    return;
                _Project.AdvancedModeSettings.GroupSourcesByPaths = value;
                _Project.SaveSettingsAndReloadSources();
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
                _Project.SaveSettingsAndReloadSources();
            }
        }

        public HeaderScanMode HeaderScanMode
        {
            get
            {
                // Header scan mode lives in the project mode settings, not the advanced ones, and
                // a change saves the settings and reloads the code model.
                return m_COI.ProjectModeSettings.HeaderScanMode;
            }
            set
            {
                if (m_COI.ProjectModeSettings.HeaderScanMode == value)
                    return;
                m_COI.ProjectModeSettings.HeaderScanMode = value;
                _Project.SaveSettings();
                _Project.ReloadCodeModel(false, null);
            }
        }
    }
}
