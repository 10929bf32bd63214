/*
 * Builds code model target nodes whose inputs are source files under a fixed root and checks how
 * inputs are gathered. Direct inputs are only the node's own. Recursive inputs also include those
 * of targets listed as children of the node's source, even when two targets list each other. A
 * component folder as the source adds nothing to them.
 */
using System.Linq;
using Xunit;

public class EmbeddedCodeModelTests
{
	static readonly FolderInfo Root = new FolderInfo("/proj", PathKind.Default);

	/// <summary>
	/// Each source gets an object file named after it plus ".o" and a single -O2 flag; the flags
	/// play no part in the assertions.
	/// </summary>
	static CodeModel2.ItemTreeNode Target(string output, params string[] sources)
	{
		var node = new CodeModel2.ItemTreeNode { Output = Root.GetItem(output) };
		foreach (string source in sources)
			node.Inputs.Add(new CodeModel2.InputInfo(new CodeModel2.SourceFileInfo(Root.GetItem(source), Root.GetItem(source + ".o"), new[] { "-O2" })));
		return node;
	}

	class ElfWithComponents : CodeModel2.ComponentSource
	{
		public CodeModel2.ItemTreeNode[] Children { get; set; }
		public CodeModel2.ItemTreeNode FindItem(CodeModel2.ItemQuery query) => null;
	}

	[Fact]
	public void RecursiveInputsTakeTheTargetsBuiltIntoTheSource()
	{
		var elf = Target("app.elf", "main.c");
		var component = Target("libdrv.a", "drv/uart.c", "drv/spi.c");
		// A component listing the ELF again must not loop.
		component.Source = new ElfWithComponents { Children = new[] { elf } };
		elf.Source = new ElfWithComponents { Children = new[] { component } };

		Assert.Equal(new[] { "main.c" }, elf.GetInputs(CodeModel2.ItemScope.Direct).Select(i => i.Entry.RelativePath));
		// The ELF's own input comes first, then the component's inputs in their listed order; the
		// link back to the ELF adds nothing.
		Assert.Equal(new[] { "main.c", "drv/uart.c", "drv/spi.c" }, elf.GetInputs(CodeModel2.ItemScope.Recursive).Select(i => i.Source.Entry.RelativePath));
	}

	[Fact]
	public void ComponentFolderShowsNoChildTargets()
	{
		var target = Target("libcomp.a", "comp/a.c");
		var folder = new ComponentFolderItem { Folder = new FolderInfo("/proj/comp", PathKind.Default) };
		// The folder lists a header as its component, yet only the target's own C file comes back.
		folder.Components = new[] { folder.Folder.GetEntry("a.h") };
		target.Source = folder;

		Assert.Equal(new[] { "comp/a.c" }, target.GetInputs(CodeModel2.ItemScope.Recursive).Select(i => i.Entry.RelativePath));
	}
}
