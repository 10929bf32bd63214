/*
 * An AIEngine is built over two fresh temporary folders, and the technique trees of its global and
 * workspace settings are filled in. engine.Augmentations must merge them into one lookup keyed by
 * tag or label, ignoring case. That lookup is kept until InvalidateTechniques, and an editor path
 * the host doesn't know is rejected.
 */
using System;
using System.IO;
using System.Linq;
using ObroVex.Augmentations;
using Xunit;

public class AugmentationEditorHostTests
{
	static string MakeFolder()
	{
		var dir = Path.Combine(Path.GetTempPath(), "aieditorhost-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	/// <summary>
	/// Makes a checked tree item with a fresh Id. Label or tag may be null, to show which one
	/// becomes the key.
	/// </summary>
	static ItemTree<AITechniqueBody>.TreeItem Technique(string label, string tag, string text) =>
		new ItemTree<AITechniqueBody>.TreeItem { Id = Guid.NewGuid(), Label = label, IsChecked = true, Body = new AITechniqueBody { TagName = tag, Text = text } };

	[Fact]
	public void TechniquesAreLookedUpByTagOrLabelFromBothSheetsAndUnknownEditorPathsAreRefused()
	{
		var engine = new AIEngine(MakeFolder(), MakeFolder());
		engine.GlobalSettings.Techniques.Data.Root = new ItemTree<AITechniqueBody>.TreeGroup
		{
			Items = new[] { Technique("Logging", "@log", "global log"), Technique(null, null, "nameless") },
			Groups = new[] { new ItemTree<AITechniqueBody>.TreeGroup { Name = "Style", Items = new[] { Technique("Naming", null, "names") } } },
		};
		engine.WorkspaceSettings.Techniques.Data.Root = new ItemTree<AITechniqueBody>.TreeGroup { Items = new[] { Technique("Workspace log", "LOG", "workspace log") } };
		var host = engine.Augmentations;

		// The tag wins over the label, without its '@', case-insensitively, and the workspace
		// sheet's technique of the same tag replaces the global one; a technique with neither is
		// not offered.
		var techniques = host.GetTechniques();
		// "@log" gives the key "log". The workspace "LOG" has the same key, so it replaces that
		// entry instead of adding one. "Naming" comes from a nested group's label, and the
		// technique with neither tag nor label is left out.
		Assert.Equal(new[] { "log", "Naming" }, techniques.Keys.ToArray());
		Assert.Equal("workspace log", techniques["Log"].Body.Body.Text);
		Assert.Equal("names", techniques["naming"].Reference.Body.Text);

		// The lookup is kept until it is invalidated.
		engine.GlobalSettings.Techniques.Data.Root = default(ItemTree<AITechniqueBody>.TreeGroup);
		Assert.Same(techniques, host.GetTechniques());
		host.InvalidateTechniques();
		// After invalidation the global tree is empty, so only the workspace technique remains,
		// keyed by its own tag text "LOG".
		Assert.Equal(new[] { "LOG" }, host.GetTechniques().Keys.ToArray());

		// An unknown editor path throws a plain Exception whose message names the path.
		var ex = Assert.Throws<Exception>(() => host.CreateEditor(null, "AI Rules"));
		Assert.Equal("Invalid path: AI Rules", ex.Message);
	}
}
