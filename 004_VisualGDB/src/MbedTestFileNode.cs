/*
 * Shows an mbed test file as a group node whose icon and label depend on whether the file is
 * enabled. An enabled file shows its test name with a loading marker, and a disabled one shows a
 * display name taken from the test's full path. A private handler offers only the EnableTests
 * action, which passes the selected test cases to the project to be marked enabled.
 */
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

class MbedTestFileNode : ExternalProjectGroupItem
{
    public MbedTestFile TestFile { get; private set; }

    public MbedTestFileNode(MbedProject project, MbedTestFile testFile) : base(project, false)
    {
        if (testFile.IsEnabled)
        {
            ImageIndex = ProjectImages.ExternalProjectImageIndex.Test;
            DisplayName = testFile.TestCase.Name + " (loading...)";
        }
        else
        {
            ImageIndex = ProjectImages.ExternalProjectImageIndex.ExcludedTest;
            DisplayName = PathNames.GetDisplayName(testFile.TestCase.FullPath);
        }
        m_HandlerObject = new EnableTestsNode(project, testFile);
    }

    public override bool UpdateFrom(object obj)
    {
        var file = obj as MbedTestFile;
        if (file == null)
            return false;
        // The constructor never sets TestFile, so the first update accepts any MbedTestFile. After
        // that, a changed name or enabled flag is refused, because the icon and label set in the
        // constructor would no longer match.
        if (TestFile != null)
        {
            if (TestFile.TestCase.Name != file.TestCase.Name)
                return false;
            if (TestFile.IsEnabled != file.IsEnabled)
                return false;
        }
        TestFile = file;
        return true;
    }

    private class EnableTestsNode : ITestContainer, IBrowseNode, ITestCase
    {
        readonly MbedProject m_Project;
        readonly MbedTestFile m_TestFile;

        public object DefaultState => ChipAction.None;

        public MbedTestCase TestCase => m_TestFile.TestCase;

        public EnableTestsNode(MbedProject project, MbedTestFile testFile)
        {
            m_Project = project;
            m_TestFile = testFile;
        }

        public bool? IsEnableState(object state)
        {
            if (state is ChipAction s)
                switch (s)
                {
                    case ChipAction.EnableTests:
                        return true;
                }
            // Null means the node gives no answer for any state other than EnableTests.
            return null;
        }

        public void Execute(BrowseContext context, object state)
        {
            // Runs the same path as a multi-selection, with this node as the only target; the
            // affected list is discarded.
            ITestContainer[] targets = new EnableTestsNode[] { this };
            ApplyEnabled(context, state, targets, out _);
        }

        public void ApplyEnabled(BrowseContext context, object state, ITestContainer[] targets, out ITestContainer[] affected)
        {
            affected = null;
            if (state is ChipAction s)
                switch (s)
                {
                    case ChipAction.EnableTests:
                    {
                        // Targets that are not ITestCase are skipped; if none remain, an empty
                        // array is still passed to the project.
                        var testCases = targets.OfType<ITestCase>().ToArray();
                        m_Project.SetTestCaseStates(testCases.ArraySelect(x => x.TestCase), MbedTestCaseState.Enabled);
                        affected = testCases;
                    }
                    break;
                }
        }
    }
}
