/*
 * Shows a tool window that lists, for each project in the active session, the report files found
 * by the solution's report locators, grouped under one expandable node per project. The outer
 * control forwards window events and button clicks to the nested controller, which owns the tree,
 * the current selection and the window title. Reloading rebuilds the whole tree, while a newly
 * created report is appended in place if a project already claims its directory. Deletion asks for
 * confirmation, removes each file from disk and from the tree, and reports failures afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Converters;
using Dravidor.GUI.WPF.SmartTextEditors;
using Dravidor.GUI.WPF.FilesAndLists;
using VisualGDB.Add_In.Tool_Windows;
using GalleRio.GUI;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
    /// <summary>
    /// Interaction logic for ProjectReportsToolControl.xaml
    /// </summary>
    public partial class ProjectReportsToolControl : UserControl, IToolWindowBase, ILoadStatusListener
    {
        /// <summary>
        /// Created with the control, so event forwarding and XAML bindings can reach it before any
        /// reload.
        /// </summary>
        public ControllerImpl Controller { get; } = new ControllerImpl();

        public ProjectReportsToolControl() => InitializeComponent();
        /// <summary>
        /// Subscriptions go straight to the controller, which raises the event when the locator set
        /// yields a new title.
        /// </summary>
        public event EventHandler<TitleChangedEventArgs> TitleChanged
        {
            add { Controller.TitleChanged += value; }
            remove { Controller.TitleChanged -= value; }
        }

        public void OnShownViaMenuCommand() => Controller.ReloadProjectList();
        public void OnToolWindowActivating()
        {}

        public void OnToolWindowClosed()
        {}

        public void OnToolWindowVisibilityChanged(bool isVisible)
        {}

        public void OnWindowDisablingFromArbitraryThread()
        {}

        public void SetLoadInProgressStatus(bool loadInProgress)
        {}

        private void ReloadReports_Click(object sender, RoutedEventArgs e)
        {
            Controller.ReloadProjectList();
        }

        private void Items_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if(e.Key == Key.Delete)
                Controller.DeleteSelectedNode();
        }

        private void ListView_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Dialogs2.SafeInvoke(Controller.OpenCurrentReport, false);
        }

        private void DeleteReport_Click(object sender, RoutedEventArgs e)
        {
            Controller.DeleteSelectedNode();
        }

        private void StartCommand_Click(object sender, RoutedEventArgs e)
        {
            // Each start button's DataContext is the command it runs, one of StartCommand1 or
            // StartCommand2.
            if ((sender as FrameworkElement)?.DataContext is VisualGDB.Backend.IStartSessionCommand cmd)
            {
                try
                {
                    Controller.ExecuteStartCommand(cmd);
                }
                catch(Exception ex)
                {
                    Dialogs2.ShowException(ex);
                }
            }
        }

        /// <summary>
        /// Only report nodes are kept from the selection, so selected project nodes never reach a
        /// multi-delete.
        /// </summary>
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e) => Controller?.OnItemsSelected((sender as ListBox).SelectedItems);


        public class ControllerImpl : ObservableBase, IProjectReportController
        {
            public class NodeBase : GridItem
            { 
                public VisualGDB.Backend.ProjectReportType Icon { get; }

                public NodeBase(string text, VisualGDB.Backend.ProjectReportType icon) : base(text)
                {
                    Icon = icon;
                }
            }

            /// <summary>
            /// One root node per project, holding its reports and the full paths of the directories
            /// its locators reported, used to place reports created later.
            /// </summary>
            private class ProjectNode : NodeBase
            {
                private BuildTarget3 _Project;
                private HashSet<string> _Dirs;
                public BuildTarget3 Project => _Project;
                public ProjectNode(BuildTarget3 p, VisualGDB.Backend.ProjectReportFileInfo[] reports, HashSet<string> dirs) : base(p.Name, DetermineIconType(p))
                {
                    _Project = p;
                    _Dirs = dirs;
                    IsExpanded = false;
                    foreach (var r in reports)
                        Children.Add(new ReportNode(r));
                }

                /// <summary>
                /// The icon is chosen from the project file's extension, compared
                /// case-insensitively; a null path falls through to the generic project icon.
                /// </summary>
                private static VisualGDB.Backend.ProjectReportType DetermineIconType(BuildTarget3 p)
                {
                    string toolchainPath = p.ProjectFilePath;
                    if (toolchainPath?.EndsWith("vgdbcmake", StringComparison.CurrentCultureIgnoreCase) == true)
                        return VisualGDB.Backend.ProjectReportType.CMake;
                    if (toolchainPath?.EndsWith("vkrnlproj", StringComparison.CurrentCultureIgnoreCase) == true)
                        return VisualGDB.Backend.ProjectReportType.Kernel;
                    return VisualGDB.Backend.ProjectReportType.Project;
                }


                public bool CoversDirectory(string dir)
                {
                    return _Dirs.Contains(dir);
                }
            }

            private class ReportNode : NodeBase
            {
                public readonly VisualGDB.Backend.ProjectReportFileInfo Info;

                /// <summary>
                /// Falls back to the canonicalized path as the label when the report has no title.
                /// </summary>
                public ReportNode(VisualGDB.Backend.ProjectReportFileInfo r) : base(r.Title ?? PathUtil2.Canonicalize(r.FullPath), r.Type)
                {
                    Info = r;
                }
                public string FullPath => Info.FullPath;
            }

            public LinearTreePresenterWithEvents Tree { get; }
            private GridItem _SelectedNode;
            public GridItem SelectedNode
            {
                get { return _SelectedNode; }
                // Raises change notifications for the dependent properties as well, so the delete
                // button and both start commands refresh with the selection.
                set { _SelectedNode = value; OnPropertyChanged(nameof(SelectedNode)); OnPropertyChanged(nameof(CanDeleteReport));
                    OnPropertyChanged(nameof(StartCommand1));
                    OnPropertyChanged(nameof(StartCommand2));
                }
            }

            public IFilterController FilterController { get; }

            private string _Title;
            private VisualGDB.Backend.IProjectReportLocator[] _Locators;

            /// <summary>
            /// Start commands appear only while a project node is selected and come from the first
            /// and second locator respectively.
            /// </summary>
            public VisualGDB.Backend.IStartSessionCommand StartCommand1 => SelectedNode is ProjectNode ? _Locators?.TryGet(0)?.StartCommand : null;
            public VisualGDB.Backend.IStartSessionCommand StartCommand2 => SelectedNode is ProjectNode ? _Locators?.TryGet(1)?.StartCommand : null;

            public bool CanDeleteReport => SelectedNode is ReportNode;

            public ControllerImpl()
            {
                Tree = new LinearTreePresenterWithEvents(this);
                // The filter matches a node's text against the filter string and maps a match and
                // a non-match to two different phases.
                FilterController = new TreeFilterController<NodeBase>(Tree, (a, c) => c.MatchesString(a.Text) ? ProgressPhase.Start : ProgressPhase.Build, null, true, null);
            }

            public void Reset()
            {
                Tree.RootItems.Clear();
            }

            public void ReloadProjectList()
            {
                // The batch scope lets the clear and all additions apply as one update; on the
                // early returns the tree stays empty and the title is left unchanged.
                using (Tree.EnterBatchScope(0))
                {
                    Tree.RootItems.Clear();
                    if (AppHost.ActionRunner.ActiveSession == null)
                        return;
                    _Locators = AppHost.ActionRunner.SolutionManager.ActiveProjectReportLocators;
                    if (_Locators.IsNullOrEmpty())
                        return;

                    // Example: locators with kinds "profiling" and "coverage" give
                    // "profiling/coverage reports", then "Profiling/coverage reports"; the "
                    // reports" suffix means title[0] always exists.
                    string title = string.Join("/", _Locators.ArraySelect(l => l.ReportKind)) + " reports";
                    title = char.ToUpper(title[0]) + title.Substring(1);
                    // The event fires only when the text actually changes, not on every reload.
                    if (title != _Title)
                    {
                        _Title = title;
                        TitleChanged?.Invoke(this, new TitleChangedEventArgs { NewText = title });
                    }
                    try
                    {
                        foreach (var p in AppHost.ActionRunner.ActiveSession.ProjectManager.GetProjects(false))
                        {
                            try
                            {
                                var si = p.GetSettingsFileInfo(null);
                                // Projects without a settings file, or whose settings file ends in
                                // "vkrnlrelease", get no node.
                                if (!si.SettingsFileExists)
                                    continue;
                                if (si.SettingsFile.EndsWith("vkrnlrelease", StringComparison.InvariantCultureIgnoreCase))
                                    continue;

                                List<VisualGDB.Backend.ProjectReportFileInfo> reports = null;
                                HashSet<string> dirs = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
                                // Each locator runs in its own try block, so one failing locator
                                // drops only its own reports and the project still shows the rest.
                                foreach (var locator in _Locators)
                                {
                                    try
                                    {
                                        var r = locator.GetReportsForProject(p, out var dir);
                                        if (r == null)
                                            continue;
                                        // Directories are stored as full paths in a
                                        // case-insensitive set so OnProfilingReportCreated can
                                        // match them with the same normalization.
                                        if (dir != null)
                                            dirs.Add(Path.GetFullPath(dir));
                                        if (reports == null)
                                            reports = new List<VisualGDB.Backend.ProjectReportFileInfo>();

                                        reports.AddRange(r);
                                    }
                                    catch
                                    {
                                    }
                                }

                                // Stays null only when every locator returned null or threw; an
                                // empty array from a locator still yields a project node with no
                                // children.
                                if (reports == null)
                                    continue;

                                // Sorted by last write time ascending, so the oldest report comes
                                // first under each project.
                                reports.Sort((a, b) => Cleaner.GetLastWriteTimeOrDefault(a.FullPath).CompareTo(Cleaner.GetLastWriteTimeOrDefault(b.FullPath)));

                                Tree.RootItems.Add(new ProjectNode(p, reports.ToArray(), dirs));
                            }
                            catch
                            {
                            }
                        }
                    }
                    catch
                    {
                    }
                }

            }

            /// <summary>
            /// Adds the report under the first project whose recorded directories contain the
            /// report's directory; if none does, falls back to a full reload. Any exception is
            /// discarded.
            /// </summary>
            public void OnProfilingReportCreated(VisualGDB.Backend.ProjectReportFileInfo report)
            {
                try
                {
                    string newDir = Path.GetFullPath(Path.GetDirectoryName(report.FullPath));
                    foreach (var r in Tree.RootItems.OfType<ProjectNode>())
                    {
                        if (r.CoversDirectory(newDir))
                        {
                            r.Children.Add(new ReportNode(report));
                            return;
                        }
                    }
                    ReloadProjectList();
                }
                catch
                {
                }
            }

            public void DeleteSelectedNode()
            {
                // An existing multi-selection of reports takes priority; the single SelectedNode
                // is used only when that yields nothing.
                var nodes = _SelectedReports?.WhereNotNullArray();
                if (nodes.IsNullOrEmpty())
                {
                    if (SelectedNode is ReportNode rn)
                        nodes = new[] { rn };
                }
                if (nodes.IsNullOrEmpty())
                    return;

                // One report gets its full path in the prompt, several get only a count; declining
                // deletes nothing.
                if (nodes.Length == 1)
                {
                    if (!Dialogs2.Confirm("Delete " + PathUtil2.ToFullPath(nodes[0].FullPath) + "?"))
                        return;
                }
                else
                {
                    if (!Dialogs2.Confirm($"Delete {nodes.Length} selected reports?"))
                        return;
                }

                var exceptions = new List<Exception>();

                foreach (var node in nodes)
                {
                    var nodePath = node?.Info.FullPath;
                    try
                    {
                        // Per file the session's cached reports are invalidated, then the file is
                        // deleted, and the node is removed only if deletion did not throw, so
                        // failed files stay visible.
                        AppHost.ActionRunner.ActiveSession?.InvalidateProjectReports(nodePath, false);
                        File.Delete(nodePath);
                        node.Parent?.Children?.Remove(node);
                    }
                    catch (Exception e)
                    {
                        Diagnostics2.Log.Error(e, "failed to delete " + nodePath);
                        exceptions.Add(e);
                    }
                }

                // A single failure is shown in full; several are summarized and only logged
                // individually.
                if (exceptions.Count == 1)
                    Dialogs2.ShowException(exceptions[0]);
                else if (exceptions.Count > 1)
                    Dialogs2.ShowWarning("Failed to delete some files. Check the VisualGDB Diagnostics Console for details.");
            }

            public event EventHandler<TitleChangedEventArgs> TitleChanged;
            internal void OpenCurrentReport()
            {
                // Only report nodes open, and only when the file still exists on disk.
                var path = (SelectedNode as ReportNode)?.FullPath;
                try
                {
                    if (path != null && File.Exists(path))
                        AppHost.ActionRunner.ActiveSession?.OpenSolutionRelativePath(path, -1, -1, CsvOpenMode.Default);
                }
                catch (Exception e)
                {
                    Dialogs2.ShowException(e);
                }
            }
            /// <summary>
            /// Runs the command against the selected project; does nothing when the selection is
            /// not a project node.
            /// </summary>
            public void ExecuteStartCommand(VisualGDB.Backend.IStartSessionCommand cmd)
            {
                if (SelectedNode is ProjectNode p)
                    cmd.Run(p.Project);
            }

            private ReportNode[] _SelectedReports;
            internal void OnItemsSelected(IList selectedItems)
            {
                _SelectedReports = selectedItems.OfType<ReportNode>().ToArray();
            }
        }
    }
}
