using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

internal class TestFileItem : EmbeddedTreeNode
{
    public TestFileInfo CurrentState { get; private set; }

    public TestFileItem(MbedProjectSubsystem project, TestFileInfo info)
        : base(project, false)
    {
        // When the test is enabled the node shows the test name as loading; otherwise it shows the canonical
        // path with the excluded icon.
        if (info.IsEnabled)
        {
            IconIndex = ExternalProjectImages.ExternalProjectImageIndex.Test;
            ShortName = info.TestCase.Name + " (loading...)";
        }
        else
        {
            IconIndex = ExternalProjectImages.ExternalProjectImageIndex.ExcludedTest;
            ShortName = PathUtil2.Canonicalize(info.TestCase.FullPath);
        }
        Commands = new TestFileItemState(project, info);
    }

    public override bool UpdateFilter(object item)
    {
        TestFileInfo info = item as TestFileInfo;
        if (info == null)
            return false;

        // Once a state is bound, only an item with the same test name and the same enabled flag may
        // replace it; the first item is always accepted.
        if (CurrentState != null)
        {
            if (CurrentState.TestCase.Name != info.TestCase.Name)
                return false;
            if (CurrentState.IsEnabled != info.IsEnabled)
                return false;
        }

        // The accepted item becomes the current state, so later matches compare against it.
        CurrentState = info;
        return true;
    }

    private class TestFileItemState : ICommandHandler, ITransformer, ITestCaseProvider
    {
        private readonly MbedProjectSubsystem _Project;
        private readonly TestFileInfo _Info;

        public object CommandGroupId
        {
            get
            {
                return ProjectTreeCommand.TestEnableMenu;
            }
        }

        public MbedTestCase TestCase
        {
            get
            {
                return _Info.TestCase;
            }
        }

        public TestFileItemState(MbedProjectSubsystem project, TestFileInfo info)
        {
            _Project = project;
            _Info = info;
        }

        public bool? QueryCommandState(object command)
        {
            if (command is ProjectTreeCommand && (ProjectTreeCommand)command == ProjectTreeCommand.EnableSelectedTests)
                return true;
            return null;
        }

        /// <summary>
        /// A single node runs the same enable path as a multi-selection, with itself as the only
        /// handler.
        /// </summary>
        public void ExecuteCommand(ICommandSource args, object command)
        {
            ICommandHandler[] unused;
            Transform(args, command, new ICommandHandler[] { this }, out unused);
        }

        public void Transform(ICommandSource args, object command, ICommandHandler[] handlers, out ICommandHandler[] result)
        {
            result = null;
            // Only EnableSelectedTests is handled; it sets every selected provider's test case to Enabled,
            // and result lists them.
            if (command is ProjectTreeCommand && (ProjectTreeCommand)command == ProjectTreeCommand.EnableSelectedTests)
            {
                ITestCaseProvider[] providers = handlers.OfType<ITestCaseProvider>().ToArray();
                _Project.SetTestCaseStates(DataExtensions.ArraySelect(providers, p => p.TestCase), MbedTestCaseState.Enabled);
                result = providers.OfType<ICommandHandler>().ToArray();
            }
        }
    }
}
