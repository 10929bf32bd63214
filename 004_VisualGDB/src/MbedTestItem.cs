/*
 * Shows one mbed test file as a project-tree node and routes its menu commands to a nested handler
 * built on the same subsystem and file. The browse object reads the test case name through
 * HasError and the file's Test entry, giving null when either is missing. The nested handler
 * answers single-node commands and, as a transformer, turns a multi-selection command into one
 * batch call to the subsystem covering the test cases of every matching handler. Deleting the node
 * only removes the test from the project's matcher node.
 */
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.ExternalProjectSubsystems.Embedded.mbed;

internal class MbedTestItem : SourceItemNode, EditableNode
{
    public ProjectFileNode HasError
    {
        get
        {
            // Gives null when SourceItem is not a ProjectFileNode, which ShortName checks for.
            return SourceItem as ProjectFileNode;
        }
    }

    public MbedTestItem(MbedProjectSubsystem project, ProjectFileNode file)
        : base(project, file, true, false)
    {
        IconIndex = ExternalProjectImages.ExternalProjectImageIndex.Test;
        // Every menu command on this node goes through this handler, which holds the same project
        // and file.
        Commands = new MbedTestCaseItem(project, file);
    }

    protected override IIdentifiable[] GetExtraNodes()
    {
        // An empty array, not null, so the node has no extra children.
        return new IIdentifiable[0];
    }

    protected override object CreateBrowseObject()
    {
        return new BrowseObjectImpl((MbedProjectSubsystem)project, this);
    }

    public override DeleteFlags GetSupportedDeleteFlags()
    {
        // Only RemoveFromProject is offered, so no delete-from-disk option applies to this node.
        return DeleteFlags.RemoveFromProject;
    }

    /// <summary>
    /// Deleting the node takes this file's test out of the project node.
    /// </summary>
    public override void Delete(bool force)
    {
        ((MbedProjectNode)project.Matcher).RemoveTest(HasError);
    }

    public class BrowseObjectImpl : SourceItemNode.BrowseObject
    {
        private readonly MbedProjectSubsystem _MbedProject;
        private readonly MbedTestItem _MbedItem;

        public BrowseObjectImpl(MbedProjectSubsystem project, MbedTestItem item)
            : base(project, item)
        {
            _MbedProject = project;
            _MbedItem = item;
        }

        public string ShortName
        {
            get
            {
                // Each step of the chain may be missing, and any gap yields null instead of an
                // exception.
                ProjectFileNode file = _MbedItem.HasError;
                if (file == null)
                    return null;
                ProjectEntry3 entry = file.Test;
                if (entry == null)
                    return null;
                return entry.TestCase.Name;
            }
        }
    }

    private class MbedTestCaseItem : SourceItemNode.SourceItemCommands, ITestCaseProvider, ICommandHandler, ITransformer
    {
        private readonly MbedProjectSubsystem _Project;
        private readonly ProjectFileNode _File;

        public MbedTestCase TestCaseInfo
        {
            get
            {
                // A file with no Test entry yields default(MbedTestCase) instead of throwing.
                return _File.Test?.TestCase ?? default(MbedTestCase);
            }
        }

        /// <summary>
        /// The interface member returns the same value as TestCaseInfo, so batch commands see what
        /// this item reports.
        /// </summary>
        MbedTestCase ITestCaseProvider.TestCase => TestCaseInfo;

        public MbedTestCaseItem(MbedProjectSubsystem project, ProjectFileNode file)
            : base(project, file, ProjectTreeCommand.TestRunMenu)
        {
            _Project = project;
            _File = file;
        }

        public override bool? GetCommandState(object command)
        {
            if (command is ProjectTreeCommand)
            {
                ProjectTreeCommand id = (ProjectTreeCommand)command;
                // These four commands are always enabled here; any other command falls to the base
                // handler.
                if (id == ProjectTreeCommand.DebugSelectedTest || id == ProjectTreeCommand.DisableSelectedTests || id == ProjectTreeCommand.RunSelectedTestsInTerminal || id == ProjectTreeCommand.BuildSelectedTests)
                    return true;
            }
            return base.GetCommandState(command);
        }

        public override void ExecuteCommand(ICommandSource args, object command)
        {
            if (command is ProjectTreeCommand)
            {
                ProjectTreeCommand id = (ProjectTreeCommand)command;
                if (id == ProjectTreeCommand.DebugSelectedTest)
                {
                    // Debugs the test's file in place of the project's program; the command goes
                    // no further to the base handler.
                    Project.StartDebugSession(false, _File.FullPath);
                    return;
                }
            }
            base.ExecuteCommand(args, command);
        }

        public void Transform(ICommandSource args, object command, ICommandHandler[] handlers, out ICommandHandler[] result)
        {
            // result stays null for any command this method does not take over.
            result = null;
            if (!(command is ProjectTreeCommand))
                return;

            ProjectTreeCommand id = (ProjectTreeCommand)command;
            if (id == ProjectTreeCommand.DisableSelectedTests)
            {
                // Any selected handler that provides a test case is included, whatever node it
                // belongs to.
                ITestCaseProvider[] providers = handlers.OfType<ITestCaseProvider>().ToArray();
                _Project.SetTestCaseStates(DataExtensions.ArraySelect(providers, p => p.TestCase), MbedTestCaseState.Disabled);
                // result lists the providers that are also command handlers, which are the ones
                // this call acted on.
                result = providers.OfType<ICommandHandler>().ToArray();
                return;
            }

            if (id != ProjectTreeCommand.RunSelectedTestsInTerminal && id != ProjectTreeCommand.BuildSelectedTests)
                return;

            // Only handlers of this type are gathered here, so other selected handlers are left
            // out of the build or run.
            MbedTestCaseItem[] items = handlers.OfType<MbedTestCaseItem>().ToArray();
            // Both commands take the same path and differ only in the build mode cast from the
            // number: running in a terminal gives 2 and building alone gives 1.
            _Project.BuildUnitTests(DataExtensions.ArraySelect(items, i => i.TestCaseInfo),
                (MbedUnitTestBuildContext.UnitTestMode)(id == ProjectTreeCommand.RunSelectedTestsInTerminal ? 2 : 1));
            // Reports the gathered items as handled.
            result = items;
        }
    }
}
