/*
 * Builds two kinds of nodes for the project tree: references to a BSP or test framework, and
 * embedded resources. FrameworkReferenceItem looks at the state of the referenced target. For BSP
 * or test framework data it sets its own icon, label and browse path, turns off deletion and picks
 * a matching property page. EmbeddedResourceItem wraps one ResourceEntry. Whether that resource's
 * linked target has an owner decides the node's label, icon, delete options and renaming. Its
 * command handler opens the resource header, finds the resource symbol in the memory explorer, or
 * shows the linked target's backtrace.
 */
using VisualGDB.CMakeClient;

internal class FrameworkReferenceItem : ReferenceItem
{
 /// <summary>
 /// UpdateFilter sets this and GetSupportedDeleteFlags reads it, so it only reflects the current
 /// target after UpdateFilter has run.
 /// </summary>
 private bool isFrameworkReference;

 public FrameworkReferenceItem(CMakeProject parent, ProjectModel2.ReferenceEntry item) : base(parent, item)
 {
 }

 public override bool UpdateFilter(object obj)
 {
  // When the base rejects the object, the flag and display fields keep their earlier values.
  if (!base.UpdateFilter(obj))
   return false;

  // Reset first, so a target whose state is no longer BSP or test framework data falls back to the
  // base delete flags.
  isFrameworkReference = false;

  object source = HandlerSource;
  var bsp = source as FrameworkKinds.BspData;
  if (bsp != null)
  {
   IconIndex = CMakeImageIndex.Chip;
   // Example: target 'core' with device 'DEV1' is labeled 'core (DEV1)'. A stand-alone BSP is
   // 'core (Stand-alone)' whatever its device. With neither, the label the base set stays.
   if (bsp.IsStandalone)
    ShortName = Reference.TargetName + " (Stand-alone)";
   else if (!string.IsNullOrEmpty(bsp.DeviceName))
    ShortName = Reference.TargetName + " (" + bsp.DeviceName + ")";
   isFrameworkReference = true;
   Path2 = new BrowseSettings("ref://bsp/" + Reference.TargetName);
  }
  else if (source is FrameworkKinds.TestFrameworkData test)
  {
   IconIndex = CMakeImageIndex.UnitTest;
   ShortName = test.Framework?.Name ?? Reference.TargetName;
   Path2 = new BrowseSettings("ref://testfw/" + Reference.TargetName);
   isFrameworkReference = true;
  }

  return true;
 }

 public override DeleteFlags GetSupportedDeleteFlags()
 {
  // Framework references offer no delete options at all; other references keep the base options.
  if (!isFrameworkReference)
   return base.GetSupportedDeleteFlags();
  return DeleteFlags.None;
 }

 /// <summary>
 /// Read fresh on each access, so the browse objects below follow the target's current state.
 /// </summary>
 private object HandlerSource => Reference.Target.State;

 public override BrowseNode CreateProperties()
 {
  // Chooses the page by the same state types UpdateFilter checks; any other state gets the base
  // page.
  var data = Reference?.Target.State;
  BrowseNode node;
  if (data is FrameworkKinds.BspData)
   node = new PropertyBag(new BSPBrowseObject(this), Label, "BSP Reference");
  else if (data is FrameworkKinds.TestFrameworkData)
   node = new PropertyBag(new TestFWBrowseObject(this), Label, "Test Framework Reference");
  else
   node = base.CreateProperties();
  return node;
 }

 /// <summary>
 /// Property object for a BSP reference; each property returns null when the state is not BSP data
 /// or a link in the chain is null.
 /// </summary>
 public class BSPBrowseObject
 {
  private readonly FrameworkReferenceItem _Item;

  FrameworkKinds.BspData Extension => _Item.HandlerSource as FrameworkKinds.BspData;
  public BSPBrowseObject(FrameworkReferenceItem sourceFileItem) { _Item = sourceFileItem; }

  public string Name => Extension?.LoadedBsp?.BSP?.PackageDescription;
  public string ID => Extension?.LoadedBsp?.BSP?.PackageID;
  public string Version => Extension?.LoadedBsp?.BSP?.PackageVersion;
  public string Directory => Extension?.LoadedBsp?.Directory;
  public string DeviceName => Extension?.DeviceName;
 }

 /// <summary>
 /// Same shape as BSPBrowseObject, reading the test framework's name, ID and version and the data's
 /// directory.
 /// </summary>
 public class TestFWBrowseObject
 {
  private readonly FrameworkReferenceItem _Item;

  FrameworkKinds.TestFrameworkData Extension => _Item.HandlerSource as FrameworkKinds.TestFrameworkData;
  public TestFWBrowseObject(FrameworkReferenceItem sourceFileItem) { _Item = sourceFileItem; }

  public string Name => Extension?.Framework?.Name;
  public string ID => Extension?.Framework?.ID;
  public string Version => Extension?.Framework?.Version;
  public string Directory => Extension?.Directory;
 }
}

internal class EmbeddedResourceItem : FileItemBase, ITargetHolder<ProjectModel2.ProjectTarget>, EditableNode
{
 private ResourceEntry resource;

 public ResourceEntry Resource
 {
  get { return resource; }
  private set { resource = value; }
 }

 /// <summary>
 /// The generic icon is set before UpdateFilter runs, so the application icon UpdateFilter gives
 /// to owned resources is kept.
 /// </summary>
 public EmbeddedResourceItem(BspCMakeProject workspace, ResourceEntry resource) : base(workspace, false)
 {
  Resource = resource;
  IconIndex = CMakeImageIndex.File_Generic;
  UpdateFilter(resource);
  Commands = new ResourceCommandHandler(this);
 }

