/*
 * Shows an ESP-IDF partition table as a tree node. The table's CSV is read through the document
 * service into a PartitionTableModel, and that model's entries become the node's children. Layout
 * and flash offset edits are written to the project's SdkConfig values. Adding a partition first
 * moves the project to a per-project CSV copied into the source directory, then appends a CSV line
 * and reloads. Any load error replaces the children with one failure node that can show the
 * exception. Commands arrive through PartitionCommandTarget, which also decides which commands are
 * enabled for the current layout.
 */
using System;
using System.IO;
using System.Linq;

internal partial class PartitionTableNode : PartitionNodeBase
{
    private ProjectContext _Context;
    /// <summary>
    /// Replaced on every load; only the current instance stays subscribed to Changed.
    /// </summary>
    private PartitionTableModel _Model;

    public PartitionTableTarget PartitionTable { get; private set; }

    public PartitionTableNode(ProjectContext context, PartitionTableTarget target) : base(context, true)
    {
        _Context = context;
        // _Context must be assigned before this call because LoadPartitions reads the build
        // directory from it. A load failure during construction shows up as a failure child and is
        // not thrown.
        TryUpdateTarget(target);
        Text = "Partition Table";
        Image = VisualGDB.CMakeClient.CMakeImageIndex.Table;
        CommandTarget = new PartitionCommandTarget(this);
    }

    /// <summary>
    /// Returns false and keeps the current table when target is not a PartitionTableTarget;
    /// otherwise it adopts the target and reloads.
    /// </summary>
    public override bool TryUpdateTarget(object target)
    {
        var table = target as PartitionTableTarget;
        if (table == null)
            return false;

        PartitionTable = table;
        // The moniker is the same fixed string whatever CSV the table uses.
        Moniker = new NodeMoniker("esp-idf://partitions");
        LoadPartitions();
        return true;
    }

    private void LoadPartitions()
    {
        try
        {
            // Every failure in this block, including an unknown or missing CSV, is caught below
            // and shown as a LoadFailureNode.
            string csvFile = PartitionTable.CsvFile ?? throw new Exception("Partition table CSV file is unknown");
            if (!File.Exists(csvFile))
                throw new FileNotFoundException(csvFile + " does not exist");

            // Without a project, the literal text "Unknown build directory" becomes the first path
            // segment. Example: build directory C:\b gives
            // C:\b\partition_table\partition-table.bin.
            string binFile = Path.Combine(_Context.Project?.BuildDirectory ?? "Unknown build directory", "partition_table\\partition-table.bin");
            // If the document service returns no document, lines is null and is passed to the
            // model unchanged.
            string[] lines = GlobalServices.Instance.Documents.GetDocument(csvFile, -1, -1, DocumentAccess.Read)?.ReadLines();

            // Detaching the old model stops its callbacks after replacement; OnModelChanged also
            // ignores any model that is not current.
            if (_Model != null)
                _Model.Changed -= OnModelChanged;

            // The third argument is true only for the Custom layout.
            _Model = new PartitionTableModel(csvFile, binFile, PartitionTable.Layout == PartitionLayout.Custom, lines);
            _Model.Changed += OnModelChanged;
            SetChildren(_Model.Entries);
        }
        catch (Exception ex)
        {
            ReplaceChildren(new LoadFailureNode(ex));
        }
    }

    private void OnModelChanged(PartitionTableModel model)
    {
        // Compares by reference, so events from a model that has since been replaced cannot
        // overwrite the children.
        if ((object)model == (object)_Model)
            SetChildren(_Model.Entries);
    }

    /// <summary>
    /// Throws if the project has no SdkConfig. With save false, the change stays in memory until
    /// SaveSdkConfig runs.
    /// </summary>
    private void SetConfigValue(string name, SdkConfigFile.Value value, bool save = false)
    {
        (_Context.Project.SdkConfig ?? throw new Exception("Missing SDKConfig values")).SetValue(name, value);
        if (save)
            SaveSdkConfig();
    }

    private void SaveSdkConfig()
    {
        // Does nothing when SdkConfig is null, whereas SetConfigValue throws in that case.
        _Context.Project.SdkConfig?.Save();
    }

    private void SetBoolConfigValue(string name, bool value)
    {
        SetConfigValue(name, SdkConfigFile.Value.FromBool(value), false);
    }

    /// <summary>
    /// Writes all three flags so that at most one is true. For example, TwoOta writes SINGLE_APP
    /// false, TWO_OTA true and CUSTOM false. Nothing is saved here.
    /// </summary>
    private void ApplyLayout(PartitionLayout layout)
    {
        SetBoolConfigValue("PARTITION_TABLE_SINGLE_APP", layout == PartitionLayout.SingleApp);
        SetBoolConfigValue("PARTITION_TABLE_TWO_OTA", layout == PartitionLayout.TwoOta);
        SetBoolConfigValue("PARTITION_TABLE_CUSTOM", layout == PartitionLayout.Custom);
    }

