/*
 * Checks that a techniques file holding broken XML still loads as a non-null sheet whose root has
 * no items.
 */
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
	public void ACorruptTechniquesFileGivesAnEmptySheet()
	{
		var dir = MakeFolder();
		File.WriteAllText(Path.Combine(dir, AISheetSet.TechniquesFileName), "<AITechniqueSheet><Root>");

		var sheet = new AISheetSet(dir).Techniques.Data;

		Assert.NotNull(sheet);
		Assert.Null(sheet.Root.Items);
	}
}
