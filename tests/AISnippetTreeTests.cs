/*
 * Tests editable trees built over AI sheets kept in a global folder and a workspace folder.
 * Guideline trees merge both scopes and save each item back to its own folder. Project references
 * override which guidelines are on. Quick-edit template trees add new items into the selected
 * folder. Each test uses fresh temporary folders and reads the saved sheets back through a new
 * AISheetSet.
 */
using System;
using System.IO;
using System.Linq;
using ObroVex.Augmentations;
using ObroVex.GUI.Models.Augmentations;
using Xunit;

public class AISnippetTreeTests
{
	static string MakeFolder()
	{
		var dir = Path.Combine(Path.GetTempPath(), "aisnippets-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>
	/// The optional language goes into Description, which the guideline tree resolves as the node's
	/// language filter.
	/// </summary>
	static ItemTree<AIGuidelineBody>.TreeItem Guideline(string label, bool enabled, string language = null) =>
		new ItemTree<AIGuidelineBody>.TreeItem { Id = Guid.NewGuid(), Label = label, IsChecked = enabled, Description = language, Body = new AIGuidelineBody { PrimaryText = label + " text" } };

	static AIEngine MakeHost(out string globalDir, out string workspaceDir)
	{
		globalDir = MakeFolder();
		workspaceDir = MakeFolder();
		var host = new AIEngine(globalDir, workspaceDir);
		// Registering cpp with the display name C++ lets the first test check that a cpp filter
		// resolves to that name.
		host.LanguageRegistry.Register("cpp", "C++");
		return host;
	}

	[Fact]
	public void EditedGuidelinesAreSavedBackIntoTheSheetOfTheirOwnScope()
	{
		var host = MakeHost(out var globalDir, out var workspaceDir);
		host.GlobalSettings.Guidelines.Data.Root = new ItemTree<AIGuidelineBody>.TreeGroup { Items = new[] { Guideline("Global", true, "cpp") } };
		host.WorkspaceSettings.Guidelines.Data.Root = new ItemTree<AIGuidelineBody>.TreeGroup { Items = new[] { Guideline("Local", false) } };

		var tree = new GuidelineTreeRoot(host, null, false);
		int changes = 0;
		tree.TreeChanged += (s, e) => changes++;
		var global = tree.Tree.Nodes.Single(n => n.Name == "Global");
		((IEditableGuidelineNode)global).PrimaryText = "Edited";
		Assert.Equal("C++", ((IEditableGuidelineNode)global).SelectedLanguageFilter.DisplayName);
		// Editing a node's text must raise TreeChanged at least once.
		Assert.True(changes > 0);

		// Each call writes only the items of its scope, so the global and workspace folders each
		// get back a single item with its own check state.
		tree.SaveToSheet(host.GlobalSettings.Guidelines, EditableSnippetScope.Global);
		tree.SaveToSheet(host.WorkspaceSettings.Guidelines, EditableSnippetScope.Workspace);

		var savedGlobal = Assert.Single(new AISheetSet(globalDir).Guidelines.Data.Root.Items);
		Assert.Equal("Edited", savedGlobal.Body.PrimaryText);
		Assert.Equal("cpp", savedGlobal.Description);
		Assert.True(savedGlobal.IsChecked);
		var savedLocal = Assert.Single(new AISheetSet(workspaceDir).Guidelines.Data.Root.Items);
		Assert.Equal("Local", savedLocal.Label);
		Assert.False(savedLocal.IsChecked);
	}

	[Fact]
	public void ProjectReferencesOverrideTheDefaultCheckStateOfGuidelines()
	{
		var host = MakeHost(out _, out _);
		var onByDefault = Guideline("On", true);
		var offByDefault = Guideline("Off", false);
		host.GlobalSettings.Guidelines.Data.Root = new ItemTree<AIGuidelineBody>.TreeGroup { Items = new[] { onByDefault, offByDefault } };

		var tree = new GuidelineTreeRoot(host, null, true);
		// With no references loaded, the checked guidelines are those on by default.
		Assert.Equal(new[] { "On" }, tree.GetReferences().Select(r => r.Label).ToArray());

		// The project names only the guideline that is off by default: it turns on, the other off.
		tree.LoadReferences(new[] { new AIGuidelineSheet.AIGuidelineReference(offByDefault) });

		Assert.Equal(new[] { "Off" }, tree.GetReferences().Select(r => r.Label).ToArray());
		Assert.Equal(1, tree.CountVisibleGuidelines());
	}

	[Fact]
	public void NewTemplatesGoIntoTheSelectedFolderAndSaveWithTheirSymbolKinds()
	{
		var host = MakeHost(out var globalDir, out _);
		host.GlobalSettings.QuickEditTemplates.Data.Root = new ItemTree<AIQuickEditTemplateBody>.TreeGroup
		{
			Groups = new[] { new ItemTree<AIQuickEditTemplateBody>.TreeGroup { Name = "Refactor", Items = new[] { new ItemTree<AIQuickEditTemplateBody>.TreeItem { Id = Guid.NewGuid(), Label = "Rename", IsChecked = true, Body = new AIQuickEditTemplateBody { TypeFilter = "Class", Instructions = new AIQuickEditInstructions.Simple { Instructions = "Rename it" } } } } } },
		};

		var templates = new QuickEditTemplates(host);
		var folder = Assert.Single(templates.Tree.Nodes);
		var rename = (IEditableEditTemplateNode)Assert.Single(folder.ChildSettings);
		Assert.Equal("Rename it", rename.InitialPrompt);
		Assert.Equal("Class", rename.EntityTypeFilter.SupportedEntityTypeSummary);

		// With an item selected, AddNode puts the new leaf into that item's folder, so Refactor
		// grows to two children.
		templates.Tree.SelectedNode = (SnippetTree.TreeNode)rename;
		templates.AddNode(SnippetTree.ItemKind.Leaf);
		Assert.Equal(2, folder.ChildSettings.Count);

		templates.WriteSheet(host.GlobalSettings.QuickEditTemplates, EditableSnippetScope.Global);
		var saved = Assert.Single(new AISheetSet(globalDir).QuickEditTemplates.Data.Root.Groups);
		Assert.Equal("Refactor", saved.Name);
		// Labels are sorted before comparing, so the check holds wherever the new template lands;
		// it is saved under its default label.
		Assert.Equal(new[] { "<New edit template>", "Rename" }, saved.Items.Select(i => i.Label).OrderBy(l => l).ToArray());
		Assert.Equal("Class", saved.Items.Single(i => i.Label == "Rename").Body.TypeFilter);
	}
}