    public override PropertyObjectBase CreateProperties()
    {
        return new PropertyGridObject(new BrowseObject(this), PropertyHost, "Partition Table Properties");
    }

    /// <summary>
    /// Throws unless the model is editable. LoadPartitions reads through the same document service,
    /// so the reload sees the inserted line. Documents are saved only on the SPIFFS path, after its
    /// image is registered.
    /// </summary>
    private void AddPartition(PartitionTableModel.Entry entry, string contentDirectory, bool autoProgram)
    {
        if (!_Model.IsEditable)
            throw new PartitionTableModel.NotEditableException();

        GlobalServices.Instance.Documents.GetDocument(PartitionTable.CsvFile, -1, -1, DocumentAccess.Write).InsertLine(-1, entry.ToCsvLine());
        if (contentDirectory != null)
        {
            _Context.SpiffsImages.AddImage(entry.Name, contentDirectory, autoProgram);
            GlobalServices.Instance.Documents.SaveAllDocuments(DocumentSaveScope.All);
        }

        LoadPartitions();
    }

    private void SwitchToCustomLayout()
    {
        // Requires the current CSV to exist. The CSV is copied under the configured custom
        // filename, or DefaultCsvFileName if none is set.
        if (!File.Exists(PartitionTable.CsvFile))
            throw new Exception("Could not locate the existing CSV file (" + PartitionTable.CsvFile + ")");

        string fileName = _Context.Project?.SdkConfig?.GetValue("PARTITION_TABLE_CUSTOM_FILENAME")?.ToText() ?? DefaultCsvFileName;
        string targetFile = Path.Combine(_Context.Project.SourceDirectory, fileName);
        // An existing target is overwritten only if the user agrees. If the user declines, the
        // existing file is kept but still becomes the table's CSV.
        if (!File.Exists(targetFile) || UserDialogs.AskYesNo("Overwrite " + fileName + "?"))
            File.Copy(PartitionTable.CsvFile, targetFile, true);

        // The flags and both filename keys are changed in memory and saved once. The project is
        // then reloaded so the new layout takes effect.
        PartitionTable.CsvFile = targetFile;
        ApplyLayout(PartitionLayout.Custom);
        SetConfigValue("PARTITION_TABLE_CUSTOM_FILENAME", SdkConfigFile.Value.FromString(fileName), false);
        SetConfigValue("PARTITION_TABLE_FILENAME", SdkConfigFile.Value.FromString(fileName), false);
        SaveSdkConfig();
        _Context.ReloadProject(false);
    }

    /// <summary>
    /// Returns at once for Custom. Otherwise it asks the user, throws OperationCanceledException on
    /// refusal, and then switches.
    /// </summary>
    private void EnsureCustomLayout()
    {
        if (PartitionTable.Layout == PartitionLayout.Custom)
            return;

        if (!UserDialogs.AskYesNo("Editing partitions requires switching to a per-project partition table layout. Proceed?"))
            throw new OperationCanceledException();

        SwitchToCustomLayout();
    }

    public void Reload()
    {
        LoadPartitions();
    }

    /// <summary>
    /// Sole child shown when loading fails; it keeps the exception so its details can be opened.
    /// </summary>
    internal class LoadFailureNode : NodeBase.MessageNode
    {
        private readonly Exception _Exception;

        public LoadFailureNode(Exception exception) : base(null, "Load failed")
        {
            _Exception = exception;
        }

        public override ImageReference ErrorImage
        {
            get { return ImageReference.FromEnum(VisualGDB.CMakeClient.CMakeImageIndex.Error); }
        }

        public override bool ShowException()
        {
            // Shows the stored exception in an error dialog and returns true.
            UserDialogs.ShowError(_Exception);
            return true;
        }
    }

    /// <summary>
    /// Property grid object for the node. Setters write SdkConfig first, then update the in-memory
    /// PartitionTable.
    /// </summary>
    public class BrowseObject
    {
        private readonly PartitionTableNode _Item;

        public BrowseObject(PartitionTableNode embeddedResourceItem)
        {
            _Item = embeddedResourceItem;
        }

        public PartitionLayout Layout
        {
            get { return _Item.PartitionTable.Layout; }
            // Writes and saves the three layout flags, then updates the table; the CSV and
            // children are not reloaded here.
            set
            {
                _Item.ApplyLayout(value);
                _Item.SaveSdkConfig();
                _Item.PartitionTable.Layout = value;
            }
        }