 public ProjectModel2.ProjectTarget Value2 => Resource.LinkedTarget;
 /// <summary>
 /// Non-null only when the linked target's state is resource-owner data; many members below branch
 /// on it.
 /// </summary>
 public ProjectModel2.ProjectTarget OwnerNode => (Resource?.LinkedTarget?.State as FrameworkKinds.ResourceOwnerData)?.Owner;

 public override bool UpdateFilter(object obj)
 {
  // Any other object is rejected with false and the node is left unchanged.
  if (obj is ResourceEntry pk)
  {
   Resource = pk;
   // The browse path holds the stored full path and its resolved form.
   Path2 = new BrowseSettings(pk.File.FullPath, NativePath.GetFullPathOrThrow(pk.File.FullPath), false);

   // An owned resource shows the owning target's raw name with the application icon.
   if (OwnerNode != null)
   {
    ShortName = OwnerNode.RawModel.name;
    IconIndex = CMakeImageIndex.File_Application;
   }
   else
   {
    IconIndex = CMakeImageIndex.File_Generic;

    // The display setting decides between the resource's Name in SymbolName mode and the file's
    // StoredName otherwise.
    if (AppHost.ActionRunner.Settings.CMake.ResourceDisplayMode == ResourceDisplayMode.SymbolName)
     ShortName = pk.Name;
    else
     ShortName = pk.File.Name;
   }
   return true;
  }
  return false;
 }

 public DeleteFlags GetSupportedDeleteFlags()
 {
  // A resource without an owner can also be deleted from storage and, per CanRename, renamed. An
  // owned one can only be removed from the project.
  if (OwnerNode == null)
   return (DeleteFlags.RemoveFromProject | DeleteFlags.DeleteFromStorage);
  return DeleteFlags.RemoveFromProject;
 }

 public string GetEditLabel() => Resource.Name;
 public bool CanRename() => OwnerNode == null;

 public void Delete(bool deleteFile)
 {
  // The linked target is removed first. The file is deleted only when deleteFile is set, using the
  // path Resource still holds.
  project.EditManager.RemoveTarget(Resource?.LinkedTarget, false);

  if (deleteFile)
   System.IO.File.Delete(Resource.File.FullPath);
 }

 public override bool IsExpandable()
 {
  return false;
 }

 public void Rename(string name)
 {
  project.EditManager.RenameTarget(Resource?.LinkedTarget, name);
 }

 public void OnSavedAs(string name)
 {
 }

 public override BrowseNode CreateProperties()
 {
  BuildTools.BuildRuleInfo info;
  // The pages come from the edit manager for this node.
  return new PropertyBag(new BrowseObject(this), Label, "Resource Properties") { Pages = project.EditManager.GetItems(this, null, out info) };
 }

 public class BrowseObject
 {
  private readonly EmbeddedResourceItem _Item;

  public BrowseObject(EmbeddedResourceItem embeddedResourceItem) { _Item = embeddedResourceItem; }
  public string Path => _Item.Resource?.File?.FullPath;
  public string Name => _Item.Resource?.Name;
  public string ResourceHeader => _Item.Resource?.Header;
  public string Section => _Item.Resource?.Section;
 }

 private class ResourceCommandHandler : ICommandHandler
 {
  private readonly EmbeddedResourceItem resourceItem;

  public ResourceCommandHandler(EmbeddedResourceItem item)
  {
   this.resourceItem = item;
  }

  public object CommandGroupId => CommandId.ResourceMenu;

  public void ExecuteCommand(ICommandSource args, object command)
  {
   if (command is CommandId id)
   {
    switch (id)
    {
     case CommandId.OpenResourceHeader:
      // The header path is resolved to a full path before it is opened in the editor.
      AppHost.ActionRunner.ActiveSession.OpenSolutionRelativePath(NativePath.GetFullPathOrThrow(resourceItem.Resource.Header), -1, -1, CsvOpenMode.OpenInEditor);
      return;
     case CommandId.GoToMemoryExplorer:
      var navigator = AppHost.ActionRunner.ActiveSession.OpenToolWindow(ToolWindowKind.MemoryExplorer) as ISymbolNavigator;
      // A warning appears only when the window is a symbol navigator and navigating to the
      // resource's name fails. Otherwise nothing more happens.
      if (navigator != null && !navigator.NavigateToSymbol(resourceItem.Resource.Name, 0UL))
      {
       Dialogs2.ShowWarning("Could not find the '" + resourceItem.Resource.Name + "' symbol in the project output. Make sure the code explicitly uses the resource, or enable the 'Link When not Used' option.");
       return;
      }
      break;
    }
   }
   else if (command is CommandGroup group)
   {
    if (group == CommandGroup.ShowBacktrace)
    {
     resourceItem.project.ShowTargetBacktrace(resourceItem.Resource?.LinkedTarget);
     return;
    }
   }
  }

  public bool? QueryCommandState(object command)
  {
   // Reports exactly the three commands ExecuteCommand handles as enabled, and null for anything
   // else.
   if (command is CommandId id)
   {
    if (id == CommandId.OpenResourceHeader || id == CommandId.GoToMemoryExplorer)
     return true;
   }
   else if (command is CommandGroup group)
   {
    if (group == CommandGroup.ShowBacktrace)
     return true;
   }
   return null;
  }
 }
}
