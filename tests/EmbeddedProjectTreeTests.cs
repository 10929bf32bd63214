/*
 * Builds an ELF image target by hand and checks the tree nodes and the file editing of an embedded
 * project. `Build` makes a record with three library components ("drivers", "app" as the main one,
 * "network") plus a bootloader and a DCT image, then wraps it with `ElfBuildTarget.Create`. The
 * tests check several things. The target's own sources and folder are the main component's. The
 * components node lists the other components, and the special-targets node lists the extra images.
 * `UpdateFilter` takes a re-read folder source but refuses a special-targets source. Files removed
 * or renamed through `CodeModelEditor` are dropped from, or renamed in, the inputs that
 * `ProcessItems` is given next. `Project` and `Editor` are stubs, with `Project` producing a
 * labelled `Leaf` for each target node.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Xunit;

public class EmbeddedProjectTreeTests
{
	/// <summary>
	/// Every entry in these tests is created under this folder; for example,
	/// `Root.CreateEntry("build/DCT.elf")` is expected to give "/proj/build/DCT.elf".
	/// </summary>
	static readonly FolderInfo Root = new FolderInfo("/proj", PathKind.Default);

	/// <summary>
	/// The project side of the tree: each target becomes a leaf labelled with its display name (or
	/// file name), as an embedded project's CreateNodeFor hands out its target nodes.
	/// </summary>
	class Project : BuildSystemBase
	{
		/// <summary>
		/// The constructor assigns the inherited `codeModel` field an `Editor` over this project,
		/// which the third test reaches through `CodeModelEditor`.
		/// </summary>
		public Project() : base(null, null)
		{
			codeModel = new Editor(this);
		}

		protected override string QueryingStatusText => "Querying...";

		public override VisualGDB.ExternalProjectSubsystems.AdvancedProjectModeSettingsBase AdvancedModeSettings => null;

		public override string MatchesTarget(BuildTarget2 target, string name, bool exactMatch) => null;

		public override BrowseSettings ProjectLocation => new BrowseSettings("/proj", "/proj", false);

		public override DeviceInfo ActiveConfiguration => null;

		public override VisualGDB.Backend.Subsystems.Build.CMake.SccInformation SourceControlInfo { get; set; }

		public override VisualGDB.Backend.Subsystems.IDELevelProjectInfoForDebugging GetDebuggingInfo() => null;

		public override VisualGDB.Backend.Subsystems.IDELevelProjectInfoForPropertyEditing GetPropertyEditingInfo(DeviceInfo requestedConfig = null) => null;

		public override ProjectConfiguration CreateProjectEditor() => null;

		public override string[] GetFilesWithExtension(string extension) => new string[0];

		protected override ProjectBuildBase CreateCodeModelBuilder(DeviceInfo configuration, BuildEnvironment2 environment, BuildRequest request) => null;

		protected override BuildTarget2 CreateCodeModelTarget(ProjectAnalysisResult[] results) => null;

		public override AnalysisResult CreateNodeFor(IIdentifiable item, NullSettingsSerializer serializer)
		{
			// The cast throws if the item is not a `BuildTarget2`; a target with no display name
			// and full path "/proj/build/DCT.elf" is labelled "DCT.elf".
			var target = (BuildTarget2)item;
			return new Leaf(target.DisplayName ?? System.IO.Path.GetFileName(target.FullPath));
		}
	}

	/// <summary>
	/// The project's own build files as an editor that leaves every rename to the common handling.
	/// </summary>
	class Editor : ComponentModelBase
	{
		public Editor(BuildSystemBase project) : base(project)
		{
		}

		public override void AddSourceFolders(BuildTarget2 target, ComponentEntry[] entries, ChangeBatch batch, VisualGDB.Backend.AdvancedProjectHelpers.VirtualSourceFolder folder, SourceAdditionOptions options = SourceAdditionOptions.Default)
		{
		}

		/// <summary>
		/// Every target reports the same item path, whatever target is passed.
		/// </summary>
		protected override string GetProjectItemPath(BuildTarget2 target) => "/proj/build/app.elf";

		protected override void RenameProjectFolder(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.GroupNode group, string oldPath, string newPath, ComponentEntry[] entries, bool flag)
		{
		}

		protected override void RenameProjectFile(SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode file, string newName, bool flag, out bool handled)
		{
			// Each file rename is reported as not handled here.
			handled = false;
		}
	}

	/// <summary>
	/// A tree node carrying only a label; `Children2` is null and the other members return
	/// defaults, which is all the assertions read.
	/// </summary>
	internal class Leaf : AnalysisResult
	{
		public Leaf(string label) { Label = label; }
		public string Label { get; }
		public EnumPair IconPair => default(EnumPair);
		public ObservableCollection<AnalysisResult> Children2 => null;
		public object Tag { get; set; }
		public ICommandHandler Commands => null;
		public BrowseNode CreateProperties() => null;
		public DocumentRef GetCanonicalName() => default(DocumentRef);
		public ItemType GetItemType() => ItemType.File;
	}

	/// <summary>
	/// Builds a library node; for example, `Component("app", "main.c")` has output
	/// "/proj/build/app.a", folder "/proj/app", display name "app" and one input
	/// "/proj/app/main.c".
	/// </summary>
	static CodeModel2.ItemTreeNode Component(string name, params string[] sources)
	{
		var folder = new FolderInfo("/proj/" + name, PathKind.Default);
		var node = new CodeModel2.ItemTreeNode { Output = Root.CreateEntry("build/" + name + ".a"), IsLibrary = true };
		node.Source = new ComponentFolderItem { Folder = folder, DisplayName = name };
		foreach (var source in sources)
			node.Inputs.Add(new CodeModel2.InputInfo(new CodeModel2.SourceFileInfo(folder.CreateEntry(source), null, new string[0])));
		return node;
	}

	/// <summary>
	/// An image has only an output; its node is labelled from that file name.
	/// </summary>
	static CodeModel2.ItemTreeNode Image(string name) => new CodeModel2.ItemTreeNode { Output = Root.CreateEntry("build/" + name) };

	static ElfBuildTarget Build(out ElfRecord record)
	{
		var app = Component("app", "main.c");
		// `app` appears both in `Components` and as `MainComponent`, so the tests can check that
		// it is kept out of the components folder.
		record = new ElfRecord
		{
			Components = new[] { Component("drivers", "uart.c"), app, Component("network", "tcp.c") },
			MainComponent = app,
			Bootloader = Image("app.bootloader-x.elf"),
			DctImages = new[] { Image("DCT.elf") },
		};
		var elf = Image("app.elf");
		elf.Source = record;
		// With no inputs of its own, the image's source files are expected, by the first test, to
		// be exactly the main component's.
		elf.Inputs = null;
		return ElfBuildTarget.Create(new ProjectAnalysisResult { Folder = Root, PrimaryTarget = elf }, elf);
	}

	[Fact]
	public void ImageShowsItsMainComponentsSourcesAndFoldersForTheOtherComponentsAndImages()
	{
		// The record is not needed here, so it is discarded.
		var target = Build(out _);
		var project = new Project();

		// Both nodes are built over the same target, each through its own kind of source.
		var components = new ComponentsNode(project, new FolderNodeSource(target));
		var targets = new SpecialTargetsNode(project, new SpecialTargetsSource(target));

		// Only "main.c" from "app" is expected, not "uart.c" or "tcp.c", and the target's folder
		// is the main component's folder.
		Assert.Equal(new[] { "/proj/app/main.c" }, target.SourceFiles.Select(s => s.Entry.FullPath));
		Assert.Equal("/proj/app", target.Folder.Path);
		Assert.Equal("Components", components.Label);
		// "app" is left out because it is the main component; the remaining two keep their order
		// from the record.
		Assert.Equal(new[] { "drivers", "network" }, ((AnalysisResult)components).Children2.Select(c => c.Label));
		Assert.Equal("Special Targets", targets.Label);
		// The bootloader comes before the DCT image, matching the order of the record's fields.
		Assert.Equal(new[] { "app.bootloader-x.elf", "DCT.elf" }, ((AnalysisResult)targets).Children2.Select(c => c.Label));
	}

	[Fact]
	public void ComponentsFolderTakesTheModelReadAgainButNoOtherFolder()
	{
		var project = new Project();
		// The node starts from one build, and a second, independent build stands in for the model
		// read again.
		var components = new ComponentsNode(project, new FolderNodeSource(Build(out _)));

		var reread = Build(out var record);
		// "network" is removed only from the re-read record, by its display name, so any change in
		// the children can only come from `UpdateFilter`.
		record.Components = record.Components.Where(c => ((ComponentFolderItem)c.Source).DisplayName != "network").ToArray();

		// `true` means the folder source was accepted, and the children now follow the new record.
		Assert.True(components.UpdateFilter(new FolderNodeSource(reread)));
		Assert.Equal(new[] { "drivers" }, ((AnalysisResult)components).Children2.Select(c => c.Label));
		// A source of the other kind is refused with `false`.
		Assert.False(components.UpdateFilter(new SpecialTargetsSource(reread)));
	}

	[Fact]
	public void FilesRemovedOrRenamedInTheTreeLeaveTheTargetBeforeTheNextQuery()
	{
		var project = new Project();
		var target = Build(out _);
		// Both file nodes sit under "/proj/app" and belong to the built target.
		var main = new SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode(Root.CreateEntry("app/main.c"), target);
		var util = new SourceNodeBase<BuildSystemBase, ExternalProjectImages.ExternalProjectImageIndex, BuildTarget2>.FileNode(Root.CreateEntry("app/util.c"), target);

		// A null new name removes "main.c"; the handle is disposed when one is returned.
		project.CodeModelEditor.UpdateFile(main, null, false).Handle?.Dispose();
		// Renames "util.c" to "helpers.c"; the result is kept for the path checks at the end.
		var renamed = project.CodeModelEditor.UpdateFile(util, "helpers.c", false);
		renamed.Handle?.Dispose();

		// A fresh image lists "main.c", "util.c" and "other.c", as the next query would report
		// them.
		var elf = Image("app.elf");
		foreach (var source in new[] { "app/main.c", "app/util.c", "app/other.c" })
			elf.Inputs.Add(new CodeModel2.InputInfo(new CodeModel2.SourceFileInfo(Root.CreateEntry(source), null, new string[0])));
		var model = new CodeModel2();
		model.Targets[elf.Output] = elf;
		// After processing, "main.c" is gone, "util.c" has become "helpers.c", and "other.c" is
		// unchanged, in the original order.
		project.CodeModelEditor.ProcessItems(new[] { new ProjectAnalysisResult { Folder = Root, CodeModel = model } });

		Assert.Equal(new[] { "/proj/app/helpers.c", "/proj/app/other.c" }, elf.Inputs.Select(i => i.Entry.FullPath));
		// The rename result holds both full paths, and the file node now shows the new full path.
		Assert.Equal("/proj/app/util.c", renamed.OldPath.Path);
		Assert.Equal("/proj/app/helpers.c", renamed.NewPath.Path);
		Assert.Equal("/proj/app/helpers.c", util.DisplayName);
	}
}
