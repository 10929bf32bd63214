/*
 * Root tree node for the project's partition table. LoadPartitionTable reads the editable CSV
 * through the document layer, builds a PartitionTable that also knows the expected
 * partition-table.bin path, subscribes to its updates and shows its entries as children, or a
 * single error node if loading fails. Editing needs the custom layout: InitiateEditing asks the
 * user, then CheckOrMakeCSVWritable copies the CSV into the source directory and switches the SDK
 * config options to the custom table. The layout and table offset are changed through SDK config
 * values in BrowseObject. PartitionCommandHandler dispatches the build, refresh, switch, open and
 * add commands.
 */
using System;
using System.Linq;
using VisualGDB.CMakeClient;
using MeldeTia.Tools;
using System.IO;
using ZalmeZa.Building;
using VisualGDB.WPF.Embedded;

partial class PartitionTablePage : ItemNodeBase
{
	readonly ProjectContext _Project;
	/// <summary>
	/// Most recently parsed table; replaced on every load.
	/// </summary>
	PartitionTable _BestAvailablePartitionTable;

	public PartitionTableInfo Table { get; private set; }
	public PartitionTablePage(ProjectContext project, PartitionTableInfo table)
		: base(project, true)
	{
		_Project = project;
		BindTarget(table);
		Text = "Partition Table";
		Icon = CMakeImageIndex.Table;
		CommandHandler = new PartitionCommandHandler(this);
	}

	public override bool BindTarget(object obj)
	{
		var values = obj as PartitionTableInfo;
		if (values == null)
			return false;
		Table = values;

		ABPIntegration = new NullSettings("esp-idf://partitions");
		LoadPartitionTable();
		return true;
	}

	void LoadPartitionTable()
	{
		try
		{
			// Either a missing filename or a missing file ends in the error node.
			var configFile = Table.EditablePartitionTableFilename ?? throw new Exception("Partition table CSV file is unknown");
			if (!File.Exists(configFile))
				throw new FileNotFoundException($"{configFile} does not exist");

			// Path where the built binary is expected, under the target's build directory.
			var outputFile = Path.Combine(_Project.Target?.BuildDirectory ?? "Unknown build directory", @"partition_table\partition-table.bin");

			// Reading through the document layer means unsaved editor changes to the CSV are
			// included.
			var lines = ShellHost.Instance.Documents.OpenTextFile(configFile, -1, -1, TextFileMode.ReadOnly)?.GetLinesIncludingComments();

			// Detaches from the previous table before replacing it; the handler also ignores
			// updates from any table but the current one.
			if (_BestAvailablePartitionTable != null)
				_BestAvailablePartitionTable.OnTableUpdated -= PartitionItem_OnTableUpdated;

			_BestAvailablePartitionTable = new PartitionTable(configFile, outputFile, Table.Layout == PartitionLayout.Custom, lines);
			_BestAvailablePartitionTable.OnTableUpdated += PartitionItem_OnTableUpdated;
			UpdateFilteredBranch(_BestAvailablePartitionTable.Entries);
		}
		catch (Exception ex)
		{
			// The old children are cleared so the error node replaces them. The exception is kept
			// on the node and shown from its error details.
			UpdateFilteredBranch(new object[0]);
			AddChild(new LoadErrorItem(ex));
		}
	}

	private void PartitionItem_OnTableUpdated(PartitionTable item)
	{
		if (item == _BestAvailablePartitionTable)
			UpdateFilteredBranch(_BestAvailablePartitionTable.Entries);
	}

	void SetConfigValue(string name, SdkConfig.SdkConfigValue value, bool refreshConfig = false)
	{
		// Throws when the target has no SDK config page. Reloading is optional so callers can set
		// several values and reload once.
		var sdkConfigPage = _Project.Target.SDKConfigPage ?? throw new Exception("Missing SDKConfig values");
		sdkConfigPage.SetValueDispatch(name, value);

		if (refreshConfig)
			RefreshSDKConfig();
	}
	void RefreshSDKConfig() => _Project.Target.SDKConfigPage?.ReloadSDKConfigurationAsync();
	void SetBoolConfigValue(string name, bool value) => SetConfigValue(name, SdkConfig.SdkConfigValue.Make(value), false);
	/// <summary>
	/// Exactly one of the three options is true for Standard, FactoryPlusTwoOTA or Custom; any
	/// other layout leaves all three false.
	/// </summary>
	void SetLayout(PartitionLayout layout)
	{
		SetBoolConfigValue("PARTITION_TABLE_SINGLE_APP", layout == PartitionLayout.Standard);
		SetBoolConfigValue("PARTITION_TABLE_TWO_OTA", layout == PartitionLayout.FactoryPlusTwoOTA);
		SetBoolConfigValue("PARTITION_TABLE_CUSTOM", layout == PartitionLayout.Custom);
	}

