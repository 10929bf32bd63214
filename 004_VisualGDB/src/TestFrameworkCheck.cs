/*
 * Project-load check that runs only when test-framework checks are enabled in settings. It finds
 * the test framework ID the project asks for and, if the project has no test framework object,
 * binds a missing-package prompt built from that ID's catalog entry.
 */
using BSPEngine;
using MeldeTia.Tools;
using System;
using VisualGDB.Backend;
using VisualGDB.Backend.Packages;
using VisualGDB.Backend.ProjectLoadChecks;
using VisualGDB.Interfaces.Plugins;
using DownloadablePackageCatalog = VisualGDB.Backend.Packages.DownloadablePackageCatalog;

class TestFrameworkCheck : IResolver2
{
	public CheckOutcome Resolve(IDataSourceContext context)
	{
		if (!AppHost.ActionRunner.Settings.Common.ProjectLoadChecks.CheckTestFrameworks)
			return CheckOutcome.Skipped;
		string tfpref = ((ProjectContext4)context.Project)?.ProjectSettings?.TestFrameworkID;
		// The project settings value wins. The BSP profile's ID is used only when settings give
		// null, not an empty string, and an empty string ends the check at the next test.
		if (tfpref == null)
			tfpref = context.Project?.GetSubsystem<BspContext>(false)?.Profile?.TestFrameworkID;
		string testFrameworkID = tfpref;

		if (string.IsNullOrEmpty(testFrameworkID))
			return CheckOutcome.Done;
		// The package prompt is raised only while the project's framework cannot be made (it is not installed).
		if (context.Project.TestFramework == null)
		{
			var error = new DownloadablePackageCatalog.PackageCatalog().Find<DownloadablePackageCatalog.TFPSummary>(testFrameworkID);
			// An ID with no catalog entry throws rather than skipping the check.
			if (error == null)
				throw new Exception("Don't know how to install " + testFrameworkID);
			context.Bind(new TestFrameworkState { FrameworkId = testFrameworkID },
				MessageKind.TestFramework,
				new EmbeddedPackageCheck.MissingPackagePrompt(ProjectRepairPromptIcon.Test, error),
				MessageOptions.Default);
		}
		return CheckOutcome.Done;
	}

	private struct TestFrameworkState
	{
		public string FrameworkId;
	}
}
