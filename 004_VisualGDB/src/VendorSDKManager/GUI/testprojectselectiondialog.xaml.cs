/*
 * Presents a tree of sample projects and returns the chosen sample, target folder and device as a
 * SampleProjectSpec. ConfigureWindowAndCreateControl stores the GUI service, starts LoadSamples
 * and creates the control. The background load asks the locator for examples, and its completer
 * rebuilds ExampleTree from each sample's slash-separated Name. Selecting an example derives
 * TargetFolder from the base path and suffix, and on OK CompleteOrThrow validates the choices and
 * can clear an existing target folder through CommonOperations.DeleteDirectoriesWithProgress.
 */
using MeldeTia;
using MeldeTia.Tasks;
using MeldeTia.Tools;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.ModelHelpers;
using Dravidor.GUI.Portable.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Controls;

namespace VendorSDKManager.GUI
{
    /// <summary>
    /// Interaction logic for TestProjectSelectionDialog.xaml
    /// </summary>
    public partial class TestProjectSelectionDialog : UserControl
    {
        private readonly PortableGUIService _Service;

        private TestProjectSelectionDialog(PortableGUIService service, ModelImpl model)
        {
            Model = model;
            _Service = service;
            InitializeComponent();
        }

        public ModelImpl Model { get; }

        public enum ExampleNodeIcon
        {
            Folder,
            Example,
        }

        /// <summary>
        /// The dialog's result: the selected sample's Path, the folder to create the project in and
        /// the chosen device. A non-OK close returns the default value, with all three null.
        /// </summary>
        public struct SampleProjectSpec
        {
            public readonly string OriginalPath;
            public readonly string TargetPath;
            public readonly string TargetDevice;

            public SampleProjectSpec(string originalPath, string targetPath, string targetDevice)
            {
                OriginalPath = originalPath;
                TargetPath = targetPath;
                TargetDevice = targetDevice;
            }
        }

        /// <summary>
        /// BasePath is where target folders are built, DefaultDevice seeds TargetDevice, and
        /// SupportedDevices is exposed unchanged as the device list.
        /// </summary>
        public struct ExamplesCustomization
        {
            public readonly string BasePath;
            public readonly string DefaultDevice;
            public readonly string[] SupportedDevices;

            public ExamplesCustomization(string basePath, string defaultDevice, string[] supportedDevices)
            {
                BasePath = basePath;
                DefaultDevice = defaultDevice;
                SupportedDevices = supportedDevices;
            }
        }

        public class ModelImpl : ObservableBase, IModalViewModelWithResult<SampleProjectSpec>
        {
            private readonly IEnableBase _Locator;
            private readonly string _Suffix;
            private readonly ExamplesCustomization _Customization;

            private IRunningTask _SampleLocationTask;
            private string _TargetFolder;
            private string _TargetDevice;
            private UserControl _ConfiguredControl;
            private PortableGUIService _Service;

            public NodeFilterManager<ExampleNodeBase> ExampleTree { get; } = new NodeFilterManager<ExampleNodeBase>(true);

            public ModelImpl(IEnableBase locator, string suffix, ExamplesCustomization customization)
            {
                _Locator = locator;
                _Suffix = suffix;
                _Customization = customization;
                _TargetDevice = _Customization.DefaultDevice;
                ExampleTree = new NodeFilterManager<ExampleNodeBase>(true);
                ExampleTree.SelectionChanged += ExampleTree_SelectionChanged;
            }

            /// <summary>
            /// Only example leaves change the target; choosing a folder node leaves it as it is.
            /// For example, BasePath "C:\Projects", a sample path ending in "blink" and suffix
            /// "_test" give "C:\Projects\blink_test". If combining throws, TargetFolder keeps its
            /// old value.
            /// </summary>
            private void ExampleTree_SelectionChanged(object sender, SelectionChangedArgs<ExampleNodeBase, SelectionInfo> e)
            {
                if(e.CurrentValue is ExampleNode n)
                {
                    try
                    {
                        var name = Path.GetFileName(n.Sample.Path);
                        TargetFolder = Path.Combine(_Customization.BasePath, name + _Suffix);
                    }
                    catch { }
                }
            }

            public IRunningTask SampleLocationTask { get => _SampleLocationTask; private set { _SampleLocationTask = value; OnPropertyChanged(nameof(SampleLocationTask)); } }
            public string TargetFolder { get => _TargetFolder; set { _TargetFolder = value; OnPropertyChanged(nameof(TargetFolder)); } }
            public string[] SupportedDevices => _Customization.SupportedDevices;
            public string TargetDevice { get => _TargetDevice; set { _TargetDevice = value; OnPropertyChanged(nameof(TargetDevice)); } }

            public class ExampleNodeBase : ContainerTreeNode<ExampleNodeBase>
            {
                protected ModelImpl _ModelImpl;
                /// <summary>
                /// Maps child names to nodes, so repeated path segments reuse one folder node
                /// instead of adding duplicates.
                /// </summary>
                private Dictionary<string, ExampleNodeBase> _NodesByName = new Dictionary<string, ExampleNodeBase>();

                public ExampleNodeBase(ModelImpl modelImpl, string name) : base(name)
                {
                    _ModelImpl = modelImpl;
                }

                public virtual ExampleNodeIcon NodeIcon => ExampleNodeIcon.Folder;

