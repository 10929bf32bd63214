/*
 * Drives a modal test window that loads debug symbols from an ELF file and memory contents from a
 * matching ".mem" file, then checks the tracing pipeline end to end. The controller lists
 * top-level variables in a live-watch tree. Once a SymbolLookup is set as Configurator, each
 * settings change rebuilds the settings and schema trees and dumps the generated trace programs to
 * the window. It also reads the traced data and then re-runs the pipeline from a serialized and
 * deserialized schema, and optionally through a direct tracer. Any byte or snapshot mismatch
 * between these paths throws an exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Converters;
using VisualGDB.Backend.Subsystems.Project;
using VisualGDB.GUI.AdvancedAnalysis.LiveWatch;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend;
using VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.Formatting;
using VariableTraceMode = VisualGDB.GUI.AdvancedAnalysis.Tracing.Backend.VariableTraceMode;
using VisualGDBExtensibility.LiveWatch;
using ZalmeZa.Debugging.Tracing;
using VisualGDB.Backend.Subsystems.Debugging;

namespace VisualGDB.GUI.AdvancedAnalysis.GUI.Tracing.Test
{
    /// <summary>
    /// Interaction logic for TraceTestWindow.xaml
    /// </summary>
    public partial class TraceTestWindow : Window
    {
        private TraceTestWindow(ControllerImpl controllerImpl)
        {
            // Controller is assigned before InitializeComponent so that it is already set while
            // the XAML content is being loaded.
            Controller = controllerImpl;
            InitializeComponent();
            Controller.TraceProgramDumped += Controller_TraceProgramDumped;
        }

        private void Controller_TraceProgramDumped(Paragraph obj)
        {
            // Clearing first means the box always shows only the latest dump, with one line per
            // trace program.
            txtProgram.Document.Blocks.Clear();
            txtProgram.Document.Blocks.Add(obj);
        }

        public ControllerImpl Controller { get; }

        public static void Run(string elfFile)
        {
            // The controller is built before the window, so a failure reading the ELF or memory
            // file throws before any dialog appears.
            AppHost.ShowDialog(new TraceTestWindow(new ControllerImpl(elfFile)));
        }

        public class ControllerImpl : ObservableBase
        {
            /// <summary>
            /// Symbols built from the ELF file; variable names selected in the static tree are
            /// looked up here.
            /// </summary>
            FdeIndex _SymbolCollection;
            VariableSource _VarSource;
            MemoryReader _MemoryReader;

            /// <summary>
            /// This presenter is bound to FixedListClient, so its selection is what
            /// StartTracingSingleVar reads.
            /// </summary>
            LinearTreePresenterWithEvents _StaticTree;

            public LinearTreePresenterWithEvents StaticTree => _StaticTree;

            LinearTreePresenterWithEvents _SettingsPreview;

            public LinearTreePresenterWithEvents SettingsPreview => _SettingsPreview;

            LinearTreePresenterWithEvents _TraceSchema;

            public LinearTreePresenterWithEvents TraceSchema => _TraceSchema;

            /// <summary>
            /// A host that does nothing, shared by every live-watch node created for the static
            /// tree.
            /// </summary>
            readonly NodeHost _Host = new NodeHost();

            public TreeClient FixedListClient { get; } = new TreeClient();

            public class TreeClient : ObservableBase, IProjectReportController
            {
                GridItem _SelectedNode;

                /// <summary>
                /// The setter raises the change notification on every assignment, even when the
                /// value is unchanged.
                /// </summary>
                public GridItem SelectedNode { get { return _SelectedNode; } set { _SelectedNode = value; OnPropertyChanged("SelectedNode"); } }
            }

            public ControllerImpl(string elfFile)
            {
                _StaticTree = new LinearTreePresenterWithEvents(FixedListClient);
                // The preview and schema trees each get their own client, whose selection is not
                // read anywhere here.
                _SettingsPreview = new LinearTreePresenterWithEvents(new TreeClient());
                _TraceSchema = new LinearTreePresenterWithEvents(new TreeClient());

                using (var extractor = new DwarfReader(elfFile, null, null, false))
                {
                    var flags = FileFlags.Write | FileFlags.Hidden;

                    // Symbols are built while the DwarfReader is still open, because it is
                    // disposed at the end of this using block.
                    _SymbolCollection = extractor.BuildSymbols(SymbolSource.DefaultSymbolRoot, flags, ResolverOptions.Default, null, null);
                    _VarSource = new VariableSource(_SymbolCollection, null);
                    // The memory image comes from the ELF path with its extension swapped: for
                    // example "app.elf" becomes "app.mem".
                    _MemoryReader = new FileMemoryReader(System.IO.Path.ChangeExtension(elfFile, ".mem"), null);
                    ILiveWatchEngine engine;
                    using (LiveWatchController.MakeEngineForTesting(_MemoryReader, _VarSource, out engine))
                        foreach (var v in _VarSource.TopLevelVariables)
                        {
                            // Variables whose friendly name starts with an underscore are left out
                            // of the static tree.
                            if (v.UserFriendlyName.StartsWith("_"))
                                continue;
                            var node = LiveWatchController.CreateHighLevelNode(engine.CreateNodeForPinnedVariable(v), _Host);
                            _StaticTree.RootItems.Add(node);
                        }
                }
            }

            SymbolLookup _Configurator;

            private void StartTracingSingleVar()
            {
                // The name is null when nothing is selected or the selection is not a
                // LiveWatchNodeAdapter, and then no symbol is normally matched.
                var name = (FixedListClient.SelectedNode as LiveWatchNodeAdapter)?.Name;
                var match = _SymbolCollection.RootLevelSymbols.FirstOrDefault(v => v.UserFriendlyName == name);
                if (match == null)
                    return;

                var lowestLLVar = match.LowestLevelVariable;
                var definition = lowestLLVar.VariableObject;
                if (definition == null)
                    return;

                // The item's address operand is a constant taken from the symbol's EndAddress.
                var item = new TraceableItem(name, definition, _ViewFactory, _ => new TraceOperand.ConstantOperand(match.EndAddress, false), TracingOptions.Default, TraceFlags.None, null, default(SourceLine));

                // The configurator holds only this one traceable item. Assigning it subscribes to
                // its changes, and the explicit call then produces the first preview.
                Configurator = new SymbolLookup(new ITraceableDataItem[] { item.Value });
                OnSettingsChanged();
            }

            public SymbolLookup Configurator
            {
                get { return _Configurator; }
                private set
                {
                    _Configurator = value;
                    OnPropertyChanged("Configurator");
                    if (value != null)
                        value.SettingsChanged += (s, e) => OnSettingsChanged();
                }
            }

            public event Action<Paragraph> TraceProgramDumped;

            bool _UseDirectTracer;

            /// <summary>
            /// Toggling this re-runs OnSettingsChanged, so the direct tracer comparison takes
            /// effect at once.
            /// </summary>
            public bool UseDirectTracer { get { return _UseDirectTracer; } set { _UseDirectTracer = value; OnPropertyChanged("UseDirectTracer"); OnSettingsChanged(); } }

            readonly ISettingsSource _ViewFactory = new ISettingsSource();

            /// <summary>
            /// The settings preview is refreshed before the empty check, so it stays current even
            /// when there is nothing to trace. After that, every exit either clears LoadedTrace or
            /// sets it from the newly restored values.
            /// </summary>
            public void OnSettingsChanged()
            {
                if (Configurator == null)
                    return;

                // The batch scope groups the clear and re-add into one update of the tree.
                using (SettingsPreview.EnterBatchScope(0))
                {
                    SettingsPreview.RootItems.Clear();
                    foreach (var s in Configurator.Settings)
                        SettingsPreview.RootItems.Add(new SettingsPreviewNode(s));
                }

                var settings = Configurator.TopLevelTraceItems;
                if (settings.Length == 0)
                {
                    TraceSchema.RootItems.Clear();
                    LoadedTrace = null;
                    return;
                }

                using (TraceSchema.EnterBatchScope(0))
                {
                    TraceSchema.RootItems.Clear();
                    foreach (var l in settings)
                        TraceSchema.RootItems.Add(new TraceSchemaNodeWrapper(l));
                }

                // The same format object is used for building the programs, for both flatten
                // passes and for the direct tracer, so all the paths read memory the same way.
                var format = new ReadSettings(4, 1024);
                IMemoryReader irq = null;

                var p = new CodeLayoutGraph(format);
                var tracePrograms = p.BuildTracePrograms(settings, out var varMap);
                Paragraph paragraph = new Paragraph();
                foreach (var t in tracePrograms)
                {
                    paragraph.Inlines.Add(new Run(t.ToString()));
                    paragraph.Inlines.Add(new LineBreak());
                }
                TraceProgramDumped?.Invoke(paragraph);

                var reader = new FlatWalker(_MemoryReader, format, tracePrograms);
                var fullyTracedData = reader.Flatten();
                // When flattening yields no data, LoadedTrace is cleared and none of the
                // round-trip checks run.
                if (fullyTracedData.IsNullOrEmpty())
                {
                    LoadedTrace = null;
                    return;
                }

                VariableReader tracedVariableAccessLayer = null;
                var newRoot = p.RestoreTracedValues(settings, fullyTracedData, tracedVariableAccessLayer, irq, -1, null, null);
                // LoadedTrace is set before the checks below, so it stays updated even if a check
                // later throws.
                LoadedTrace = StructuredTraceData.Wrap(newRoot);

                // The lookup is rebuilt from the data items plus the current settings. Its schema
                // must serialize byte-for-byte the same as the original's.
                var rb3 = new SymbolLookup(Configurator.TopLevelDataItems.ArraySelect(x => x.Item)) { Settings = Configurator.Settings };

                var serializer = new ResourceCodecs.HashProvider();

                byte[] data1 = SchemaReader.WriteSchema(serializer, settings);
                VerifyEqual(data1, SchemaReader.WriteSchema(new ResourceCodecs.HashProvider(), rb3.TopLevelTraceItems), "trace programs");
                var reader2 = new ByteStream(data1, 0, -1);
                // The string table comes from the serializer that wrote data1, so the deserialized
                // schema resolves against the same strings.
                var deserializedTraceProgram = SchemaReader.ReadSchema(ref reader2, new ISettingsSource(), new ResourceCodecs.StringTable(serializer.GetBytes()));

                var reader3 = new FlatWalker(_MemoryReader, format, p.BuildTracePrograms(deserializedTraceProgram, out varMap));
                // The programs rebuilt from the deserialized schema must yield trace data
                // identical to the original programs' data.
                VerifyEqual(fullyTracedData, reader3.Flatten(), "trace data");
                VerifySnapshotsEqual(newRoot, p.RestoreTracedValues(deserializedTraceProgram, fullyTracedData, tracedVariableAccessLayer, irq, -1, null, null));
                if (UseDirectTracer)
                {
                    var sourceBuilder = new MemoryDumpSerializer(_MemoryReader, format);
                    var data2 = sourceBuilder.Serialize(settings);

                    // The direct tracer rebuilds values from a memory dump of the same settings,
                    // and its result must match the values restored from the flattened trace.
                    var retranslatedRoot = (new DirectTracer(tracedVariableAccessLayer, irq).SynchronizeState(settings, data2));
                    VerifySnapshotsEqual(retranslatedRoot, newRoot);
                }
            }

            /// <summary>
            /// Compares the two results through their XML form. The arrays must match element by
            /// element in the same order, and two empty arrays count as equal.
            /// </summary>
            void VerifySnapshotsEqual(RecordedVariableNode[] left, RecordedVariableNode[] right)
            {
                var leftText = BSPEngine.XmlTools.SaveObjectToString(left.ArraySelect(n => n.MakeSnapshot()), new Type[0]);
                var rightText = BSPEngine.XmlTools.SaveObjectToString(right.ArraySelect(n => n.MakeSnapshot()), new Type[0]);
                if (leftText != rightText)
                    throw new Exception("Mismatching value snapshots");
            }

            private static void VerifyEqual(byte[] left, byte[] right,string label)
            {
                // SequenceEqual also compares lengths, so a shorter array that matches as a prefix
                // still counts as a mismatch.
                if(!left.SequenceEqual(right))
                    throw new Exception("Mismatching "+label);
            }

            /// <summary>
            /// A host for the static tree with no behavior: callbacks do nothing, lookups return
            /// null or false, and no entry point is reported as reached.
            /// </summary>
            private class NodeHost : IWatchHost, IHostCapabilities
            {
                public void MarkVariablesAsChanged() { }
                public void OnAnnotationLabelAttached(LiveWatchNodeAdapter node, bool attached) { }
                public LiveVariable GetPersistentConfiguration(string uniqueID) => null;
                public void ReplaceNode(NodeBase node, string expression, string preprocessedExpression = null) { }
                public bool EntryPointReached => false;
                /// <summary>
                /// Root nodes start expanded, while any node with a parent starts collapsed.
                /// </summary>
                public bool IsDefaultCollapsed(bool hasParent) => hasParent;
                public void OnDynamicChildGroupLoaded(DynamicChildGroup group, WatchEntry[] children) { }
                public IDisposable HoldRowUpdating() => null;
                public VisualGDB.GUI.AdvancedAnalysis.LiveWatch.IScalarVariableGraphHandle StartPlottingVariable(IScalarLiveWatchNode node) => null;
                public BreakpointController BreakpointController => null;
                public bool CanCreateVariblesManually => false;
            }

            StructuredTraceData _LoadedTrace;

            public StructuredTraceData LoadedTrace
            {
                get => _LoadedTrace; set
                {
                    _LoadedTrace = value;
                    OnPropertyChanged("LoadedTrace");
                }
            }

            private class TraceSchemaNodeWrapper : GridItem
            {
                public ITracedValue Node { get; }
                /// <summary>
                /// The label falls back to an empty string when the wrapped DumpNode has no Node.
                /// </summary>
                public TraceSchemaNodeWrapper(DumpNode node) : base($"{node.Node?.Name}")
                {
                    Node = (node).Node;
                    // Builds the whole child hierarchy recursively when the wrapper is created, so
                    // later changes to the DumpNode are not reflected.
                    foreach (var ch in (node).Children.EnsureNotNull())
                        Children.Add(new TraceSchemaNodeWrapper(ch));
                }
            }

            private class SettingsPreviewNode : GridItem
            {
                TraceSettings _Settings;
                public SettingsPreviewNode(TraceSettings settings) : base(settings.ID)
                {
                    _Settings = settings;
                    foreach (var child in settings.Children.EnsureNotNull())
                        Children.Add(new SettingsPreviewNode(child));
                }

                /// <summary>
                /// Tri-state value for a checkbox: Deep gives checked, None gives unchecked, and
                /// any other mode gives the indeterminate state.
                /// </summary>
                public bool? IsChecked
                {
                    get
                    {
                        switch (_Settings.Mode)
                        {
                            case VariableTraceMode.Deep:
                                return true;
                            case VariableTraceMode.None:
                                return false;
                            default:
                                return null;
                        }
                    }
                }
                public string View => _Settings.View;
            }
        }
    }
}
