/*
 * Shows the project's partition table as a tree node whose children are the table's entries. A
 * reload opens the CSV read-only in the active session, builds a PartitionTable from its lines,
 * and rebinds the Changed handler so later edits rebuild the children. Any load failure replaces
 * the children with a single error node. Edits that need a custom layout first switch the project
 * to a per-project copy of the CSV, setting the sdkconfig layout flags and file names and then
 * reconfiguring. Adding a partition inserts a CSV line, can create a SPIFFS image, and reloads.
 */
using ZalmeZa.Building;
using System;
using System.Linq;
using System.Text;
using System.IO;
using VisualGDB.CMakeClient;
using VisualGDB.WPF.Embedded;

partial class PartitionTableItem : FileItemBase
{
	public PartitionTableItem(EspIdfCMakeProjectModel project, PartitionTableFile partitionFile)
		: base(project, true)
	{
		Project = project;
		UpdateFilter(partitionFile);
		ShortName = "Partition Table";
		IconIndex = CMakeImageIndex.Table;
		Commands = new PartitionTableCommands(this);
	}

	public override bool UpdateFilter(object value)
	{
		// Accepts only a PartitionTableFile, and each accepted value triggers a full reload.
		if (!(value is PartitionTableFile partitionFile))
			return false;
		PartitionFile = partitionFile;
		Path2 = new BrowseSettings("esp-idf://partitions");
		PartitionTableReload();
		return true;
	}

	void PartitionTableReload()
	{
		try
		{
			var csv = PartitionFile.Csv ?? throw new Exception("Partition table CSV file is unknown");
			if (!File.Exists(csv))
				throw new FileNotFoundException($"{csv} does not exist");

			// The generated binary path lies under the build directory. Without build info, a
			// placeholder directory name is used instead.
			string genPath = Path.Combine(Project.ProjectInfo?.BuildDirectory ?? "Unknown build directory", "partition_table\\partition-table.bin");

			var lines = AppHost.ActionRunner.ActiveSession.Open(csv, -1, -1, CsvOpenMode.ReadOnly)?.GetLines();

			// The old table's handler is removed before the table is replaced, so a discarded
			// table can no longer rebuild the children.
			if (PartitionTableLogic != null)
				PartitionTableLogic.Changed -= OnPartitionTableChanged;
			PartitionTableLogic = new PartitionTable(csv, genPath, PartitionFile.Layout == PartitionLayout.Custom, lines);
			PartitionTableLogic.Changed += OnPartitionTableChanged;
			UpdateChildrenRecursively2(PartitionTableLogic.Entries);
		}
		catch (Exception ex)
		{
			// Any failure, including a missing or unknown CSV, replaces all children with one
			// LoadErrorItem that shows the exception when activated.
			SetSingleChild(new LoadErrorItem(ex));
		}
	}

	private void OnPartitionTableChanged(PartitionTable changedLogic)
	{
		// Events from a table other than the current one are ignored.
		if (changedLogic != PartitionTableLogic)
			return;
		UpdateChildrenRecursively2(PartitionTableLogic.Entries);
	}

	void UpdateSConfig(string name, SdkConfigFile.Value vv, bool refresh = false)
	{
		// Throws when the project has no sdkconfig. The value is written but regenerated only when
		// refresh is set, so callers can batch several writes.
		var sc = Project.ProjectInfo.SdkConfig ?? throw new Exception("Missing SDKConfig values");
		sc.SetValue(name, vv);
		if (refresh)
			RefreshSDKConfig();
	}

	void RefreshSDKConfig() => Project.ProjectInfo.SdkConfig?.Regenerate();

	private void UpdateSConfigBool(string v, bool state)
	{
		this.UpdateSConfig(v, SdkConfigFile.Value.FromBool(state), false);
	}

	void UpdateConfigInComponents(PartitionLayout layout)
	{
		// For each of the three named layouts exactly one flag becomes true; any other layout
		// value clears all three.
		UpdateSConfigBool("PARTITION_TABLE_SINGLE_APP", layout == PartitionLayout.SingleApp);
		UpdateSConfigBool("PARTITION_TABLE_TWO_OTA", layout == PartitionLayout.TwoOta);
		UpdateSConfigBool("PARTITION_TABLE_CUSTOM", layout == PartitionLayout.Custom);
	}

