/*
 * Shows an mbed test item as a leaf node in the external project tree. A nested browse object
 * exposes the test's short name, and a private handler answers the item's context-menu queries and
 * actions. The handler turns on the disable, run, debug and open-source actions, and opens the
 * test's file itself. Disable, run and debug go to the project for every matching selected target,
 * and the handler reports which targets were affected.
 */
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

class MbedExternalProjectTestItem : ExternalProjectItem, IProactiveBrowseObjectProvider
{
    /// <summary>
    /// Null when the base item is not a TestItem.
    /// </summary>
    public TestItem TestItem => m_Item as TestItem;

    public MbedExternalProjectTestItem(MbedProject project, TestItem testItem)
        : base(project, testItem, true, false)
    {
        ImageIndex = ProjectImages.ExternalProjectImageIndex.Test;
        // The handler, not this item, answers the context-menu queries and actions below.
        m_HandlerObject = new MbedTestGroupNode(project, testItem);
    }

    protected override BrowseSource[] GetChildren()
    {
        // An empty child array makes the item a leaf in the tree.
        return new BrowseSource[] {
        };
    }

    protected override object CreateBrowseObject()
    {
        return new BrowseObjectImpl((MbedProject)_Project, this);
    }

    public override ItemState Kind => ItemState.Normal;

    public override void Activate(bool byUser)
    {
        ((MbedLibraries)_Project.Libraries).RemoveTest(TestItem);
    }

    public class BrowseObjectImpl : BrowseObject
    {
        readonly MbedProject _MbedProject;
        readonly MbedExternalProjectTestItem _MbedItem;

        public BrowseObjectImpl(MbedProject project, MbedExternalProjectTestItem item) : base(project, item)
        {
            _MbedProject = project;
            _MbedItem = item;
        }
        /// <summary>
        /// The null-conditionals return null rather than throwing when the TestItem or its Entry is
        /// missing.
        /// </summary>
        public string ShortName => _MbedItem.TestItem?.Entry?.TestCase.Name;
    }

    private class MbedTestGroupNode : ExternalProjectItem.ContextMenuHandler, ITestCase, ITestContainer, IBrowseNode
    {
        readonly MbedProject m_Project;
        readonly TestItem m_TestItem;

        /// <summary>
        /// A missing Entry yields the default MbedTestCase instead of null, so the selects in
        /// ApplyStateChange always get a value for each node.
        /// </summary>
        public MbedTestCase TestCase => m_TestItem.Entry?.TestCase ?? default(MbedTestCase);

        public MbedTestGroupNode(MbedProject project, TestItem testItem)
            : base(project, testItem, ChipAction.DefaultTestAction)
        {
            m_Project = project;
            m_TestItem = testItem;
        }

        public override bool? QueryEnabled(object state)
        {
            if (state is ChipAction s)
                switch (s)
                {
                    case ChipAction.DisableTests:
                    case ChipAction.RunTests:
                    case ChipAction.DebugTests:
                    case ChipAction.OpenTestSource:
                        return true;
                }
            // Only the four test actions are forced on; every other state takes the base handler's
            // answer.
            return base.QueryEnabled(state);
        }

        public override void ExecuteAction(BrowseContext context, object state)
        {
            if (state is ChipAction s)
                switch (s)
                {
                    case ChipAction.OpenTestSource:
                        // Only OpenTestSource is handled here, by opening the file at the test's
                        // FullPath; other actions fall through to the base handler.
                        EditorHelpers.OpenDocument(null, false, false, m_TestItem.FullPath, null);
                        return;
                }
            base.ExecuteAction(context, state);
        }

        public void ApplyStateChange(BrowseContext context, object state, ITestContainer[] targets, out ITestContainer[] affected)
        {
            // Stays null for states other than the three below, meaning nothing was affected.
            affected = null;
            if (state is ChipAction s)
                switch (s)
                {
                    case ChipAction.DisableTests:
                    {
                        // Any target implementing ITestCase is disabled, not only nodes of this
                        // class; for example, two test nodes and one plain folder selected
                        // together disable just the two tests.
                        var testCases = targets.OfType<ITestCase>().ToArray();
                        m_Project.SetTestCaseStates(testCases.ArraySelect(x => x.TestCase), MbedTestCaseState.Disabled);
                        affected = testCases;
                    }
                    break;
                    case ChipAction.RunTests:
                    case ChipAction.DebugTests:
                    {
                        // Run and debug take only MbedTestGroupNode targets and share one build
                        // call, differing only in the mode chosen from s.
                        var groups = targets.OfType<MbedTestGroupNode>().ToArray();
                        m_Project.BuildTests(groups.ArraySelect(x => x.TestCase), s == ChipAction.DebugTests ? MbedUnitTestBuildContext.UnitTestMode.Debug : MbedUnitTestBuildContext.UnitTestMode.Run);
                        affected = groups;
                    }
                    break;
                }
        }
    }
}