	public override PropertyBag CreatePropertiesPage()
	{
		return new CustomBrowseObject(new BrowseObject(this), VirtualProject, "Partition Table Properties");
	}

	private void ApplyPartitionEntry(PartitionTable.PartitionRow result, string TargetDirectory = null, bool AutoProgram = false)
	{
		if (!_BestAvailablePartitionTable.HasTable)
			throw new PartitionTable.PartitionNotReadyException();

		// The new row goes into the open CSV document. The reload below reads that document, so
		// the row appears without saving.
		ShellHost.Instance.Documents.OpenTextFile(Table.EditablePartitionTableFilename, -1, -1, TextFileMode.ForEditing).InsertLineIncludingComments(-1, result.ToCSVLine());

		// SPIFFS rows also register an image for the label, then every document is saved.
		if (TargetDirectory != null)
		{
			_Project.SpiffsImages.AddImage(result.Label, TargetDirectory, AutoProgram);
			ShellHost.Instance.Documents.SaveAll(SaveScope.AllDocuments);
		}

		LoadPartitionTable();
	}

	void CheckOrMakeCSVWritable()
	{
		// The current CSV must exist, because it is the source of the copy.
		if (!File.Exists(Table.EditablePartitionTableFilename))
			throw new Exception($"Could not locate the existing CSV file ({Table.EditablePartitionTableFilename})");

		// The copy is named by PARTITION_TABLE_CUSTOM_FILENAME when that value is set, otherwise
		// by DefaultPartitionTableFilename, and placed in the source directory.
		string defaultCSVFilename = _Project.Target?.SDKConfigPage?.GetValue("PARTITION_TABLE_CUSTOM_FILENAME")?.AsUnquotedText() ?? DefaultPartitionTableFilename;
		string pathToNewCSVInProject = Path.Combine(_Project.Target.SourceDir, defaultCSVFilename);
		// An existing file is overwritten only after confirmation. If the user declines, the
		// existing file is still adopted below.
		if (!File.Exists(pathToNewCSVInProject) || Dialogs2.AskYesNo($"Overwrite {defaultCSVFilename}?"))
			File.Copy(Table.EditablePartitionTableFilename, pathToNewCSVInProject, true);

		Table.EditablePartitionTableFilename = pathToNewCSVInProject;
		// All three options and both filename values are written before a single config reload,
		// then the project settings are saved.
		SetLayout(PartitionLayout.Custom);
		SetConfigValue("PARTITION_TABLE_CUSTOM_FILENAME", SdkConfig.SdkConfigValue.MakeUnquoted(defaultCSVFilename), false);
		SetConfigValue("PARTITION_TABLE_FILENAME", SdkConfig.SdkConfigValue.MakeUnquoted(defaultCSVFilename), false);
		RefreshSDKConfig();
		_Project.SaveSettings(false);
	}

	void InitiateEditing()
	{
		// Already custom: nothing to switch.
		if (Table.Layout == PartitionLayout.Custom)
			return;

		if (!Dialogs2.AskYesNo("Editing partitions requires switching to a per-project partition table layout. Proceed?"))
			throw new OperationCanceledException();

		CheckOrMakeCSVWritable();
	}

	public void Reload()
	{
		LoadPartitionTable();
	}

	internal class LoadErrorItem : TreeItems.InfoItem
	{
		readonly Exception _Exception;

		public LoadErrorItem(Exception ex)
			: base(null, "Load failed")
		{
			_Exception = ex;
		}

		public override ItemIcon Icon
		{
			get
			{
				return ItemIcon.FromEnum(CMakeImageIndex.Error);
			}
		}

		public override bool ShowErrorDetails()
		{
			Dialogs2.ShowError(_Exception);
			return true;
		}
	}

	public class BrowseObject
	{
		readonly PartitionTablePage _Item;

		public BrowseObject(PartitionTablePage embeddedResourceItem)
		{
			_Item = embeddedResourceItem;
		}