	public override BrowseNode CreateProperties()
	{
		return new PropertyBag(new BrowseObject(this), Label, "Partition Table Properties");
	}

	private void UpdateHunkAndRefreshSolution(PartitionTable.PartitionRecord record, string targetDirectory, bool autoProgram)
	{
		// New records are added only to a loaded table.
		if (!PartitionTableLogic.IsLoaded)
			throw new PartitionTable.PartitionNotLoadedException();
		AppHost.ActionRunner.ActiveSession.Open(PartitionFile.Csv, -1, -1, CsvOpenMode.Edit).InsertLine(-1, record.ToCsvLine());
		// A target directory is passed only for SPIFFS partitions. In that case the image for the
		// record's name is created and all documents are saved before the reload.
		if (targetDirectory != null)
		{
			Project.ModelBuilder.CreateSpiffsImage(record.Name, targetDirectory, autoProgram);
			AppHost.ActionRunner.ActiveSession.SaveAllDocuments();
		}
		// The reload builds a new PartitionTable from the CSV, so the added entry shows up as a
		// child.
		PartitionTableReload();
	}

	private void SwitchToCustomPartitionTableLayout()
	{
		if (!File.Exists(PartitionFile.Csv))
			throw new Exception("Could not locate the existing CSV file (" + PartitionFile.Csv + ")");

		// The custom file name comes from sdkconfig, falling back to partitions.csv, and the file
		// is placed in the source directory.
		string fileName = Project.ProjectInfo?.SdkConfig?.Find("PARTITION_TABLE_CUSTOM_FILENAME")?.GetString() ?? DefaultPartitionFileName;
		string customPath = Path.Combine(Project.ProjectInfo.SourceDirectory, fileName);
		// An existing file is overwritten only after confirmation. If the user declines, that file
		// is kept and still becomes the project's table.
		if (!File.Exists(customPath) || Dialogs2.Confirm("Overwrite " + fileName + "?"))
			File.Copy(PartitionFile.Csv, customPath, true);

		PartitionFile.Csv = customPath;
		PartitionFile.Layout = PartitionLayout.Custom;
		UpdateConfigInComponents(PartitionLayout.Custom);
		UpdateSConfig("PARTITION_TABLE_CUSTOM_FILENAME", SdkConfigFile.Value.FromString(fileName), false);
		UpdateSConfig("PARTITION_TABLE_FILENAME", SdkConfigFile.Value.FromString(fileName), false);
		// The three flag writes and the two file name writes are batched, then sdkconfig is
		// regenerated once before the project is reconfigured.
		RefreshSDKConfig();
		Project.Reconfigure();
	}

	private void EnsureCustomPartitionTableLayout()
	{
		if (PartitionFile.Layout == PartitionLayout.Custom)
			return;
		// Declining throws OperationCanceledException, which stops the add command before its
		// dialog opens.
		if (!Dialogs2.Confirm("Editing partitions requires switching to a per-project partition table layout. Proceed?"))
			throw new OperationCanceledException();
		SwitchToCustomPartitionTableLayout();
	}

	public void Refresh()
	{
		PartitionTableReload();
	}

	public class BrowseObject
	{
		private readonly PartitionTableItem _Item;

		public BrowseObject(PartitionTableItem embeddedResourceItem)
		{
			_Item = embeddedResourceItem;
		}

		public PartitionLayout Layout
		{
			get { return _Item.PartitionFile.Layout; }
			set 
			{
				// sdkconfig is updated and regenerated before the file's layout changes.
				_Item.UpdateConfigInComponents(value);
				_Item.RefreshSDKConfig();
				_Item.PartitionFile.Layout = value; 
			}
		}

