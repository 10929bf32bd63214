using System;
using System.IO;
using System.Linq;
using Xunit;
using ZalmeZa.RegularExpressions;

public class RegexEditorTests
{
	static RegularExpressionSheet Sheet() => new RegularExpressionSheet
	{
		Schemas = new[]
		{
			new RegularExpressionSchema
			{
				ID = "BuildMessage",
				Title = "Build message",
				Fields = new[] { new RegularExpressionSchema.Field { Name = "File" }, new RegularExpressionSchema.Field { Name = "Line" }, new RegularExpressionSchema.Field { Name = "Text" } },
			},
		},
		Items = new RegularExpressionSheet.Item[]
		{
			new RegularExpressionSheet.RuleGroup
			{
				Name = "GCC",
				Children = new RegularExpressionSheet.Item[]
				{
					new RegularExpressionSheet.Rule
					{
						Name = "Error",
						SchemaID = "BuildMessage",
						RegularExpression = @"^(.*):(\d+): error: (.*)$",
						Mappings = new[] { new RegularExpressionSheet.FieldMapping { Field = "File", GroupIndex = 1 }, new RegularExpressionSheet.FieldMapping { Field = "Line", GroupIndex = 2 } },
						TestLines = new[] { "main.c:12: error: x undeclared", "", "linking...", "util.c:3: error: missing ;" },
					},
				},
			},
		},
	};

	// Selecting a node loads its sample lines into the editor's buffer, whose change handler runs
	// on the WPF thread: not here. The rule is edited without selecting it.
	[Fact]
	public void AnAIResultReplacesTheRuleWhichCanBeSteppedBackAndIsSavedWithItsGroupFields()
	{
		var engine = new AIEngine(Path.Combine(Path.GetTempPath(), "regexeditor-" + Guid.NewGuid().ToString("N")), null);
		var editor = new RegexEditorViewModel(engine, Sheet(), null, "Build messages");
		var rule = (RegexEditorViewModel.RuleNode)editor.Tree.Nodes.Single().ChildNodes.Single();
		Assert.Equal(new[] { "File", "Line", "-" }, rule.Mappings.Select(m => m.Selection).ToArray());

		// Text (group 3) is unmapped. Group 2 has no field in the result, so it falls back to "-"; group 4 is new.
		rule.ApplyAIResult(new ObroVex.Engine.RegexAIAssistant.Result { FixedRegex = @"^(.*):(\d+): (error|warning): (.*)$", FieldMappings = new[] { "File", null, null, "Text" } });
		Assert.Equal(new[] { "File", "-", "-", "Text" }, rule.Mappings.Select(m => m.Selection).ToArray());
		Assert.True(rule.CanStepBack);
		Assert.True(editor.IsUnaved);

		var saved = (RegularExpressionSheet.Rule)((RegularExpressionSheet.RuleGroup)editor.BuildSheet(true).Items.Single()).Children.Single();
		Assert.False(editor.IsUnaved);
		Assert.Equal(@"^(.*):(\d+): (error|warning): (.*)$", saved.RegularExpression);
		Assert.Equal(new[] { "File:1", "Text:4" }, saved.Mappings.Select(m => m.Field + ":" + m.GroupIndex).ToArray());
		Assert.Equal(4, saved.TestLines.Length);

		// Stepping back restores the rule as it was before the AI result, and forward again.
		rule.StepHistory(true);
		Assert.Equal(@"^(.*):(\d+): error: (.*)$", rule.Expression);
		Assert.Equal(new[] { "File", "Line", "-" }, rule.Mappings.Select(m => m.Selection).ToArray());
		Assert.True(rule.CanStepForward);
		rule.StepHistory(false);
		Assert.Equal(@"^(.*):(\d+): (error|warning): (.*)$", rule.Expression);
	}
}
