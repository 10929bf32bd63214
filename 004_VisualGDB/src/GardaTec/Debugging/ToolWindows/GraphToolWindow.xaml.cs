/*
 * Shows watched debugger expressions as graphs over time, grouped into named presets (sheets) that
 * a GraphSheetManager holds. The GraphToolWindow control passes its button, key, menu and mouse
 * events to the nested ModelImpl and reports failures through PortableGUIService. ModelImpl tracks
 * the selected sheet and its name and wraps the sheet's timeline in a PlacedGraphDocument. It
 * loads a preset only while the window is visible; otherwise a pending flag defers the load until
 * the window is shown or a node is added. It also exposes preference values as bindable text,
 * builds context menus, exports series to CSV, and maps preset names to "graph:"-prefixed instance
 * IDs. RecentTimeScopeManager turns a trailing-window preference into the document's forced X
 * range and back into a checked zoom menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDBExpressions;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Common;
using Dravidor.GUI.Portable.Controls;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Controls.HyperGrid;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using Dravidor.GUI.Portable.SmartTextEditors;
using Dravidor.GUI.WPF.SmartTextEditors;
using GardaTec.Graphs;
using ZalmeZa.Debugging;
using System.Windows.Input;
using GardaTec.Graphs.Backend;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Converters;



namespace GardaTec.Debugging.ToolWindows
{
    /// <summary>
    /// Interaction logic for GraphToolWindow.xaml
    /// </summary>
    public partial class GraphToolWindow : UserControl
    {
        public ModelImpl Model { get; }

        /// <summary>
        /// In the shown code, ModelImpl creates this control inside its own constructor and passes
        /// itself in, so the control and its model always come as a pair.
        /// </summary>
        public GraphToolWindow(ModelImpl model)
        {
            // Model is assigned before InitializeComponent, so it is already non-null when any
            // XAML-created element or handler can reach it.
            Model = model;
            InitializeComponent();
            // The presenter's context menu is not fixed: each time it is needed,
            // ModelImpl.RebuildContextMenu fills it again, so its items match the document's
            // current selection and zoom state.
            Dravidor.GUI.Portable.Common.ContextMenuController.Install(graphPresenter, m => Model.RebuildContextMenu(m));
        }

        private void CreateNewPreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.CreateNewPreset();
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void RenamePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Model.RenamePreset();
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void DeletePreset_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The sheet comes from the DataContext of the clicked element, which is the row it
                // belongs to. If that context is not a GraphSheet, the click does nothing.
                if ((sender as FrameworkElement)?.DataContext is GraphSheetManager.GraphSheet sheet)
                    Model.DeleteSheet(sheet);
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void OpenPresetExternally_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if ((sender as FrameworkElement)?.DataContext is GraphSheetManager.GraphSheet sheet)
                    Model.OpenSheetExternally(sheet);
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        /// <summary>
        /// Only the Delete key acts, and only when the selected list item is a graph node. That
        /// node is taken off its band. Other keys and other selections pass through, and the event
        /// is not marked handled.
        /// </summary>
        private void HyperListBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Delete)
            {
                if (sender is HyperListBox box)
                {
                    if (box.SelectedItem is GraphSheetManager.GraphNode node)
                    {
                        try
                        {
                            node.RemoveFromBand();

                        }
                        catch (Exception ex)
                        {
                            PortableGUIService.ReportException(this, ex);
                        }
                    }
                }
            }
        }


        private void GraphDocumentPresenter_LegendButtonClicked(object sender, LegendButtonClickedEventArgs e)
        {
            try
            {
                // Only the AddGraph legend button is acted on; every other button type is ignored
                // here.
                if (e.ButtonType == GraphLegendButtonType.AddGraph)
                {
                    // Adds a blank node with no grapher ID. AddItem throws when no sheet is
                    // selected, and the catch below reports that to the user.
                    Model.AddItem(default(LocalizedString), null);
                }
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void AddNewVar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same path as the legend's AddGraph button: a blank node is added to the selected
                // sheet.
                Model.AddItem(default(LocalizedString), null);
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }

        }

        private void ZoomMenu_Loaded(object sender, RoutedEventArgs e)
        {
            // The zoom menu is rebuilt on every load, so the checked entry always matches the
            // document's current forced X range.
            if (sender is ContextMenu menu)
                Model.RecentTimeScopes.InitializeZoomMenu(menu);
        }

        private void GraphDocumentPresenter_UpdateOverlayModels(object sender, UpdateGraphOverlayModelsEventArgs e)
        {
            // Overlay models are refreshed by the model's overlay helper each time the presenter
            // asks.
            Model.GraphOverlays.UpdateOverlayModels(e);
        }

        private void GraphDocumentPresenter_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Any exception from overlay mouse handling is swallowed without a report, so a
                // failed click leaves no trace.
                Model.GraphOverlays.ProcessMouseDown(e);
            }
            catch
            {

            }
        }

        private void ExportData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The dialog service is looked up from this control, so the save dialog opens
                // relative to it.
                Model.ExportGraphs(PortableGUIService.LocateOnce(this));
            }
            catch (Exception ex)
            {
                PortableGUIService.ReportException(this, ex);
            }
        }

        private void graphPresenter_ArrangePassCompleted(object sender, ArrangePassCompletedEventArgs e)
        {

        }

        private void LegendItemMenu_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The submenu is cleared on every load so that entries from earlier openings do
                // not pile up. If the item's DataContext is not a graph node, the submenu stays
                // empty.
                moveItem.Items.Clear();
                var node = moveItem.DataContext as GraphSheetManager.GraphNode;
                if (node != null)
                {
                    var guiService = PortableGUIService.LocateOnce(this);
                    // The argument to MoveToAdjacentBand picks the direction: false moves the node
                    // to the previous band, true to the next.
                    moveItem.Items.Add(guiService.MenuItemFactory.CreateSimpleItem("Previous band", () => { node.MoveToAdjacentBand(false); }));
                    moveItem.Items.Add(guiService.MenuItemFactory.CreateSimpleItem("Next band", () => { node.MoveToAdjacentBand(true); }));
                }
            }
            catch
            {
            }
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Setting both ends to NaN clears the forced X range. The "Zoom out" context item
                // and a non-positive trailing window assign this same value.
                Model.Document.ForcedXRange = new ValueRange(double.NaN, double.NaN);
            }
            catch
            {

            }
        }

        private void CloseBar_Click(object sender, EventArgs e)
        {
            Model.HideTopBar();
        }

        /// <summary>
        /// ModelImpl is the view model for one tool-window instance. It is also the GraphStyle that
        /// the selected sheet receives through ApplyStyle while the window is visible.
        /// </summary>
        public class ModelImpl : PromptViewModelBase, IPortableToolWindowWithInstanceID, IPortableToolWindow, ILineProvider, IDisposable, GraphStyle

        {
            /// <summary>
            /// This is the shared store of sheets. The model subscribes to its SheetsLoaded event
            /// and looks presets up in it by name.
            /// </summary>
            public GraphSheetManager RecordManager { get; }

            /// <summary>
            /// Gets or sets the value of SelectedPreset.
            /// </summary>
            public GraphSheetManager.GraphSheet SelectedPreset
            {
                get => _SelectedPreset;
                // The setter goes through SetSelectedGraph, which also updates the stored name,
                // the title, the instance ID and the Document.
                set { SetSelectedGraph(value, true); }
            }

            private readonly GraphToolWindow _Control;


            private readonly DebugSessionModel _Debugger;
            private readonly PortableGUIService _GUIService;
            private readonly IWritableValueSource<DebuggerGraphPreferences> _Preferences;
            private IWritableValueSource<LiveWatchPreferences> _LiveWatchPreferences;
            private readonly IGenericIDEWithGUI _Host;
            private readonly Action<string> _RequestAnotherWindow;
            /// <summary>
            /// The name outlives _SelectedPreset: when no sheet is selected, DoLoadPreset still
            /// uses this name to get or create the sheet. The constructor replaces the initial
            /// value.
            /// </summary>
            private string _SelectedPresetName = "Default";
            /// <summary>
            /// The choices are the GraphSheetManager step values turned into strings for text
            /// input.
            /// </summary>
            public string[] SuggestedLiveWatchPeriods { get; } = GraphSheetManager.ValueSteps.ArraySelect(x => x.ToString());
            public string[] SuggestedGraphPeriods { get; } = GraphSheetManager.SampleSteps.ArraySelect(x => x.ToString());

            public readonly IWritableValueSource<DebuggerExpressionPreferences> ExpressionPreferences;
            public readonly IValueSource<DebuggerExpressionSettings> ExpressionSettings;
            public readonly GraphOverlayHelper GraphOverlays;
            private GraphSheetManager.GraphSheet _SelectedPreset;
            private bool _IsVisible;

            public GraphOverlayHelper.RangeFunctionWrapperCollection.RangeFunctionWrapper[] RangeFunctions => GraphOverlays.RangeFunctions.Wrappers;



            private string _TopTip;
            /// <summary>
            /// This is the intro hint shown at the top of the window. HideTopBar sets it to null to
            /// hide it.
            /// </summary>
            public string TopTip
            {
                get => _TopTip;
                private set
                {
                    _TopTip = value;
                    OnPropertyChanged("TopTip");
                }
            }
            /// <summary>
            /// Set when a load is requested while the window is hidden. ApplyVisibility clears it
            /// when the window becomes visible, and AddItem clears it with a forced load.
            /// </summary>
            bool _ReloadPending;

            private void _LiveWatchPreferences_ValueChanged(IValueSource<LiveWatchPreferences> sender, ValueChangedEventArgs<LiveWatchPreferences> args)
            {
                // Both bound properties read from the live-watch preferences, so either one may
                // have changed.
                OnPropertyChanged("LiveWatchUpdatePeriodText");
                OnPropertyChanged("SuspendDuringBreakpoints");
            }

            private void _Preferences_ValueChanged(IValueSource<DebuggerGraphPreferences> sender, ValueChangedEventArgs<DebuggerGraphPreferences> args)
            {
                OnPropertyChanged("GraphUpdatePeriodText");
                // A change in graph preferences may switch range functions on or off, so their
                // enabled flags are copied from the settings again.
                GraphOverlays.RangeFunctions.ApplyEnabledFlagsFromSettings();
            }

            /// <summary>
            /// When a session opens, the preset is reloaded and IsStarting is set. When the first
            /// request arrives, IsStarting is cleared and every node whose expression reports an
            /// error is removed from its band.
            /// </summary>
            private void _Debugger_DebugLifecycleEvent(object sender, SessionEventArgs e)
            {
                if (e is SessionEventArgs.Opened)
                {
                    DoLoadPreset();
                    IsStarting = true;
                }
                if (e is SessionEventArgs.RequestReceived)
                {
                    IsStarting = false;
                    // The loop runs over a copy, so it does not enumerate the collection that
                    // RemoveFromBand acts on. With no preset or no nodes, the loop runs zero
                    // times.
                    foreach (var node in _SelectedPreset?.Nodes?.ToArray() ?? new GraphSheetManager.GraphNode[0])
                    {
                        if (!string.IsNullOrEmpty(node.Variable.Expression.Error))
                            node.RemoveFromBand();
                    }
                }
            }

            public bool IsStarting
            {
                get => _IsStarting;

                private set { _IsStarting = value; OnPropertyChanged("IsStarting");}
            }

            private void OnSheetsLoaded(object sender, EventArgs e)
            {
                DoLoadPreset();
            }

            /// <summary>
            /// The order matters here. RecentTimeScopes must exist before any DoLoadPreset call,
            /// because the Document setter calls its SetDocument. The control is created only after
            /// GraphOverlays and the preferences are ready.
            /// </summary>
            public ModelImpl(IGenericIDEWithGUI host, DocumentHost parentNode, string instancePath, GraphSheetManager recordManager, Action<string> requestAnotherWindow)
            : base(LoggerExtensions.ResolveVariable(parentNode, "GraphToolWindow"))
            {
                _Host = host;
                RecordManager = recordManager;
                _Preferences = ((IChunkFactory)host.IDE.Services).CreateChunk<DebuggerGraphPreferences>();
                _LiveWatchPreferences = ((IChunkFactory)host.IDE.Services).CreateChunk<LiveWatchPreferences>();
                RecentTimeScopes = new RecentTimeScopeManager(host.GUIService, _Preferences);

                _Debugger = host.IDE.Debugger;
                _Debugger.DebugLifecycleEvent += _Debugger_DebugLifecycleEvent;
                _GUIService = host.GUIService;
                _RequestAnotherWindow = requestAnotherWindow;
                ExpressionPreferences = ((IChunkFactory)host.IDE.Services).CreateChunk<DebuggerExpressionPreferences>();
                ExpressionSettings = host.IDE.LoadedUserSettings.CreateChunk<DebuggerExpressionSettings>();
                GraphOverlays = new GraphOverlayHelper(new GraphHost(ExpressionSettings, ExpressionPreferences, _Preferences));
                _Preferences.Changed += _Preferences_ValueChanged;
                _LiveWatchPreferences.Changed += _LiveWatchPreferences_ValueChanged;
                _Control = new GraphToolWindow(this);
                // The expression completion provider is placed in the control's resources, so the
                // XAML can find it under this key.
                _Control.Resources["ExpressionCompletionProvider"] = new ExpressionCompletionProvider(this);
                _SelectedPresetName = Constants.DefaultPresetName;
                // The preset name comes from the instance path. For example, "graph:Motor" selects
                // preset "Motor". A null path, or one without the prefix, keeps the default
                // preset.
                if (instancePath?.StartsWith(Constants.CustomGraphPrefix) == true)
                    _SelectedPresetName = instancePath.Substring(Constants.CustomGraphPrefix.Length);

                // ApplyVisibility receives the control's visibility changes. If the control is not
                // yet visible when DoLoadPreset runs below, the load is only marked pending.
                PortableSimpleControl.MonitorVisibility(_Control, ApplyVisibility);

                // A mask of zero means the intro hint was never dismissed. HideTopBar stores 1 so
                // the hint is not shown again.
                if (_Preferences.Current.IntroHintMask == 0)
                {
                    TopTip = "Plotting variable values will require a paid edition of CodeVROOM";
                }

                RecordManager.SheetsLoaded += OnSheetsLoaded;

                DoLoadPreset();
            }

            /// <summary>
            /// The sheet receives this model as its style only while the window is visible, and
            /// gets null when it is hidden. Becoming visible also runs any load that was deferred.
            /// </summary>
            private void ApplyVisibility(bool isVisible)
            {
                _IsVisible = isVisible;
                _SelectedPreset?.ApplyStyle(isVisible ? this : null);
                if (isVisible && _ReloadPending)
                    DoLoadPreset();
            }

            private bool _IsStarting;

            /// <summary>
            /// Gets or sets the value of Document.
            /// </summary>
            public PlacedGraphDocument Document
            {
                get => _Document;
                private set
                {
                    // The handler is detached from the old document so a replaced document no
                    // longer raises IsZoomedOut notifications here.
                    if (_Document != null)
                        _Document.VisualStateChanged -= _Document_VisualStateChanged;
                    _Document = value;
                    OnPropertyChanged("Document");
                    if (_Document != null)
                        _Document.VisualStateChanged += _Document_VisualStateChanged;
                    RecentTimeScopes.SetDocument(value);
                    // The freeze state is applied to the new document. DoLoadPreset clears the
                    // freeze first, but a selection made through SelectedPreset keeps it, so the
                    // new bands get frozen too.
                    ApplyFeezeYScale();
                }
            }

            private void _Document_VisualStateChanged(object sender, PresentedGraphEventArgs e)
            {
                // IsZoomedOut is refreshed on data-bounds and forced-range changes.
                if (e is PresentedGraphEventArgs.DataBoundsChanged || e is PresentedGraphEventArgs.ForcedRangeChanged)
                    OnPropertyChanged(nameof(IsZoomedOut));
            }

            /// <summary>
            /// With no document, the window counts as zoomed out.
            /// </summary>
            public bool IsZoomedOut => Document?.ForcedXRange.IsWide ?? true;

            private bool _FreezeYScale;
            private PlacedGraphDocument _Document;

            /// <summary>
            /// Gets or sets the value of FreezeYScale.
            /// While frozen, all graph bands will have constant Y-axis scales
            /// set to the values they had when the freeze has been engaged.
            /// </summary>
            public bool FreezeYScale
            {
                get => _FreezeYScale;
                set
                {
                    _FreezeYScale = value;
                    OnPropertyChanged("FreezeYScale");
                    ApplyFeezeYScale();
                }
            }

            /// <summary>
            /// When freezing, a band gets its current vertical data bounds as a fixed Y range. This
            /// happens only if the band has no forced range yet and the bounds are finite with
            /// positive length. For example, bounds [0, 10] become the forced range, while a flat
            /// band stays free. Unfreezing resets every band's non-wide forced Y range to NaN..NaN,
            /// whether the freeze set it or not.
            /// </summary>
            private void ApplyFeezeYScale()
            {
                if (_Document == null)
                    return;
                if (_FreezeYScale)
                {
                    foreach (var band in _Document?.Bands ?? new PlacedGraphDocument.PlacedBand[0])
                    {
                        if (band.ForcedYRange.IsWide)
                        {
                            if (!band.VerticalDataBounds.IsWide && band.VerticalDataBounds.Length > 0)
                                band.ForcedYRange = band.VerticalDataBounds;
                        }
                    }
                }
                else
                {
                    foreach (var band in _Document?.Bands ?? new PlacedGraphDocument.PlacedBand[0])
                    {
                        if (!band.ForcedYRange.IsWide)
                        {
                            band.ForcedYRange = new ValueRange(double.NaN, double.NaN);
                        }
                    }
                }
            }

            bool _UseLiveModeForCompletions;

            /// <summary>
            /// When the window is hidden and force is false, the load is only marked pending.
            /// Otherwise the Y-scale freeze is cleared and the sheet named _SelectedPresetName is
            /// fetched, or created if missing, then selected.
            /// </summary>
            private void DoLoadPreset(bool force = false)
            {
                if (!_IsVisible && !force)
                {
                    _ReloadPending = true;
                    return;
                }
                _ReloadPending = false;

                // This runs before the sheet switch, so any forced Y ranges on the outgoing
                // document are cleared through ApplyFeezeYScale.
                FreezeYScale = false;
                if (_SelectedPresetName != null)
                {
                    var sheet = RecordManager.GetOrAddSheet(_SelectedPresetName);
                    SetSelectedGraph(sheet, false);
                }
            }

            /// <summary>
            /// Unsubscribes from every event this model attached to and disposes the scope manager,
            /// which also releases its document. It also detaches the model's style from the
            /// selected sheet.
            /// </summary>
            public override void Dispose()
            {
                RecordManager.SheetsLoaded -= OnSheetsLoaded;
                _Debugger.DebugLifecycleEvent -= _Debugger_DebugLifecycleEvent;
                RecentTimeScopes.Dispose();
                _SelectedPreset?.ApplyStyle(null);
                _Preferences.Changed -= _Preferences_ValueChanged;
                _LiveWatchPreferences.Changed -= _LiveWatchPreferences_ValueChanged;
                base.Dispose();
            }




            /// <summary>
            /// The default preset gets the plain title "Graph". Any other preset gets its name
            /// appended, such as "Graph - Motor".
            /// </summary>
            public string Name
            {
                get
                {
                    if (_SelectedPresetName == Constants.DefaultPresetName || _SelectedPresetName == null)
                        return "Graph";
                    else
                        return "Graph - " + _SelectedPresetName;
                }
            }

            public object Icon => PortableDebugToolWindowType.Graphs;

            public object Control => _Control;

            public event EventHandler TitleChanged;
            public event EventHandler RequestActivation;
            public event EventHandler RequestClose;
            public event ArgsEventHandler<IPortableToolWindow, InstanceIDChangedEventArgs> InstanceIDChanged;

            /// <summary>
            /// Text that is not an integer is ignored. The change notification is raised anyway, so
            /// a bound box shows the stored value again. For example, "250" sets an interval of
            /// 250, while "abc" leaves it unchanged.
            /// </summary>
            public string LiveWatchUpdatePeriodText
            {
                get
                {
                    return _LiveWatchPreferences.Current.UpdateInterval.ToString();
                }

                set
                {
                    if (int.TryParse(value, out var n))
                    {
                        // The value is written on the object that Fetch() returns, and then
                        // Reset() is called. Other preference writes in this class use the same
                        // pattern.
                        _LiveWatchPreferences.Fetch().UpdateInterval = n;
                        _LiveWatchPreferences.Reset();
                    }
                    OnPropertyChanged("LiveWatchUpdatePeriodText");
                }
            }
            public bool SuspendDuringBreakpoints
            {
                get
                {
                    return _LiveWatchPreferences.Current.SuspendDuringBreakpoints;
                }
                set
                {
                    _LiveWatchPreferences.Fetch().SuspendDuringBreakpoints = value;
                    _LiveWatchPreferences.Reset();
                    OnPropertyChanged("SuspendDuringBreakpoints");
                }
            }

            public string GraphUpdatePeriodText
            {
                // This follows the same parse-or-ignore rule as LiveWatchUpdatePeriodText, but
                // applies to the graph update interval.
                get
                {
                    return _Preferences.Current.GraphUpdateInterval.ToString();
                }

                set
                {
                    if (int.TryParse(value, out var n))
                    {
                        _Preferences.Fetch().GraphUpdateInterval = n;
                        _Preferences.Reset();
                    }
                    OnPropertyChanged("GraphUpdatePeriodText");
                }
            }

            public DateTime LastActivationTime { get; private set; }

            /// <summary>
            /// The default preset has a null ID. Any other preset gets the prefix plus its name,
            /// such as "graph:Motor", which is the form the constructor parses back.
            /// </summary>
            public string InstanceID
            {
                get
                {
                    if (_SelectedPresetName != Constants.DefaultPresetName)
                        return Constants.CustomGraphPrefix + _SelectedPresetName;
                    return null;
                }
            }

            public void OnFocusStateChanged(FocusState newState)
            {
                // Every focus state except Unfocused counts as an activation.
                if (newState != FocusState.Unfocused)
                    LastActivationTime = DateTime.Now;
            }

            private void UpdateInstanceID()
            {
                InstanceIDChanged?.Invoke(this, new InstanceIDChangedEventArgs(InstanceID));
            }

            /// <summary>
            /// Picks the first free name: "New Graph", then "New Graph 2", "New Graph 3" and so on.
            /// For example, if "New Graph" and "New Graph 2" exist, the result is "New Graph 3".
            /// The new sheet is then selected.
            /// </summary>
            internal void CreateNewPreset()
            {
                var name = "New Graph";
                int index = 2;
                while (RecordManager.Sheets.Any(s => s.Name == name))
                {
                    name = string.Format("New Graph {0}", index++);
                }

                var sheet = RecordManager.AddSheet(name);
                SetSelectedGraph(sheet, false);

            }

            /// <summary>
            /// The order matters. While the window is visible, the style is detached from the old
            /// sheet before it is attached to the new one. After that come the property, title and
            /// instance-ID notifications, and last a new Document is built from the sheet's
            /// timeline.
            /// </summary>
            private void SetSelectedGraph(GraphSheetManager.GraphSheet value, bool userSelection)
            {
                if (_IsVisible)
                    _SelectedPreset?.ApplyStyle(null);
                _SelectedPreset = value;
                // A null selection keeps the previous name, so a later DoLoadPreset fetches or
                // recreates the sheet with that name.
                if (value != null)
                    _SelectedPresetName = value.Name;
                if (_IsVisible)
                    _SelectedPreset?.ApplyStyle(this);
                OnPropertyChanged("SelectedPreset");
                TitleChanged?.Invoke(this, EventArgs.Empty);
                UpdateInstanceID();
                var graph = value?.timeline;
                if (graph != null)
                    Document = new PlacedGraphDocument(graph);
                else
                    Document = null;
            }

            internal void RenamePreset()
            {
                var preset = SelectedPreset;
                if (preset != null)
                {
                    // A null result means the user cancelled, and nothing changes.
                    string n = _GUIService.CommonDialogs.AskForString("Rename preset", "Enter the new preset name:", preset.Name, null);
                    if (n != null)
                    {
                        preset.Name = n;
                        _SelectedPresetName = n;
                        TitleChanged?.Invoke(this, EventArgs.Empty);
                        // The instance ID depends on the name, so a renamed non-default preset
                        // reports a new ID.
                        UpdateInstanceID();
                        OnPropertyChanged("SelectedPreset");
                    }
                }
            }

            /// <summary>
            /// The other window receives the instance-ID form of the sheet's name: null for the
            /// default preset, otherwise the prefixed name.
            /// </summary>
            public void OpenSheetExternally(GraphSheetManager.GraphSheet sheet) => _RequestAnotherWindow?.Invoke(sheet.Name == Constants.DefaultPresetName ? null : Constants.CustomGraphPrefix + sheet.Name);

            /// <summary>
            /// Deletion needs the user's confirmation. Afterwards the first other remaining sheet
            /// is selected. If no sheet is left, the selection becomes null, the Document is
            /// cleared and the old name is kept.
            /// </summary>
            public void DeleteSheet(GraphSheetManager.GraphSheet sheet)
            {
                if (!_GUIService.MessageBoxes.Ask("Do you want to delete the '" + sheet.Name + "' graph preset?", CommonMessageBoxImageType.Question))
                    return;
                RecordManager.RemoveSheet(sheet);
                SetSelectedGraph(RecordManager.Sheets.FirstOrDefault(s => s != sheet), false);

            }


            public void AddItem(LocalizedString attributes, string grapherID)
            {

                // A hidden window may have no sheet loaded yet, so the load is forced here instead
                // of waiting for visibility.
                if (_ReloadPending)
                    DoLoadPreset(true); //Need to create an exact graph preset when adding new nodes.
                if (_SelectedPreset == null)
                    throw new Exception("Please select a graph first");
                _SelectedPreset.AddNode(attributes, grapherID);
            }

            /// <summary>
            /// With no preset, the answer is false. An empty preset, or a null grapher ID, accepts
            /// anything. Otherwise at least one existing node must use the same grapher ID.
            /// </summary>
            public bool IsCompatibleWithGrapher(string grapherID)
            {
                if (_SelectedPreset == null)
                    return false;
                if (!_SelectedPreset.HasNodes)
                    return true;
                if (grapherID == null)
                    return true;
                return _SelectedPreset.Nodes.Any(n => n.Variable.GrapherID == grapherID);
            }
            public RecentTimeScopeManager RecentTimeScopes { get; }

            public ValueFormattingOptions GetEffectiveValueFormattingOptions()
            {
                // The effective formatting combines the loaded expression settings with the user's
                // extended-format preference.
                return ExpressionSettings.Current.GetEffectiveFormattingOptions(ExpressionPreferences.Current.UseExtendedFormat);
            }

            /// <summary>
            /// The menu is rebuilt from scratch on each request. The extended-format toggle is
            /// always present. Suspend, "Zoom to selection" (only when both selection ends exist)
            /// and "Zoom out" (only when an X range is forced) need a document.
            /// </summary>
            public void RebuildContextMenu(ContextMenu menu)
            {
                menu.Items.Clear();

                menu.Items.Add(_GUIService.MenuItemFactory.CreateCheckableItem(ExpressionSettings.Current.ExtendedValueFormatName, ExpressionPreferences.Current.UseExtendedFormat, () =>
                {
                    ExpressionPreferences.Current.UseExtendedFormat = !ExpressionPreferences.Current.UseExtendedFormat;
                    ExpressionPreferences.Fetch();
                    ExpressionPreferences.Reset();
                }));


                var doc = Document;
                if (doc != null)
                {
                    menu.Items.Add(_GUIService.MenuItemFactory.CreateCheckableItem("Suspend graph updates", doc.Settings.SuspendGraphUpdates, () =>
                    {
                        doc.Settings.SuspendGraphUpdates = !doc.Settings.SuspendGraphUpdates;
                    }));

                    // The selection ends are captured when the menu is built. The click below
                    // applies them to whatever document is current at click time.
                    var selectionStart = doc.Selection.SelectionStart;
                    var selectionEnd = doc.Selection.SelectionEnd;
                    if (selectionStart != null && selectionEnd != null)
                    {
                        menu.Items.Add(_GUIService.MenuItemFactory.CreateSimpleItem("Zoom to selection", () =>
                        {
                            _Document.ForcedXRange = new ValueRange(selectionStart.DataX, selectionEnd.DataX);
                        }));
                    }


                    if (!doc.ForcedXRange.IsWide)
                    {
                        menu.Items.Add(_GUIService.MenuItemFactory.CreateSimpleItem("Zoom out", () =>
                        {
                            _Document.ForcedXRange = new ValueRange(double.NaN, double.NaN);
                        }));
                    }
                }
            }

            public void ExportGraphs(PortableGUIService guiService)
            {

                // Only nodes shown on the graph are exported. Each contributes its active
                // configurator's connection, taken as a ChartSeries.
                var grappers = _SelectedPreset?.Nodes?.Where(n => n.HideFromGraph == false).ArraySelect(n => (n.ActiveConfigurator?.Connection as ChartSeries));

                // With no preset or no visible nodes, no dialog appears and nothing is exported.
                if (!grappers.IsNullOrEmpty())
                {
                    var request = new FileBrowseRequest(FileDialogType.Save, string.Format("Save data for {0} variable(s) to CSV...", grappers.Length),
                                    "Comma-separated value files (*.csv)|*.csv");

                    var path = guiService.CommonDialogs.ShowFileDialog(request);

                    if (path != null)
                    {
                        // Timestamps for the CSV rows come from the current document's backend.
                        var exporter = new CsvSeriesExporter(grappers, GetEffectiveValueFormattingOptions(), Document.Backend.TimestampProvider);

                        exporter.ExportCsv(path, null, null);
                    }
                }
            }

            internal void HideTopBar()
            {
                TopTip = null;
                // The mask is written on Current, followed by Fetch() and Refresh(). Because of
                // the stored value, the constructor's IntroHintMask == 0 check no longer shows the
                // tip.
                _Preferences.Current.IntroHintMask = 1;
                _Preferences.Fetch();
                _Preferences.Refresh();
            }

            /// <summary>
            /// Builds expression completions for text editors in the window. It passes in the
            /// model's auto-complete preference, the debugger and the live-mode flag.
            /// </summary>
            private class ExpressionCompletionProvider : IBasicCompletionProvider
            {
                ModelImpl _Model;

                public ExpressionCompletionProvider(ModelImpl model)
                {
                    _Model = model;
                }

                public IBasicCompletionSession TryStartCompletionSession(ICompletionProviderContext context, string text, ref int cursorPosition, char typedChar)
                {
                    return ExpressionCompletionHelper.StartCompletionSession(_Model.ExpressionPreferences.Current.AutoCompleteWatchExpressions,
                        _Model._Debugger, _Model._UseLiveModeForCompletions,
                        context, text, ref cursorPosition, typedChar);
                }



            }

            /// <summary>
            /// Keeps the document's forced X range in step with the trailing-window preference, and
            /// describes the current scope for the zoom menu and the hint text.
            /// </summary>
            public class RecentTimeScopeManager : ObservableBase, IDisposable
            {
                /// <summary>
                /// With a NaN minimum, the hint is "all data". With only a minimum, the hint is the
                /// trailing window in whole seconds, such as "30 seconds". It is null when there is
                /// no document or when both ends are set, as after "Zoom to selection".
                /// </summary>
                public string ScopeHint
                {
                    get
                    {
                        var doc = _Document;
                        if (doc == null)
                            return null;
                        if (double.IsNaN(doc.ForcedXRange.Min))
                            return "all data";
                        if (double.IsNaN(doc.ForcedXRange.Max))
                        {
                            TimeSpan range = SeriesSourceFactory.HistoricalScalarKind.FromScaledMs(doc.ForcedXRange.Min);
                            return string.Format("{0:f0} seconds", range.TotalSeconds);
                        }
                        return null;
                    }
                }

                private List<MenuScopeItem> _ScopeItems;
                PortableGUIService _GUIService;
                PlacedGraphDocument _Document;
                IWritableValueSource<DebuggerGraphPreferences> _Preferences;

                public RecentTimeScopeManager(PortableGUIService service, IWritableValueSource<DebuggerGraphPreferences> preferences)
                {
                    _GUIService = service;
                    _Preferences = preferences;
                    _Preferences.Changed += Preferences_ValueChanged;
                }

                public void Dispose()
                {
                    _Preferences.Changed -= Preferences_ValueChanged;
                    SetDocument(null);
                }

                private void Preferences_ValueChanged(IValueSource<DebuggerGraphPreferences> sender, ValueChangedEventArgs<DebuggerGraphPreferences> args)
                {
                    if (_Document == null)
                        return;
                    // A non-positive window shows all data. Otherwise the minimum is the window
                    // converted to scaled milliseconds and the maximum stays open. For example, 10
                    // becomes Min = ToScaledMs(10 s), Max = NaN, which ScopeHint reads back as "10
                    // seconds".
                    double newTrailingWindow = args.Value.TrailingWindowSize;
                    if (newTrailingWindow <= 0)
                        _Document.ForcedXRange = new ValueRange(double.NaN, double.NaN);
                    else
                        _Document.ForcedXRange = new ValueRange(SeriesSourceFactory.HistoricalScalarKind.ToScaledMs(TimeSpan.FromSeconds(newTrailingWindow)), double.NaN);
                    OnPropertyChanged(nameof(ScopeHint));
                }

                public void InitializeZoomMenu(ContextMenu menu)
                {
                    menu.Items.Clear();
                    _ScopeItems = new List<MenuScopeItem>();
                    // -1 means no entry is checked, which applies with no document or with an
                    // explicit two-ended range. 0 checks "Show all data". Any other value is the
                    // trailing window rounded to whole seconds, and it checks the step with the
                    // same value.
                    int scope = -1;
                    var document = _Document;
                    if (document != null)
                    {
                        if (double.IsNaN(document.ForcedXRange.Min))
                            scope = 0;
                        else if (double.IsNaN(document.ForcedXRange.Max))
                        {
                            TimeSpan range = SeriesSourceFactory.HistoricalScalarKind.FromScaledMs(document.ForcedXRange.Min);
                            scope = (int)Math.Round(range.TotalSeconds);
                        }
                    }
                    // Zero is skipped here because it gets its own "Show all data" entry after the
                    // separator.
                    foreach (var sec in GraphSheetManager.TimeSteps.Where(x => x != 0))
                    {
                        var item = new MenuScopeItem(string.Format("Show last {0} seconds", sec), sec, this, scope == sec);
                        _ScopeItems.Add(item);
                        menu.Items.Add(item.UIItem);
                    }
                    menu.Items.Add(_GUIService.MenuItemFactory.CreateSeparator());
                    {
                        var item = new MenuScopeItem("Show all data", 0, this, scope == 0);
                        _ScopeItems.Add(item);
                        menu.Items.Add(item.UIItem);
                    }

                }

                /// <summary>
                /// The document is not touched here. The new X range is set in
                /// Preferences_ValueChanged when the preferences report a change.
                /// </summary>
                void OnScopeSelected(MenuScopeItem clickedItem)
                {
                    _Preferences.Current.TrailingWindowSize = clickedItem.Scope;
                    _Preferences.Reset();
                }

                /// <summary>
                /// Moves the forced-range subscription from the old document to the new one, then
                /// refreshes ScopeHint for the new document or for null.
                /// </summary>
                internal void SetDocument(PlacedGraphDocument document)
                {
                    if (_Document != null)
                        _Document.VisualStateChanged -= _Document_VisualStateChanged;
                    _Document = document;
                    if (_Document != null)
                        _Document.VisualStateChanged += _Document_VisualStateChanged;
                    OnPropertyChanged(nameof(ScopeHint));

                }

                private void _Document_VisualStateChanged(object sender, PresentedGraphEventArgs e)
                {
                    if (e is PresentedGraphEventArgs.ForcedRangeChanged)
                        OnPropertyChanged(nameof(ScopeHint));
                }

                /// <summary>
                /// Pairs a scope in seconds with a checkable menu item. A click on the item goes
                /// back to the manager's OnScopeSelected.
                /// </summary>
                class MenuScopeItem
                {
                    public readonly string Header;
                    public readonly int Scope;
                    public readonly MenuItem UIItem;
                    readonly RecentTimeScopeManager _Manager;

                    public MenuScopeItem(string header, int scope, RecentTimeScopeManager manager, bool isChecked)
                    {
                        Header = header;
                        Scope = scope;
                        _Manager = manager;

                        UIItem = _Manager._GUIService.MenuItemFactory.CreateCheckableItem(Header, isChecked, OnClicked);
                    }

                    private void OnClicked()
                    {
                        _Manager.OnScopeSelected(this);
                    }
                }

            }

            /// <summary>
            /// The prefix and the default name define the mapping between a window's instance ID or
            /// path and a preset name.
            /// </summary>
            public static class Constants
            {
                public const string CustomGraphPrefix = "graph:";
                public const string DefaultPresetName = "Default";
            }

        }
    }
}