		[FormattingException("Offset in FLASH", null)]
		public string Offset
		{
			// Shown as hex with at least four digits: 0x8000 gives "0x8000" and 0x10 gives
			// "0x0010".
			get { return _Item.PartitionFile.Offset == null ? "Unknown" : $"0x{_Item.PartitionFile.Offset.Value:x4}"; }
			set
			{
				// Unlike the partition properties, an invalid value is thrown here rather than
				// shown in a dialog. The offset is written to sdkconfig with regeneration, then
				// cast to int for the file.
				var nv = KeyValueSplitter.TryParseNumber(value);
				if (!nv.HasValue)
					throw new Exception("Invalid value");
				var off = nv.Value;
				_Item.UpdateSConfig("PARTITION_TABLE_OFFSET", new SdkConfigFile.Value($"0x{off:x4}", SdkConfigFile.ValueKind.Hex), true);
				_Item.PartitionFile.Offset = (int)off;
			}
		}
	}

	/// <summary>
	/// The CSV file name that the sdkconfig gives a custom partition table when it names none.
	/// </summary>
	const string DefaultPartitionFileName = "partitions.csv";

	public EspIdfCMakeProjectModel Project { get; private set; }
	public PartitionTableFile PartitionFile { get; private set; }
	PartitionTable PartitionTableLogic;

	internal class LoadErrorItem : TreeNodeBase2.ErrorNodeBase
	{
		private readonly Exception ex0;

		public LoadErrorItem(Exception ex) : base(null, "Load failed")
		{
			ex0 = ex;
		}

		public override EnumPair NodeImage => EnumPair.FromEnum(CMakeImageIndex.Error);

		public override bool RunAction()
		{
			Dialogs2.ShowError(ex0);
			return true;
		}
	}

	private class PartitionTableCommands : ICommandHandler
	{
		PartitionTableItem item;

		public PartitionTableCommands(PartitionTableItem partitionTableItem)
		{
			item = partitionTableItem;
		}

		public object CommandGroupId => CommandId.PartitionTableMenu;

		public void ExecuteCommand(ICommandSource args, object command)
		{
			if (command is CommandId)
			{
				var rcmd = ((CommandId)command);
				switch (rcmd)
				{
					case CommandId.BuildPartitionTable:
						// Builds the CMake target named partition_table_bin, and throws when the
						// code model has none.
						item.Project.BuildTarget(item.Project.CodeModelTargets.FirstOrDefault(t => t.RawModel.name == "partition_table_bin")
							?? throw new Exception("No 'partition_table_bin' target."), VisualGDB.ProjectEngine.VirtualProjectBuildType.Build, false, false);
						break;
					case CommandId.ReloadPartitionTable:
						item.Refresh();
						break;
					case CommandId.SwitchToCustomLayout:
						item.SwitchToCustomPartitionTableLayout();
						Dialogs2.ShowInfo("The project has been switched to a custom partition table layout. You can now add entries via the context menu in Solution Explorer.");
						break;
					case CommandId.EditPartitionTable:
						AppHost.ActionRunner.ActiveSession.Open(item.PartitionFile.Csv, -1, -1, CsvOpenMode.OpenInEditor);
						break;
					case CommandId.AddPartition:
						item.EnsureCustomPartitionTableLayout();
						var newEntry = NewIDFPartitionWindow.Run();
						item.UpdateHunkAndRefreshSolution(newEntry, null, false);
						break;
					case CommandId.AddSpiffsPartition:
						item.EnsureCustomPartitionTableLayout();
						var bspDir = item.Project.ProjectInfo?.SourceDirectory;
						if (bspDir == null)
							throw new Exception("Unknown source directory");

						var res = NewSPIFFSPartitionWindow.Run(bspDir);
						item.UpdateHunkAndRefreshSolution(res.ToEntry(), res.TargetDirectory, res.AutoProgram);
						break;
				}
			}
		}

		public bool? QueryCommandState(object command)
		{
			if (command is CommandId)
			{
				switch ((CommandId)command)
				{
					case CommandId.BuildPartitionTable:
					case CommandId.ReloadPartitionTable:
					case CommandId.AddSpiffsPartition:
					case CommandId.AddPartition:
						return true;
					// Switching is offered only when the layout is not custom, and editing the CSV
					// only when it is. Other commands return null.
					case CommandId.SwitchToCustomLayout:
						return item.PartitionFile.Layout != PartitionLayout.Custom;
					case CommandId.EditPartitionTable:
						return item.PartitionFile.Layout == PartitionLayout.Custom;
				}
			}
			return null;
		}
	}
}
