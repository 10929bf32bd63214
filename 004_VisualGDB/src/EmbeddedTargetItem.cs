/*
 * Builds tree nodes for the targets of an embedded CMake project. EmbeddedTargetItem removes
 * BSP-provided headers, the lists file and the dummy source from a target's files, and adds
 * resource and linker-script categories. It also marks BSP-inactive targets and sends platform and
 * linker-script commands to the project view. CoreTargetItem, FrameworkTargetItem and
 * PackageTargetItem build on it. The core node places its BSP target after the first CMake source.
 * Framework and package nodes bind to one framework key, set their own label and icon, and pass
 * framework commands to the project view. FrameworkReferencesFolderItem reorders a references
 * folder so BSP, framework and test references come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.Embedded.CMake;
using VisualGDB.CMakeClient;

internal partial class EmbeddedTargetItem : CMakeTargetItem
{
 public EmbeddedTargetItem(CMakeProject parent, ProjectModel2.ProjectTarget item, bool bold = false) : base(parent, item, bold)
 {
 }

 /// <summary>
 /// The label suffix of a target that the BSP marks inactive on this platform (IS_DUMMY), as
 /// the BSP node shows it.
 /// </summary>
 protected const string BspSuffix = " (inactive)";

 /// <summary>
 /// True only when the target state is BSP framework data marked inactive. Labels, child nodes and
 /// command states all read it.
 /// </summary>
 protected bool IsBspFlagged
 {
  get
  {
   var bsp = Target?.State as FrameworkKinds.BspFramework;
   return bsp != null && bsp.IsInactive;
  }
 }

 protected override void FilterSourceFiles(ref SourceNodeBase<CMakeProject, CMakeImageIndex, ProjectModel2.ProjectTarget>.FileNode[] targets)
 {
  // After the base, filters run in order: BSP-provided headers, then the lists file, then the
  // dummy source. Each pass keeps only the entries that survive it.
  base.FilterSourceFiles(ref targets);

  if (targets != null)
  {
   var bsp = Target.State as FrameworkKinds.BspFramework;
   if (bsp != null && bsp.ProvidedHeaders != null)
   {
    // Paths are normalized and compared ignoring case, so a BSP header is dropped even if its path
    // differs in case. Entries with no display name are dropped too.
    var headers = bsp.ProvidedHeaders.Select(h => NativePath.GetFullPathOrNull(h.File.FullPath)).ToHashSet2(StringComparer.InvariantCultureIgnoreCase);
    targets = targets.ArrayWhere(z => z.DisplayName != null && !headers.Contains(NativePath.GetFullPathOrNull(z.DisplayName)));
   }
  }

  var core = Target.State as FrameworkKinds.CMakeProjectData;
  if (core != null && core.ListsFilePath != null)
   targets = targets.ArrayWhere(z => z.DisplayName != null && !NativePath.IsSamePath(z.DisplayName, core.ListsFilePath));

  // The file comes from the CMake cache value DUMMY_SOURCE_FILE; with no cache or no value this
  // pass is skipped.
  string dummySource = project.CMakeCache?.GetValue("DUMMY_SOURCE_FILE");
  if (dummySource != null)
   targets = targets.ArrayWhere(z => !NativePath.IsSamePath(z.DisplayName, dummySource));
 }

 protected override void PrependExtraNodes(ref IEnumerable<IIdentifiable> children)
 {
  base.PrependExtraNodes(ref children);

  // An inactive BSP target drops every child the base produced. Only the linker script category
  // below can still be added.
  if (IsBspFlagged)
  {
   children = new IIdentifiable[0];
  }
  else
  {
   var bsp = Target.State as FrameworkKinds.BspFramework;
   // The headers FilterSourceFiles removed from the file list reappear here, grouped in one
   // resource category.
   if (bsp != null && bsp.ProvidedHeaders != null)
    children = children.AppendSlow<IIdentifiable>(new EmbeddedResourceCategory(Target, bsp.ProvidedHeaders));
  }

  var core = Target.State as FrameworkKinds.CMakeProjectData;
  if (core != null)
   children = children.AppendSlow<IIdentifiable>(new LinkerScriptCategory(Target, Target, core));
 }

 public override bool UpdateFilter(object obj)
 {
  if (!base.UpdateFilter(obj))
   return false;

  // Example: a target labeled 'startup' that the BSP marks inactive becomes 'startup (inactive)'.
  if (ShortName != null && IsBspFlagged)
   ShortName = ShortName + BspSuffix;

  return true;
 }

 protected override CMakeTargetItem.TargetItemNode CreateNode()
 {
  return new CommandHandler(this);
 }

 protected class CommandHandler : CMakeTargetItem.TargetItemNode
 {
  private readonly EmbeddedTargetItem targetItem;

  public CommandHandler(EmbeddedTargetItem item) : base(item)
  {
   this.targetItem = item;
  }

  private BspCMakeProject BspProject
  {
   get { return (BspCMakeProject)Project; }
  }

  public override bool? GetCommandState(object command)
  {
   if (command is CommandId id)
   {
    // Build commands and disabling are offered only for active targets and enabling only for
    // inactive ones, so each target shows one platform command.
    if (id == CommandId.ExcludeFromBuild || id == CommandId.IncludeInBuild || id == CommandId.DisableForCurrentPlatform)
     return !targetItem.IsBspFlagged;

    if (id == CommandId.EnableForCurrentPlatform)
     return targetItem.IsBspFlagged;
   }
   return base.GetCommandState(command);
  }

  public override void ExecuteCommand(ICommandSource args, object command)
  {
   if (command is CommandId id)
   {
    switch (id)
    {
     // The platform commands return without reaching the base handler. The linker-script commands
     // do their step and then continue into the base.
     case CommandId.EnableForCurrentPlatform:
      BspProject.ProjectView.SetExcludedPlatform(Target, true, null);
      return;
     case CommandId.DisableForCurrentPlatform:
      BspProject.ProjectView.SetExcludedPlatform(Target, false, null);
      return;
     case CommandId.ExcludeFromBuild:
      BspProject.ProjectView.CopyLinkerScriptLocally(Target);
      break;
     case CommandId.IncludeInBuild:
      BspProject.ProjectView.AddLinkerScript(Target);
      break;
    }
   }

   base.ExecuteCommand(args, command);
  }
 }
}

internal class CoreTargetItem : EmbeddedTargetItem, ITopLevelTargetNode
{
 public CoreTargetItem(CMakeProject parent, ProjectModel2.ProjectTarget item, bool bold = false) : base(parent, item, bold)
 {
 }

 protected override void PrependExtraNodes(ref IEnumerable<IIdentifiable> children)
 {
  base.PrependExtraNodes(ref children);
  var core = Target.State as FrameworkKinds.CMakeProjectData;
  if (core != null && core.IsBsp && core.BspTarget != null)
  {
   // The BSP target goes right after the first CMake source, or first if there is none. Example:
   // [A, Src, B] becomes [A, Src, Bsp, B] and [A, B] becomes [Bsp, A, B].
   var lc = children.ToList();

   int idx = 0;
   for (int i = 0; i < lc.Count; i++)
   {
    if (lc[i] is ProjectModel2.CMakeSource)
    {
     idx = i + 1;
     break;
    }
   }

   lc.Insert(idx, core.BspTarget);
   children = lc;
  }
 }
}

internal class FrameworkTargetItem : EmbeddedTargetItem
{
 /// <summary>
 /// Bound on the first UpdateFilter; afterwards only replaced by data with the same framework key.
 /// </summary>
 private FrameworkKinds.FrameworkData framework;

 /// <summary>
 /// Follows the framework's BSP target to its loaded BSP; null when any step in that chain is null.
 /// </summary>
 public BSPEngine.LoadedBSP IsExecutable
 {
  get { return (((FrameworkKinds.BspFramework)framework)?.BspTarget?.State as FrameworkKinds.BspData)?.LoadedBsp; }
 }

 public bool IsBspPackage
 {
  get { return framework is FrameworkKinds.BspData; }
 }

 public bool IsTestFramework
 {
  get { return framework is FrameworkKinds.TestFrameworkData; }
 }

 public bool IsStandaloneBsp
 {
  get
  {
   var bsp = framework as FrameworkKinds.BspData;
   return bsp != null && bsp.IsStandalone;
  }
 }

 protected BspCMakeProject ProjectServices
 {
  get { return (BspCMakeProject)project; }
 }

 public FrameworkTargetItem(BspCMakeProject workspace, ProjectModel2.ProjectTarget item) : base(workspace, item, true)
 {
  // Runs here so the framework is bound and the label set before the node is shown.
  UpdateFilter(item);
 }

 protected override CMakeTargetItem.TargetItemNode CreateNode()
 {
  return new FrameworkCommandHandler(this);
 }

 protected override bool CollapseSingleGroup => true;

 public override bool UpdateFilter(object obj)
 {
  var data = (obj as ProjectModel2.ProjectTarget)?.State as FrameworkKinds.FrameworkData;
  // Once bound, a target with a different framework key is rejected, so the node keeps standing
  // for one framework. The first call binds whatever data it gets, null included.
  if (framework != null)
  {
   if (data?.FrameworkKey != framework?.FrameworkKey)
    return false;
  }

  // Stored before the base runs, so the label code below sees the new data.
  framework = data;

  if (!base.UpdateFilter(obj))
   return false;

  // Label order: library data gets a fixed label and icon, BSP data shows 'Core', and test
  // frameworks show their name or 'Test Framework'. Others use the friendly name, then the
  // directory, then the label the base set.
  if (Target.State is FrameworkKinds.LibraryData)
  {
   IconIndex = CMakeImageIndex.IXVIRO32CubeMX;
   ShortName = "IXVIRO32CubeMX Files";
  }
  else
  {
   if (IsBspPackage)
   {
    ShortName = "Core";
   }
   else
   {
    var test = framework as FrameworkKinds.TestFrameworkData;
    if (test != null)
     ShortName = test.Framework?.Name ?? "Test Framework";
    else
     ShortName = framework.Definition?.UserFriendlyName ?? framework.Directory ?? ShortName;
   }

   // Added again because the label set above replaces the one the base had already suffixed.
   if (base.IsBspFlagged && ShortName != null)
    ShortName = ShortName + BspSuffix;

   IconIndex = IsTestFramework ? CMakeImageIndex.UnitTest : CMakeImageIndex.Chip;
  }

  return true;
 }

 protected override void PrependExtraNodes(ref IEnumerable<IIdentifiable> children)
 {
  base.PrependExtraNodes(ref children);
  // Only test frameworks keep their CMake source children.
  if (!IsTestFramework)
   children = children.Where(c => !(c is ProjectModel2.CMakeSource));
 }

 public override DeleteFlags GetSupportedDeleteFlags() => DeleteFlags.RemoveFromProject;
 public override bool CanRename() => false;

 /// <summary>
 /// The deleteFromStorage argument is ignored: deleting always detaches the framework from the
 /// target.
 /// </summary>
 public override void Delete(bool enable)
 {
  ProjectServices.ProjectView.RemoveFramework(Target, framework);
 }

 protected class FrameworkCommandHandler : EmbeddedTargetItem.CommandHandler
 {
  private readonly FrameworkTargetItem frameworkItem;

  public FrameworkCommandHandler(FrameworkTargetItem item) : base(item)
  {
   this.frameworkItem = item;
  }

  public override bool? GetCommandState(object command)
  {
   // Command groups other than backtrace return null without asking the base handler.
   if (command is CommandGroup group)
   {
    if (group == CommandGroup.ShowBacktrace)
     return true;
    return null;
   }

   // Ids missing from this switch also return null, so the base states for build and platform
   // commands are not offered for frameworks.
   if (command is CommandId id)
   {
    switch (id)
    {
     case CommandId.ShowProperties:
      return true;
     case CommandId.ConvertToStandaloneFramework:
      // Converting and customizing both also need the Ultimate edition check to pass.
      return frameworkItem.framework.Type == EmbeddedFrameworkType.BSP && EditionChecker.IsAvailable(EditionChecker.Edition.Ultimate, false);
     case CommandId.CustomizeEmbeddedFramework:
      return frameworkItem.framework is FrameworkKinds.PackageData && EditionChecker.IsAvailable(EditionChecker.Edition.Ultimate, false);
     case CommandId.EditFrameworkProperties:
      // The BSP's own properties are not edited from here; every other framework kind's are.
      return !(frameworkItem.framework is FrameworkKinds.BspData);
     case CommandId.ConfigureWithIxviro32CubeMX:
      return frameworkItem.framework is FrameworkKinds.LibraryData;
     case CommandId.DisableCodeCoverage:
      // Both coverage commands ask the edit manager whether the target's sources are ignored,
      // differing only in the flag passed.
      return Project.EditManager.IsSourceIgnored(Target, false, null);
     case CommandId.EnableCodeCoverage:
      return Project.EditManager.IsSourceIgnored(Target, true, null);
     case CommandId.CopyUnderSourceControl:
      return frameworkItem.framework is FrameworkKinds.TestFrameworkData;
    }
   }

   return null;
  }

  public override void ExecuteCommand(ICommandSource args, object command)
  {
   if (command is CommandId id)
   {
    switch (id)
    {
     // Converting, customizing and editing properties return without reaching the base. The
     // configurator and the copy under source control fall through to it.
     case CommandId.ConvertToStandaloneFramework:
      frameworkItem.ProjectServices.ProjectView.EditStandaloneFramework(frameworkItem.Target, frameworkItem.framework);
      return;
     case CommandId.CustomizeEmbeddedFramework:
      frameworkItem.ProjectServices.ProjectView.AddStandaloneFramework(frameworkItem.Target, frameworkItem.framework);
      return;
     case CommandId.EditFrameworkProperties:
      frameworkItem.ProjectServices.ProjectView.ConfigureFrameworkProperties(frameworkItem.Target, frameworkItem.framework);
      return;
     case CommandId.ConfigureWithIxviro32CubeMX:
      frameworkItem.ProjectServices.ReconfigureProject(true, frameworkItem.Target);
      break;
     case CommandId.CopyUnderSourceControl:
      frameworkItem.ProjectServices.ProjectView.CopyTargetUnderSourceControl(frameworkItem.Target);
      break;
    }
   }

   base.ExecuteCommand(args, command);
  }
 }
}

internal class PackageTargetItem : EmbeddedTargetItem
{
 private FrameworkKinds.FrameworkData framework;

 public BSPEngine.LoadedBSP IsBspFlagged
 {
  get { return (((FrameworkKinds.BspFramework)framework)?.BspTarget?.State as FrameworkKinds.BspData)?.LoadedBsp; }
 }

 protected BspCMakeProject ProjectServices
 {
  get { return (BspCMakeProject)project; }
 }

 public PackageTargetItem(BspCMakeProject workspace, ProjectModel2.ProjectTarget item) : base(workspace, item, true)
 {
  // Set after UpdateFilter, so the package icon replaces whatever icon the base chose.
  UpdateFilter(item);
  IconIndex = CMakeImageIndex.Package;
 }

 protected override CMakeTargetItem.TargetItemNode CreateNode()
 {
  return new PackageCommandHandler(this);
 }

 protected override bool CollapseSingleGroup => true;

 public override bool UpdateFilter(object obj)
 {
  var data = (obj as ProjectModel2.ProjectTarget)?.State as FrameworkKinds.FrameworkData;
  // Same key binding as FrameworkTargetItem: a target with a different framework key is rejected
  // once a framework is bound.
  if (framework != null)
  {
   if (data?.FrameworkKey != framework?.FrameworkKey)
    return false;
  }

  framework = data;

  if (!base.UpdateFilter(obj))
   return false;

  // Example: target 'drivers' with friendly name 'HAL' becomes 'drivers (HAL)'. With no target
  // name the label is ' (HAL)'.
  string name = framework.Definition?.UserFriendlyName ?? framework.Directory ?? ShortName;
  string targetName = (obj as ProjectModel2.ProjectTarget)?.RawModel?.name;

  ShortName = targetName + " (" + name + ")";
  return true;
 }

 public override DeleteFlags GetSupportedDeleteFlags() => DeleteFlags.RemoveFromProject;
 public override bool CanRename() => true;

 protected class PackageCommandHandler : EmbeddedTargetItem.CommandHandler
 {
  private readonly PackageTargetItem packageItem;

  public PackageCommandHandler(PackageTargetItem item) : base(item)
  {
   this.packageItem = item;
  }

  public override bool? GetCommandState(object command)
  {
   if (command is CommandGroup group)
   {
    if (group == CommandGroup.ShowBacktrace)
     return true;
    return null;
   }

   if (command is CommandId id)
   {
    switch (id)
    {
     // All three are always enabled. ExecuteCommand handles the last two itself and sends
     // ShowProperties on to the base.
     case CommandId.ShowProperties:
     case CommandId.CustomizeEmbeddedFramework:
     case CommandId.EditFrameworkProperties:
      return true;
    }
   }

   return null;
  }

  public override void ExecuteCommand(ICommandSource args, object command)
  {
   if (command is CommandId id)
   {
    switch (id)
    {
     case CommandId.CustomizeEmbeddedFramework:
      packageItem.ProjectServices.ProjectView.AddStandaloneFramework(packageItem.Target, packageItem.framework);
      return;
     case CommandId.EditFrameworkProperties:
      packageItem.ProjectServices.ProjectView.ConfigureFrameworkProperties(packageItem.Target, packageItem.framework);
      return;
    }
   }

   base.ExecuteCommand(args, command);
  }
 }
}

internal class FrameworkReferencesFolderItem : ReferencesFolderItem
{
 public FrameworkReferencesFolderItem(CMakeProject b, ProjectModel2.CMakeSource a) : base(b, a)
 {
 }

 /// <summary>
 /// Groups the base children by their target's state, then rebuilds the list in the order BSP,
 /// framework, test, other.
 /// </summary>
 protected override void FilterChildren(ref IEnumerable<IIdentifiable> a)
 {
  base.FilterChildren(ref a);

  var bsps = new List<IIdentifiable>();
  var frameworks = new List<IIdentifiable>();
  var tests = new List<IIdentifiable>();
  var others = new List<IIdentifiable>();

  foreach (var item in a)
  {
   var target = (item as ProjectModel2.ReferenceEntry)?.Target;
   if (target != null)
   {
    var data = target.State;
    if (data is FrameworkKinds.BspData)
    {
     bsps.Add(item);
     continue;
    }
    if (data is FrameworkKinds.TestFrameworkData)
    {
     tests.Add(item);
     continue;
    }
    // Package data counts as other here even though it is framework data. Entries without a target
    // also go to others.
    if (!(data is FrameworkKinds.PackageData) && data is FrameworkKinds.FrameworkData)
    {
     frameworks.Add(item);
     continue;
    }
   }

   others.Add(item);
  }

  // When any BSP is present, plain framework references are left out of the rebuilt list.
  if (bsps.Count > 0)
   frameworks.Clear();

  // With no BSP or test entries, the base order is kept, frameworks included. Example: [o1, fw,
  // bsp, test] becomes [bsp, test, o1].
  if (bsps.Count > 0 || tests.Count > 0)
   a = Enumerable.Concat(Enumerable.Concat(Enumerable.Concat(bsps, frameworks), tests), others);
 }
}
