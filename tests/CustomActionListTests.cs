/*
 * Checks custom action lists against a real project context. The first test sets variables from
 * files, pulls in external lists whose conditions depend on those variables, and then reads the
 * results back through the context's build environment. The second test drives the scope tracker,
 * which refuses to enter a list file that is already being run. Both tests work under fresh
 * temporary directory names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BSPEngine;
using VisualGDB;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDBProjectHelpers;
using Xunit;

// The project context reads the process-wide action runner, so these tests do not run side by side
// with the other context tests.
[Collection("AppHost")]
public class CustomActionListTests
{
    [Fact]
    public void AConditionalActionListRunsOnlyWhenItsConditionHoldsForTheVariablesSetBeforeIt()
    {
        string dir = Path.Combine(Path.GetTempPath(), "custom-actions-" + Path.GetRandomFileName());
        Directory.CreateDirectory(dir);
        // The leading space and newline show that the value read from the file is trimmed:
        // $(VERSION) later expands to exactly "2", which matches only the first condition.
        File.WriteAllText(Path.Combine(dir, "version.txt"), " 2\n");
        File.WriteAllText(Path.Combine(dir, "name.txt"), "board");
        // Each external list sets its own variable from name.txt, so the variable that holds
        // "board" shows which list ran.
        foreach (var (list, variable) in new[] { ("v2.xml", "V2"), ("v3.xml", "V3") })
            XmlTools.SaveObject(new ReusableCustomActionList { Actions = { new SetVariableFromFileAction { FilePath = "$(ProjectDir)/name.txt", VariableName = variable } } }, Path.Combine(dir, list));

        var settings = new VisualGDBProjectSettings2(Path.Combine(dir, "app.vgdbsettings")) { Project = new WindowsProjectSubsystemSettings(), ConfigurationName = "Debug" };
        using (var ctx = new PathSegments(settings, null, null, PathSegments.ContextKind.Default, ContextFlags.None, null))
        {
            var runner = new ProcessSignals(ctx);
            // Order matters here: VERSION must be set before the two references, because each
            // reference's condition expands $(VERSION) when it is reached.
            bool ok = runner.RunActions(new List<CustomActionBase>
            {
                new SetVariableFromFileAction { FilePath = "$(ProjectDir)/version.txt", VariableName = "VERSION" },
                new ExternalActionListReference { RelativePath = "v2.xml", Condition = new CustomActionCondition { Expression = "$(VERSION)", Value = "2" } },
                new ExternalActionListReference { RelativePath = "v3.xml", Condition = new CustomActionCondition { Expression = "$(VERSION)", Value = "3" } },
            });

            Assert.True(ok);
            Assert.Equal("2", ctx.BuildEnv.ExpandVariables("$(VERSION)"));
            Assert.Equal("board", ctx.BuildEnv.ExpandVariables("$(V2)"));
            // V3 is not "board" because v3.xml's condition wanted "3", so that list never ran.
            Assert.NotEqual("board", ctx.BuildEnv.ExpandVariables("$(V3)"));
        }
    }

    // A list reached again through its own references would recurse until the stack overflows:
    // the list being run is not entered a second time, while one that has ended can be.
    [Fact]
    public void AnActionListIsNotEnteredAgainWhileItRuns()
    {
        string dir = Path.Combine(Path.GetTempPath(), "custom-actions-" + Path.GetRandomFileName());
        // The paths are only compared, so the directory is never created.
        var paths = new ProcessSignals.ActionPathContext(dir);
        using (paths.EnterScope(Path.Combine(dir, "main.xml")))
        {
            // lists/../main.xml names the same file as the outer scope, which is still open, so
            // entering it throws; the comparison therefore works on normalised paths.
            using (paths.EnterScope(Path.Combine(dir, "lists", "common.xml")))
                Assert.Throws<InvalidOperationException>(() => paths.EnterScope(Path.Combine(dir, "lists", "..", "main.xml")));
        }
        // Once its earlier scope has been disposed, common.xml can be entered again without
        // throwing.
        using (paths.EnterScope(Path.Combine(dir, "lists", "common.xml")))
        {
        }
    }
}
