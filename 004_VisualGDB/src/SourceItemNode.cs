/*
 * Shows a build target as a project-tree node whose children are the target's source and header
 * files. UpdateFilter accepts a target only if its path matches this node. It then sorts the files
 * into filters by extension category and, according to the project's grouping settings, nests them
 * by type, by path or through the subclass hooks ShouldGroup, GroupChildren and GetExtraNodes.
 * Property pages come from overridable factories, and a nested handler maps tree, context and
 * debug commands onto the project.
 */
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

class SourceItemNode : EmbeddedTreeNode, ITargetHolder<BuildTarget2>
{
 public class BrowseObject
 {
 protected readonly SourceItemNode owner;
 protected readonly BuildSystemBase _Project;
 public BrowseObject(BuildSystemBase project, SourceItemNode item)
 {
 _Project = project;
 owner = item;
 }
 public string Name
 {
 get
 {
 return owner.Label;
 }
 }
 public string FullPath
 {
 get
 {
 return owner.SourceItem?.FullPath;
 }
 }
 }
 public bool HasError
 {
 get
 {
 return hasError;
 }
 set
 {
 // Shows the error icon while set and the target's own icon once cleared, so SourceItem must be
 // non-null before this setter runs.
 IconIndex = value ? ExternalProjectImages.ExternalProjectImageIndex.Error : SourceItem.ImageIndex;
 hasError = value;
 }
 }
 public BuildTarget2 SourceItem;
 System.Type itemType;
 bool hasError;
 readonly bool isStandalone;
 public SourceItemNode(BuildSystemBase buildSystem, BuildTarget2 item, bool standalone = false, bool deferUpdate = false) : base(buildSystem, true)
 {
 this.SourceItem= item;
 isStandalone= standalone;
 if (standalone)
 {
 Path2= buildSystem.ProjectLocation;
 }
 else
 {
 Path2= buildSystem.GetBrowseSettings(item.FullPath);
 if (Path2.Path==null)
 Path2=default(BrowseSettings);
 }
 itemType= item.GetType();
 Style= DefaultFolderKind.Target;
 IconIndex= item.ImageIndex;
 // With deferUpdate the children stay empty until UpdateFilter is called later; otherwise they are
 // built here from the constructor's item, before Commands is assigned.
 if (!deferUpdate)
 UpdateFilter(item);
 Commands= new SourceItemCommands(project,item);
 }
 protected virtual IIdentifiable[] GetExtraNodes()
 {
 return new IIdentifiable[0];
 }
 protected virtual bool ShouldGroup(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FilterDefinition filter)
 {
 return false;
 }
 protected virtual IEnumerable<IIdentifiable> GroupChildren(IEnumerable<SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode> files)
 {
 return null;
 }
 public override bool UpdateFilter(object obj)
 {
 BuildTarget2 target = obj as BuildTarget2;
 // A target without a full path cannot be placed in the tree and is refused.
 if (target?.FullPath==null)
 return false;
 // Once bound, the node accepts only a target with the same full path, such as a reloaded copy of
 // the same target.
 if (this.SourceItem?.FullPath!=null && this.SourceItem.FullPath!=target.FullPath)
 return false;
 this.SourceItem=target;
 this.ShortName = target.DisplayName ?? PathUtil2.Canonicalize(target.FullPath);
 BrowseSettings settings;
 if (!isStandalone)
 {
 settings = this.Path2;
 // Non-standalone nodes also need the browse settings to match the path and the target's runtime
 // type to equal the type recorded in the constructor. SourceItem and ShortName are already
 // replaced by this point, even when false is returned.
 if (!settings.Matches(target.FullPath) || target.GetType()!=itemType)
 return false;
 }
 // Source files come first, then headers. Each becomes a node with a path relative to the target
 // folder and no permissions, and a null list counts as empty.
 var files = target.SourceFiles.EnsureNotNull()
 .Select(file => new SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode(file.Entry.MakeRelativeTo(target.Folder), this.SourceItem, Permissions.None))
 .Concat(target.HeaderFiles.EnsureNotNull()
 .Select(entry => new SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode(entry.MakeRelativeTo(target.Folder), this.SourceItem, Permissions.None)))
 .ToArray();
 Dictionary<string, SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FilterDefinition> filters = new Dictionary<string, SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FilterDefinition>();
 var fallbackCategory = VisualGDB.Backend.AdvancedProjectHelpers.SourceFileCategories.SourceFileCategory.MakeFallbackCategory(ExternalProjectImages.ExternalProjectImageIndex.File_Generic);
 foreach (var file in files)
 {
 // Unknown extensions go to a generic-file fallback category. A filter is created the first time
 // each distinct FilterName appears, so two extensions that share a category land in one filter.
 var category = project.Images.Categories.Find(PathUtil2.ToFullPath(file.FileExtension)) ?? fallbackCategory;
 SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FilterDefinition
 filter;
 if (!filters.TryGetValue(category.FilterName, out filter))
 filter = filters[category.FilterName] = new SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FilterDefinition(category, target);
 file.kind = category.AssignedIconKey;
 filter.Items.Add(file);
 }
 FolderInfo folder = target.Folder ?? target.Context?.Folder;
 if (project.AdvancedModeSettings.GroupSourcesByTypes)
 {
 foreach (var filter in filters.Values)
 {
 // The hook regroups only the file nodes and keeps any other items after them. An override that
 // returns true from ShouldGroup must also override GroupChildren, because the base version
 // returns null.
 if (ShouldGroup(filter))
 filter.Items = GroupChildren(filter.Items.OfType<SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode>()).Concat(filter.Items.Where(node => !(node is SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode))).ToList();
 else if (project.AdvancedModeSettings.GroupSourcesByPaths)
 filter.Items = ResolveItems(project.AdvancedModeSettings.GroupSourcesByPaths, folder, filter.Items, this.SourceItem, SortOptions.Default, target.ExtraFolders, null).ToList();
 }
 // Extra nodes come first, followed by the filters in ascending Priority order.
 UpdateChildrenRecursively2(GetExtraNodes().Concat(filters.Values.OrderBy(x=>x.Priority).Cast<IIdentifiable>()));
 }
 else
 {
 IEnumerable<IIdentifiable> nodes;
 // Without type grouping, ShouldGroup gets null to decide about the flat file list; otherwise
 // ResolveItems lays the list out according to the path-grouping setting.
 if (ShouldGroup(null))
 nodes = GroupChildren(files);
 else
 {
 nodes = ResolveItems(project.AdvancedModeSettings.GroupSourcesByPaths, folder, files, this.SourceItem, SortOptions.Default, target.ExtraFolders, null);
 }
 UpdateChildrenRecursively2(GetExtraNodes().Concat(nodes));
 }
 return true;
 }
 protected virtual object CreateBrowseObject(){ return new BrowseObject(project,this); }
 /// <summary>
 /// Sealed so that every target uses the "Target Properties" bag; subclasses change its contents
 /// through CreateBrowseObject and AddProperties.
 /// </summary>
 public sealed override BrowseNode CreateProperties()
 {
 PropertyBag properties = new PropertyBag(CreateBrowseObject(), Label, "Target Properties");
 List<PropertyPageEntry>
 items = new List<PropertyPageEntry>();
 AddProperties(items);
 properties.Pages=items.ToArray();
 return properties;
 }
 protected virtual void AddProperties(List<PropertyPageEntry>
 items)
 {
 NodeHelper helper;
 items.AddRange(project.CodeModelEditor.GetItems(this, null, out helper));
 }
 public virtual DeleteFlags GetSupportedDeleteFlags()
 {
 return DeleteFlags.None;
 }
 public virtual string GetEditLabel()
 {
 return null;
 }
 public virtual bool CanRename()
 {
 return false;
 }
 /// <summary>
 /// Only nodes that report delete flags are deleted; the others refuse.
 /// </summary>
 public virtual void Delete(bool deleteFromStorage)
 {
 throw new System.NotSupportedException();
 }
 BuildTarget2 ITargetHolder<BuildTarget2>.Value2
 {
 get
 {
 return SourceItem;
 }
 }
 public virtual void Rename(string name)
 {
 }
 public virtual void OnSavedAs(string name)
 {
 }
 protected class SourceItemCommands : ValueEditorNode, DynamicCommandProvider, ICommandHandler
 {
 public override void ExecuteCommand(ICommandSource args, object command)
 {
 // A command that is handled returns early; any unmatched command falls through to the base
 // handler.
 if (command is ProjectTreeCommand id)
 {
 switch (id)
 {
 case ProjectTreeCommand.CancelInitialization:
 Project.CancelCodeModelUpdate();
 return;
 case ProjectTreeCommand.ReloadProject:
 Project.ReloadCodeModel(true);
 return;
 }
 }
 if (command is ContextCommandId selection)
 {
 if (selection==ContextCommandId.StartDebugging)
 {
 Project.StartDebugSession(false);
 return;
 }
 }
 if (command is CommandGroup group)
 {
 switch (group)
 {
 // Both groups start a debug session and differ only in the flag passed to StartDebugSession.
 case CommandGroup.g:
 Project.StartDebugSession(false);
 return;
 case CommandGroup.l:
 Project.StartDebugSession(true);
 return;
 }
 }
 base.ExecuteCommand(args, command);
 }
 public DynamicCommandItem[] GetCommands(object context)
 {
 // Only the AddCustomShortcuts context gets the project's debugger setup commands; every other
 // context gets null.
 if (context is ContextKind kind)
 {
 if (kind==ContextKind.AddCustomShortcuts)
 return Project.CreateDebuggerSetupCommands();
 }
 return null;
 }
 public override bool? GetCommandState(object command)
 {
 // Cancel and reload are mutually exclusive: cancel is enabled only while a code model update
 // runs, and reload only when none is running.
 if (command is ProjectTreeCommand id)
 {
 switch (id)
 {
 case ProjectTreeCommand.CancelInitialization:
 return Project.IsCodeModelUpdateInProgress;
 case ProjectTreeCommand.ReloadProject:
 return !Project.IsCodeModelUpdateInProgress;
 }
 }
 if (command is ContextCommandId selection)
 {
 if (selection==ContextCommandId.StartDebugging)
 return true;
 }
 if (command is CommandGroup group)
 {
 switch (group)
 {
 // CommandGroup.g has no case here, so its state comes from the base class, while c is always
 // reported as disabled.
 case CommandGroup.l:
 case CommandGroup.l9:
 return Project.CanStartDebugSession;
 case CommandGroup.c:
 return false;
 }
 }
 return base.GetCommandState(command);
 }
 public SourceItemCommands(BuildSystemBase buildSystem, BuildTarget2 item, ProjectTreeCommand? command = null) : base(buildSystem, item, null, command)
 {
 }
 }
}
