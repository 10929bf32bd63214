/*
 * Builds source-tree nodes from file paths under /proj and checks grouping, ordering, merging of
 * single folders and extra empty folders. It also checks how an analysed folder item rebuilds its
 * children. File wraps a relative path in a FileNode whose entry comes from Root. CreateNodes and
 * CreateNodesSorted turn these nodes into folder groups and file nodes. FolderItem and Analyzer
 * show what UpdateFilter keeps when a folder gets a new group.
 */
using System.Collections.ObjectModel;
using System.Linq;
using Xunit;

public class SourceTreeTests
{
	enum Icon { Folder, File }

	class Target : BuildTarget
	{
		/// <summary>
		/// When a target is given, its path becomes part of each group's UniqueID, in the form
		/// "tdir:" + target path + ":" + folder.
		/// </summary>
		public string FullPath => "/proj/build/app.elf";
	}

	static readonly FolderInfo Root = new FolderInfo("/proj", PathKind.Default);

	static SourceNodeBase<object, Icon, Target>.FileNode File(string path) =>
		new SourceNodeBase<object, Icon, Target>.FileNode(Root.CreateEntry(path), null);

	[Fact]
	public void SourceFilesAreGroupedIntoFoldersBeforeTheFiles()
	{
		var files = new IIdentifiable[] { File("main.c"), File("src/drv/uart.c"), File("src/a.c"), File("inc/b.h") };

		var nodes = SourceNodeBase<object, Icon, Target>.CreateNodes(files, null);

		// Folder groups come first, sorted, with "dir:"-prefixed ids; files follow with their full
		// path as id. The same order holds inside src: drv comes before a.c.
		Assert.Equal(new[] { "dir:/proj/inc", "dir:/proj/src", "/proj/main.c" }, nodes.Select(n => n.UniqueID));
		var src = (SourceNodeBase<object, Icon, Target>.GroupNode)nodes[1];
		Assert.Equal(new[] { "dir:/proj/src/drv", "/proj/src/a.c" }, src.Items.Select(n => n.UniqueID));
	}

	[Fact]
	public void FolderWithOnlyOneSubfolderMergesIntoItWhenAsked()
	{
		var files = new IIdentifiable[] { File("lib/core/x.c"), File("main.c") };
		var options = new SortOptions { Sort = true, MergeSingleFolders = true };

		var nodes = SourceNodeBase<object, Icon, Target>.CreateNodesSorted(files, new Target(), options);

		var lib = (SourceNodeBase<object, Icon, Target>.GroupNode)nodes[0];
		// lib holds only core, so with MergeSingleFolders the two folders become one group named
		// "lib/core". Because a target was passed, its id takes the "tdir:" form.
		Assert.Equal("lib/core", lib.Name);
		Assert.Equal("tdir:/proj/build/app.elf:/proj/lib/core", lib.UniqueID);
		Assert.Equal(new[] { "/proj/lib/core/x.c" }, lib.Items.Select(n => n.UniqueID));
	}

	[Fact]
	public void EmptyExtraFolderIsShownWithoutItsPlaceholder()
	{
		var files = new IIdentifiable[] { File("main.c") };
		var extra = new System.Collections.Generic.HashSet<ComponentEntry> { Root.CreateEntry("docs") };

		var nodes = SourceNodeBase<object, Icon, Target>.CreateNodes(files, null, extra);

		// The extra folder docs has no files but still gets a group, and that group stays empty.
		Assert.Equal(new[] { "dir:/proj/docs", "/proj/main.c" }, nodes.Select(n => n.UniqueID));
		Assert.Empty(((SourceNodeBase<object, Icon, Target>.GroupNode)nodes[0]).Items);
	}

	class FolderItem : TreeItemBase<object, Icon, Target>
	{
		public FolderItem(SourceNodeBase<object, Icon, Target>.GroupNode group, Analyzer analyzer)
			: base(null, group, analyzer, Icon.Folder, Icon.Folder)
		{
		}

		/// <summary>
		/// Children exposes the base's Children2 collection so the tests can inspect the items the
		/// folder built.
		/// </summary>
		public ObservableCollection<AnalysisResult> Children => ((AnalysisResult)this).Children2;

		protected override void InitializeFrom(SourceNodeBase<object, Icon, Target>.GroupNode newDescriptor)
		{
		}
	}

	class Analyzer : IProjectAnalyzer<object>
	{
		// A folder of this name gets no node, as an analyzer may decline an item.
		public string Declined;

		/// <summary>
		/// Only group nodes get an item; file nodes and the group named by Declined get null.
		/// </summary>
		public AnalysisResult Analyze(object project, IIdentifiable identity) =>
			identity is SourceNodeBase<object, Icon, Target>.GroupNode group && group.Name != Declined ? new FolderItem(group, this) : null;
	}

	[Fact]
	public void UpdatedFolderKeepsTheNodesOfSubfoldersThatRemain()
	{
		var before = SourceNodeBase<object, Icon, Target>.CreateNodes(new IIdentifiable[] { File("a/x/1.c"), File("a/y/2.c"), File("a/z/3.c") }, null);
		var folder = new FolderItem((SourceNodeBase<object, Icon, Target>.GroupNode)before[0], new Analyzer());
		// The item for z is kept so the test can check that the update reuses it instead of
		// building a new one.
		AnalysisResult z = folder.Children[2];

		var after = SourceNodeBase<object, Icon, Target>.CreateNodes(new IIdentifiable[] { File("a/w/0.c"), File("a/z/3.c") }, null);
		folder.UpdateFilter(after[0]);

		Assert.Equal(new[] { "w", "z" }, folder.Children.Select(c => c.Label));
		// x and y are dropped, w gets a new item, and z is still the same object, now in second
		// place.
		Assert.Same(z, folder.Children[1]);
	}

	[Fact]
	public void AFolderTheAnalyzerDeclinesLeavesTheFollowingNodesInPlaceWithoutDuplicates()
	{
		var before = SourceNodeBase<object, Icon, Target>.CreateNodes(new IIdentifiable[] { File("a/x/1.c"), File("a/y/2.c") }, null);
		var folder = new FolderItem((SourceNodeBase<object, Icon, Target>.GroupNode)before[0], new Analyzer { Declined = "w" });
		// w is declined, so after the update it must get no item.
		AnalysisResult x = folder.Children[0];

		var after = SourceNodeBase<object, Icon, Target>.CreateNodes(new IIdentifiable[] { File("a/w/0.c"), File("a/x/1.c"), File("a/y/2.c") }, null);
		folder.UpdateFilter(after[0]);

		Assert.Equal(new[] { "x", "y" }, folder.Children.Select(c => c.Label));
		// The declined w takes no slot: x and y keep their places without duplicates, and x is
		// still the same object.
		Assert.Same(x, folder.Children[0]);
	}
}
