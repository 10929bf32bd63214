using System;
using System.IO;
using ObroVex.Augmentations;
using Xunit;

public class AISheetTests
{
	static string MakeFolder()
	{
		var dir = Path.Combine(Path.GetTempPath(), "aisheets-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(dir);
		return dir;
	}

	[Fact]
	public void GuidelinesSavedInAFolderAreLoadedByTheNextSheetSet()
	{
		var dir = MakeFolder();
		var id = Guid.NewGuid();
		var sheets = new AISheetSet(dir);
		sheets.Guidelines.Data.Root = new ItemTree<AIGuidelineBody>.TreeGroup
		{
			Name = "Style",
			Items = new[] { new ItemTree<AIGuidelineBody>.TreeItem { Id = id, Label = "Naming", Body = new AIGuidelineBody { PrimaryText = "Use camelCase for locals" } } },
		};
		sheets.Guidelines.Save();

		Assert.True(File.Exists(Path.Combine(dir, AISheetSet.GuidelinesFileName)));
		var root = new AISheetSet(dir).Guidelines.Data.Root;
		Assert.Equal("Style", root.Name);
		var item = Assert.Single(root.Items);
		Assert.Equal(id, item.Id);
		Assert.Equal("Use camelCase for locals", item.Body.PrimaryText);
	}

	[Fact]
	public void ACorruptTechniquesFileGivesAnEmptySheet()
	{
		var dir = MakeFolder();
		File.WriteAllText(Path.Combine(dir, AISheetSet.TechniquesFileName), "<AITechniqueSheet><Root>");

		var sheet = new AISheetSet(dir).Techniques.Data;

		Assert.NotNull(sheet);
		Assert.Null(sheet.Root.Items);
	}
}