		public PartitionLayout Layout
		{
			// Setting the layout writes the SDK config options, reloads the config, and only then
			// updates the stored layout; the partition table itself is not reloaded here.
			get => _Item.Table.Layout;
			set
			{
				_Item.SetLayout(value);
				_Item.RefreshSDKConfig();
				_Item.Table.Layout = value;
			}
		}

		[ItemProperty("Offset in FLASH", null)]
		public string Offset
		{
			get
			{
				// Hex with at least four digits, for example 0x800 shows as "0x0800".
				if (_Item.Table.Offset != null)
					return string.Format("0x{0:x4}", _Item.Table.Offset.Value);
				return "Unknown";
			}
			set
			{
				// Unlike the entry properties, a bad value throws to the caller instead of showing
				// a dialog.
				var parsedValue = NumberParser.ParseOffset(value);
				if (parsedValue == null)
					throw new Exception("Invalid value");

				var offset = parsedValue.Value;

				// Stored as a hex config value, and the config is reloaded right away.
				_Item.SetConfigValue("PARTITION_TABLE_OFFSET",
					new SdkConfig.SdkConfigValue(String.Format("0x{0:x4}", offset),
					SdkConfig.ValueKind.Hex), true);
				_Item.Table.Offset = (int)offset;
			}
		}
	}

	private class PartitionCommandHandler : CommandBase
	{
		readonly PartitionTablePage _Item;

		public PartitionCommandHandler(PartitionTablePage item)
		{
			_Item = item;
		}

		public object CommandTag
		{
			get
			{
				return BuildAction.PartitionMenuGroup;
			}
		}

		public void ExecuteCommand(ICommandSource context, object command)
		{
			if (command is BuildAction)
			{
				var cmd = (BuildAction)command;
				switch (cmd)
				{
					case BuildAction.Partition_Build:
						// Builds only the target named partition_table_bin and throws if the
						// project has none.
						_Item._Project.Build(_Item._Project.Targets.FirstOrDefault(t => t.Model.name == "partition_table_bin") ?? throw new Exception("No 'partition_table_bin' target."), ZalmeZa.Building.VirtualProjectBuildType.Build, false, false, false);
						break;
					case BuildAction.Partition_Refresh:
						_Item.LoadPartitionTable();
						break;
					case BuildAction.Partition_SwitchToCustom:
						// Runs the switch without InitiateEditing's confirmation prompt.
						_Item.CheckOrMakeCSVWritable();
						Dialogs2.ShowMessage("The project has been switched to a custom partition table layout. You can now add entries via the context menu in Solution Explorer.");
						break;
					case BuildAction.Partition_OpenTable:
						ShellHost.Instance.Documents.OpenTextFile(_Item.Table.EditablePartitionTableFilename, -1, -1, TextFileMode.ShowInEditor);
						break;
					case BuildAction.Partition_Add:
						_Item.InitiateEditing();
						// Confirmation or cancellation comes first, then the row dialog, then the
						// row is appended and the table reloads.
						var entry = NewIDFPartitionWindow.Run();
						_Item.ApplyPartitionEntry(entry, null, false);
						break;
					case BuildAction.Partition_AddSPIFFS:
						_Item.InitiateEditing();
						// The SPIFFS dialog needs the source directory, so a missing one stops the
						// command.
						var dir = _Item._Project.Target?.SourceDir;
						if (dir == null)
							throw new Exception("Unknown source directory");
						var val = NewSPIFFSPartitionWindow.Run(dir);
						_Item.ApplyPartitionEntry(val.ToEntry(), val.TargetDirectory, val.AutoProgram);
						break;
				}
			}
		}

		public bool? CanExecuteCommand(object command)
		{
			if (command is BuildAction)
			{
				switch ((BuildAction)command)
				{
					case BuildAction.Partition_Build:
					case BuildAction.Partition_Refresh:
					case BuildAction.Partition_AddSPIFFS:
					case BuildAction.Partition_Add:
						return true;
					case BuildAction.Partition_SwitchToCustom:
						// Switching is offered only when the layout is not already custom; opening
						// the table is offered only when it is custom.
						return _Item.Table.Layout != PartitionLayout.Custom;
					case BuildAction.Partition_OpenTable:
						return _Item.Table.Layout == PartitionLayout.Custom;
				}
			}
			return null;
		}
	}
}
