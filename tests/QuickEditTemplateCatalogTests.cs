/*
 * Builds a template catalogue from two sheets of quick-edit templates, one made of groups and one
 * of loose items. It checks which enabled templates survive, in what order, and which are offered
 * for each symbol kind. TemplateTree.Load is called once per sheet before PruneEmpty.
 * GetSubtypeView is expected to return the same view for repeated calls with one kind.
 */
using System.Collections.Generic;
using System.Linq;
using ObroVex.Augmentations;
using Xunit;
using ZalmeZa.SymbolIndexes;

public class QuickEditTemplateCatalogTests
{
	/// <summary>
	/// The label doubles as the instruction text, so an activation recorded by the Match callback
	/// can be traced back to its template.
	/// </summary>
	static ItemTree<AIQuickEditTemplateBody>.TreeItem Template(string label, bool enabled, string typeFilter = null) =>
		new ItemTree<AIQuickEditTemplateBody>.TreeItem { Label = label, IsChecked = enabled, Body = new AIQuickEditTemplateBody { TypeFilter = typeFilter, Instructions = new AIQuickEditInstructions.Simple { Instructions = label } } };

	[Fact]
	public void TheCatalogKeepsTheEnabledTemplatesOfBothSheetsAndFiltersThemBySymbolKind()
	{
		// Refactor holds one enabled and one disabled template, while Unused holds only a disabled
		// one, so pruning is expected to drop Unused.
		var global = new ItemTree<AIQuickEditTemplateBody>.TreeGroup
		{
			Groups = new[]
			{
				new ItemTree<AIQuickEditTemplateBody>.TreeGroup { Name = "Refactor", Items = new[] { Template("Document", true, "Function;Class"), Template("Off", false) } },
				new ItemTree<AIQuickEditTemplateBody>.TreeGroup { Name = "Unused", Items = new[] { Template("Off", false) } },
			},
		};
		var workspace = new ItemTree<AIQuickEditTemplateBody>.TreeGroup { Items = new[] { Template("Explain", true) } };

		var catalog = new TemplateTree(null);
		catalog.Load(global);
		catalog.Load(workspace);
		catalog.PruneEmpty();

		// The group without an enabled template is dropped; groups come before the sheet's own items.
		var activated = new List<string>();
		// The callback records the instruction text of whichever template is activated.
		var all = catalog.Match(null, (node, body) => activated.Add(((AIQuickEditInstructions.Simple)body.Instructions).Instructions));
		Assert.Equal(new[] { "Refactor", "Explain" }, all.Select(m => m.Label).ToArray());
		Assert.Equal(new[] { "Document" }, all[0].Children.Select(m => m.Label).ToArray());

		// "Document" is offered for functions only; the view of a variable keeps only "Explain".
		Assert.Equal(new[] { "Refactor", "Explain" }, catalog.GetSubtypeView(IndexableNameSubtype.Function).Match(null, null).Select(m => m.Label).ToArray());
		Assert.Equal(new[] { "Explain" }, catalog.GetSubtypeView(IndexableNameSubtype.Variable).Match(null, null).Select(m => m.Label).ToArray());
		// Assert.Same checks that the view object is reused rather than built again.
		Assert.Same(catalog.GetSubtypeView(IndexableNameSubtype.Variable), catalog.GetSubtypeView(IndexableNameSubtype.Variable));

		// Activating the Document entry calls the callback given to Match with that template's
		// body.
		all[0].Children[0].Activate();
		Assert.Equal(new[] { "Document" }, activated);
	}
}