        [PropertyLabel("Offset in FLASH", null)]
        public string Offset
        {
            get
            {
                if (_Item.PartitionTable.Offset.HasValue)
                    return string.Format("0x{0:x4}", _Item.PartitionTable.Offset.Value);
                return "Unknown";
            }
            set
            {
                // Text that NumberParser cannot parse is rejected. A parsed value is saved at once
                // to PARTITION_TABLE_OFFSET as a Hex value in the same 0x format, then stored in
                // the table cast to int.
                ulong? parsed = NumberParser.TryParseUInt64(value);
                if (!parsed.HasValue)
                    throw new Exception("Invalid value");

                ulong offset = parsed.GetValueOrDefault();
                _Item.SetConfigValue("PARTITION_TABLE_OFFSET", new SdkConfigFile.Value(string.Format("0x{0:x4}", offset), SdkConfigFile.ValueType.Hex), true);
                _Item.PartitionTable.Offset = (int)offset;
            }
        }
    }

    /// <summary>
    /// Routes node commands. Execute ignores anything that is not a PartitionCommand, and
    /// QueryStatus returns null for it.
    /// </summary>
    private class PartitionCommandTarget : CommandTargetBase
    {
        private readonly PartitionTableNode _Node;

        public PartitionCommandTarget(PartitionTableNode node)
        {
            _Node = node;
        }

        public object CommandSet
        {
            get { return PartitionCommand.CommandSet; }
        }

        public void Execute(CommandExecutionContext context, object command)
        {
            if (!(command is PartitionCommand))
                return;

            switch ((PartitionCommand)command)
            {
                case PartitionCommand.BuildBinary:
                    // Builds the target whose definition name is partition_table_bin, and throws
                    // if the project has no such target.
                    _Node._Context.BuildTarget(_Node._Context.BuildTargets.FirstOrDefault(t => t.Definition.name == "partition_table_bin") ?? throw new Exception("No 'partition_table_bin' target."),
                        ZalmeZa.Building.VirtualProjectBuildType.Build, false, false, false);
                    break;
                case PartitionCommand.Reload:
                    _Node.LoadPartitions();
                    break;
                case PartitionCommand.SwitchToCustomLayout:
                    // The info message appears only if the switch returns without throwing.
                    _Node.SwitchToCustomLayout();
                    UserDialogs.ShowInfo("The project has been switched to a custom partition table layout. You can now add entries via the context menu in Solution Explorer.");
                    break;
                case PartitionCommand.OpenCsvFile:
                    GlobalServices.Instance.Documents.GetDocument(_Node.PartitionTable.CsvFile, -1, -1, DocumentAccess.Open);
                    break;
                case PartitionCommand.AddPartition:
                    {
                        // Both add commands first ensure a custom layout; refusing throws before
                        // any partition dialog opens.
                        _Node.EnsureCustomLayout();
                        PartitionTableModel.Entry entry = VisualGDB.WPF.Embedded.NewIDFPartitionWindow.Run();
                        _Node.AddPartition(entry, null, false);
                        break;
                    }
                case PartitionCommand.AddSpiffsPartition:
                    {
                        _Node.EnsureCustomLayout();
                        string sourceDirectory = _Node._Context.Project?.SourceDirectory;
                        if (sourceDirectory == null)
                            throw new Exception("Unknown source directory");

                        // The SPIFFS dialog receives the source directory; its result supplies the
                        // entry, the content directory and the auto-program flag.
                        VisualGDB.WPF.Embedded.NewSPIFFSPartitionWindow.Result result = VisualGDB.WPF.Embedded.NewSPIFFSPartitionWindow.Run(sourceDirectory);
                        _Node.AddPartition(result.ToEntry(), result.TargetDirectory, result.AutoProgram);
                        break;
                    }
            }
        }

        /// <summary>
        /// Building, reloading and both add commands are always enabled. Switching is offered only
        /// when the layout is not Custom, and opening the CSV only when it is.
        /// </summary>
        public bool? QueryStatus(object command)
        {
            if (command is PartitionCommand)
            {
                switch ((PartitionCommand)command)
                {
                    case PartitionCommand.BuildBinary:
                    case PartitionCommand.Reload:
                    case PartitionCommand.AddSpiffsPartition:
                    case PartitionCommand.AddPartition:
                        return true;
                    case PartitionCommand.SwitchToCustomLayout:
                        return !(_Node.PartitionTable.Layout == PartitionLayout.Custom);
                    case PartitionCommand.OpenCsvFile:
                        return _Node.PartitionTable.Layout == PartitionLayout.Custom;
                }
            }
            return null;
        }
    }
}