                /// <summary>
                /// Returns whatever child already has this name, which may be an ExampleNode;
                /// otherwise it creates and registers a new DirectoryNode.
                /// </summary>
                public ExampleNodeBase ProvideNodeByName(string name)
                {
                    if (_NodesByName.TryGetValue(name, out var existing))
                        return existing;
                    var node = new DirectoryNode(_ModelImpl, name);
                    _NodesByName[name] = node;
                    ChildNodes.Add(node);
                    return node;
                }
                /// <summary>
                /// An example replaces a folder node of the same name, dropping that folder and its
                /// children from the tree. An earlier example with the same name stays in
                /// ChildNodes while the map points to the new one.
                /// </summary>
                public void AddChild(ExampleNode exampleNode)
                {
                    if(_NodesByName.TryGetValue(exampleNode.Name, out var existing))
                    {
                        if (existing is DirectoryNode)
                            ChildNodes.Remove(existing);
                    }
                    _NodesByName[exampleNode.Name] = exampleNode;
                    ChildNodes.Add(exampleNode);
                }
            }

            private void LoadSamples()
            {
                // Examples load in the background while "Loading examples..." is shown; the
                // completer runs through the invoker and builds the tree from the result.
                SampleLocationTask = _Service.Invoker.RunBackgroundTaskWithInvokedCompleter(ctx => _Locator.LoadExamples(), (task, samples, ex) =>
                {
                    if (ex != null)
                    {
                        task.ReportCompletion(new StatusReport(ex));
                        return;
                    }

                    ExampleNode blinkNode = null;

                    using (ExampleTree.SuspendRefresh())
                    {
                        // Old nodes are cleared before the empty check, so an empty result leaves
                        // an empty tree and a warning that uses the locator's caption when it has
                        // one.
                        ExampleTree.Nodes.Clear();
                        if (samples.IsNullOrEmpty())
                        {
                            task.ReportCompletion(new StatusReport(StatusReportType.Warning, _Locator.Caption ?? "No examples found", null));
                            return;
                        }

                        // The "ALL" node only collects the roots; its children, not the node
                        // itself, are added to the tree.
                        var topNode = new DirectoryNode(this, "ALL");

                        foreach (var sample in samples)
                        {
                            // Every part of the name except the last becomes a folder level. Empty
                            // parts from doubled or leading separators are skipped, so
                            // "peripherals//uart/echo" nests under peripherals, then uart. If a
                            // level is already an example, the sample is dropped.
                            var parts = sample.Name.Split(new[] { '/', '\\' });
                            bool skip = false;
                            ExampleNodeBase current = topNode;
                            for (int i = 0; i < parts.Length - 1; i++)
                                if (!string.IsNullOrEmpty(parts[i]))
                                {
                                    current = current.ProvideNodeByName(parts[i]);
                                    if(current is ExampleNode)
                                    {
                                        skip = true;
                                        break;
                                    }
                                }
                            if (skip)
                                continue;

                            // The node's name comes from the file name of the sample's Path, not
                            // from the last part of its Name.
                            var enode = new ExampleNode(this, sample);
                            if (enode.Name == "blink")
                                blinkNode = enode;

                            current.AddChild(enode);
                        }
                        foreach (var child in topNode.ChildNodes)
                            ExampleTree.Nodes.Add(child);
                    }

                    // The example whose node name is "blink" (the last such one) is selected after
                    // the tree is built, giving the dialog a default choice.
                    if (blinkNode != null)
                        ExampleTree.SelectedNode = blinkNode;

                    task.ReportCompletion(null);
                }, new StatusReport("Loading examples...", -1));
            }

            public class DirectoryNode : ExampleNodeBase
            {
                public DirectoryNode(ModelImpl modelImpl, string name) : base(modelImpl, name)
                {

                }

                public override ExampleNodeIcon NodeIcon => ExampleNodeIcon.Folder;
            }
            public class ExampleNode : ExampleNodeBase
            {
                public readonly SourceEntry Sample;
                public string Description { get;private set; }
                public ExampleNode(ModelImpl modelImpl, SourceEntry sample) : base(modelImpl, Path.GetFileName(sample.Path))
                {
                    Sample = sample;
                    Description = sample.GetDescription();
                }

                public override ExampleNodeIcon NodeIcon => ExampleNodeIcon.Example;
            }

            public UserControl ConfiguredControl { get => _ConfiguredControl; private set { _ConfiguredControl = value; OnPropertyChanged(nameof(ConfiguredControl)); } }

            public SampleProjectSpec CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
            {
                if(args.CommonButton == CommonBarButton.OK)
                {
                    // Selecting a folder node, or nothing, throws a message meant for the user,
                    // and so does a null TargetFolder.
                    var sample = (ExampleTree.SelectedNode as ExampleNode)?.Sample?.Path ?? throw new Exception("Please select a sample");
                    var spec = new SampleProjectSpec(sample, TargetFolder ?? throw new Exception("Please select a target folder"), TargetDevice);
                    // If the target exists, the user may delete it first. Declining keeps the
                    // folder and still returns the spec, and a failed deletion throws.
                    if(Directory.Exists(spec.TargetPath))
                    {
                        if(_Service.MessageBoxes.Ask(spec.TargetPath + " already exists. Do you want to delete it?", CommonMessageBoxImageType.Question))
                            CommonOperations.DeleteDirectoriesWithProgress(_Service, "Deleting previous version", new[] { spec.TargetPath }).ThrowIfFailed();
                    }
                    return spec;
                }
                return default;
            }

            public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
            {
                // The service must be stored before LoadSamples, which uses its invoker. The new
                // control is also published through ConfiguredControl.
                _Service = service;
                LoadSamples();
                ConfiguredControl = new TestProjectSelectionDialog(service, this);
                return ConfiguredControl;
            }
        }
    }
}
