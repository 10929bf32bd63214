/*
 * Tree node for one row of a partition table, tied to the row by its position
 * (FlashPartitionIndex) among the CSV lines that parse as valid rows. BindTarget accepts an entry
 * only at that same position and, through IsUnassigned, only when its label has no project folder,
 * which leaves those rows to the SPIFFS subclass. Edits change lines of the CSV text document,
 * either commenting a row out or reordering rows, then HandleRawValuesChanged re-parses the table.
 * BrowseObject exposes offset, size and type to the property grid, and PartitionCommandBase
 * programs or erases the row's flash range once it is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB.CMakeClient;
using MeldeTia.Tools;
using System.Collections;

class PartitionEntryPage : ItemNodeBase, IDisplayableItem, IOwnedItem, ReorderableItem
{
	readonly ProjectContext _Project;
	/// <summary>
	/// Row position captured at construction; BindTarget rejects entries at any other position.
	/// </summary>
	readonly int _EntityCategory;

	public PartitionTable.PartitionEntry Entry2 { get; private set; }

	public ItemDisplayKind DisplayKind
	{
		get
		{
			if (!Entry2.IsEnabled)
				return ItemDisplayKind.Disabled;
			return ItemDisplayKind.Normal;
		}
	}

	public string SourceFile => Entry2.Row.Label ?? "";

	public bool IsEnabled => Entry2.IsEnabled;

	public object EntryObject => Entry2;

	public PartitionEntryPage(ProjectContext project, PartitionTable.PartitionEntry entry, bool expandVirtualBranch = false)
		: base(project, expandVirtualBranch)
	{
		_Project = project;
		Icon = CMakeImageIndex.Row;
		ABPIntegration = new NullSettings(string.Format("part://[{0}]", entry.FlashPartitionIndex));
		_EntityCategory = entry.FlashPartitionIndex;
		// If the entry is rejected here, Entry2 and Text stay unset.
		BindTarget(entry);
		CommandHandler = new PartitionCommandBase(this);
	}

	public override bool BindTarget(object obj)
	{
		var entry = obj as PartitionTable.PartitionEntry;
		if (entry == null || entry.FlashPartitionIndex != _EntityCategory)
			return false;

		VirtualFolder folder = null;
		if (entry.Row.Label != null && _Project.Target != null)
			_Project.Target.Folders.TryGetValue(entry.Row.Label, out folder);

		// The base class binds only rows without a matching folder; SpiffsPartitionPage overrides
		// this test to bind the opposite set.
		if (!IsUnassigned(folder))
			return false;
		Entry2 = entry;
		string valueToDisplay = entry.Id ?? "(unnamed)";
		Text = valueToDisplay;
		return true;
	}

	protected virtual bool IsUnassigned(VirtualFolder folder)
	{
		if (folder != null)
			return false;
		return true;
	}

	public override PropertyBag CreatePropertiesPage()
	{
		return new CustomBrowseObject(CreateBrowseObject(), VirtualProject, "Partition Properties");
	}

	protected virtual BrowseObject CreateBrowseObject() => new BrowseObject(this);

	public virtual void MarkSelectedPartition(bool flag)
	{
		if (!Entry2.Table.HasTable)
			throw new PartitionTable.PartitionNotReadyException();
		var csvFile = ShellHost.Instance.Documents.OpenTextFile(Entry2.Table.TablePath, -1, -1, TextFileMode.ForEditing);
		var values = csvFile.GetLinesIncludingComments();
		int index = 0;
		for (int i = 0; i < values.Length; i++)
			if (PartitionTable.PartitionRow.ParseEntryWithoutParsingComments(Entry2.Table.TablePath, i, values[i]).IsValid)
				if (index++ == Entry2.FlashPartitionIndex)
				{
					csvFile.SetLineIncludingComments(i, '#' + values[i]);
					break;
				}
		// Re-parses the table from the edited lines so its entries and their indices follow the
		// change.
		Entry2.Table.HandleRawValuesChanged(csvFile.GetLinesIncludingComments());
	}

	public virtual void RenameEntry(string newName)
	{
		Entry2.SetName(newName);
		Text = newName;
	}

	public void OnNameChanged(string newName)
	{
	}

	/// <summary>
	/// Rejects the drop if any dragged item is not a partition entry; an empty drag is accepted.
	/// </summary>
	public ChildState ValidateNonPartitionDrop(IEnumerable<IOwnedItem> draggedObjects)
	{
		if (draggedObjects.Count(t => !(t is PartitionEntryPage)) != 0)
			return ChildState.Rejected;
		return ChildState.Accepted;
	}

	/// <summary>
	/// Accepts when at least one dragged item is a partition entry.
	/// </summary>
	public ChildState ValidatePartitionDrop(IEnumerable<IOwnedItem> draggedObjects)
	{
		if (draggedObjects.Count(t => t is PartitionEntryPage) != 0)
			return ChildState.Accepted;
		return ChildState.Rejected;
	}

	public void MovePartitions(IEnumerable<IOwnedItem> draggedObjects, ChildState op)
	{
		if (!Entry2.Table.HasTable)
			throw new PartitionTable.PartitionNotReadyException();
		var csvFile = ShellHost.Instance.Documents.OpenTextFile(Entry2.Table.TablePath, -1, -1, TextFileMode.ForEditing);
		var lines = csvFile.GetLinesIncludingComments();

		var partitionLines = new List<int>();
		for (int i = 0; i < lines.Length; i++)
			if (PartitionTable.PartitionRow.ParseEntryWithoutParsingComments(Entry2.Table.TablePath, i, lines[i]).IsValid)
				partitionLines.Add(i);

		// The valid-row lines must match the parsed entries one to one, because positions in
		// partitionLines are used as entry indices below.
		if (partitionLines.Count != Entry2.Table.Entries.Length)
			throw new Exception("Unexpected partition count");

		string[] partitionText = partitionLines.ArraySelect(i => lines[i]);
		// Dragged rows keep the order in which they were dragged.
		int[] movedIndices = draggedObjects.OfType<PartitionEntryPage>().ArraySelect(t => t.Entry2.FlashPartitionIndex);
		int targetIndex = Entry2.FlashPartitionIndex;

		// Dragged rows are placed just before the target row and all other rows keep their order.
		// With 4 rows, dragging [3] onto row 1 gives i=0: [0]; i=1: [0,3,1]; i=2: [0,3,1,2]; i=3
		// is skipped because it was moved.
		var newOrder = new List<int>();
		for (int i = 0; i < Entry2.Table.Entries.Length; i++)
		{
			if (i == targetIndex)
				newOrder.AddRange(movedIndices);
			if (!movedIndices.Contains(i))
				newOrder.Add(i);
		}

		// Duplicate dragged indices make the count differ, and the move is refused.
		if (newOrder.Count != Entry2.Table.Entries.Length)
			throw new Exception("Invalid target partition count");

		// Row texts are written back only into the valid-row line slots, so other lines keep their
		// places.
		for (int i = 0; i < newOrder.Count; i++)
			csvFile.SetLineIncludingComments(partitionLines[i], partitionText[newOrder[i]]);

		Entry2.Table.HandleRawValuesChanged(csvFile.GetLinesIncludingComments());
	}

	public class BrowseObject
	{
		readonly PartitionEntryPage _Item;

		public BrowseObject(PartitionEntryPage embeddedResourceItem)
		{
			_Item = embeddedResourceItem;
		}

		PartitionTable.PartitionEntry Entry => _Item.Entry2;

		[ItemProperty("Offset", null)]
		public string Offset
		{
			get
			{
				return Entry.OffsetText;
			}
			set
			{
				// Parse or update errors are shown in a dialog rather than thrown, and the entry
				// keeps its old offset.
				try
				{
					var parsedValue = NumberParser.ParseNumber(value);
					if (parsedValue == null)
						throw new Exception("Invalid offset value.");
					Entry.SetOffset((int)parsedValue.Value);
				}
				catch (Exception ex)
				{
					Dialogs2.ShowError(ex);
				}
			}
		}

		[ItemProperty("Offset is Fixed", null)]
		public bool OffsetIsFixed
		{
			get
			{
				// A fixed offset means the row carries an explicit offset value.
				return Entry.Row.FixedOffset.HasValue;
			}
			set
			{
				// Setting the current value again does nothing.
				if (value == OffsetIsFixed)
					return;
				try
				{
					if (value)
					{
						// Pinning copies the computed location into the row, so the location must
						// be known from a build. Unpinning clears the explicit offset.
						if (!Entry.Location.IsKnown)
							throw new Exception("Unknown partition offset. Build the project first");
						Entry.SetOffset((int)Entry.Location.Offset);
					}
					else
						Entry.SetOffset(null);
				}
				catch (Exception ex)
				{
					Dialogs2.ShowError(ex);
				}
			}
		}

		[ItemProperty("Type", null)]
		public PartitionTypeInfo Type => Entry.TypeInfo;

		[ItemProperty("Subtype", null)]
		public PartitionTypeInfo Subtype => Entry.SubtypeInfo;

		[ItemProperty("Size", null)]
		public string Size
		{
			get
			{
				return Entry.SizeText;
			}
			set
			{
				// Handled the same way as Offset: a failed parse or update shows an error and
				// leaves the size unchanged.
				try
				{
					var parsedValue = NumberParser.ParseNumber(value);
					if (parsedValue == null)
						throw new Exception("Invalid size value.");
					Entry.SetSize((int)parsedValue.Value);
				}
				catch (Exception ex)
				{
					Dialogs2.ShowError(ex);
				}
			}
		}
	}

	protected class PartitionCommandBase : CommandBase
	{
		readonly PartitionEntryPage _Item;

		public PartitionCommandBase(PartitionEntryPage item)
		{
			_Item = item;
		}

		public object CommandTag
		{
			get
			{
				// Context-menu group whose commands this handler serves.
				return BuildAction.PartitionEntryMenuGroup;
			}
		}

		public virtual void ExecuteCommand(ICommandSource context, object command)
		{
			if (command is BuildAction)
			{
				var cmd = (BuildAction)command;
				if (cmd == BuildAction.Partition_Program || cmd == BuildAction.Partition_Erase)
				{
					// Program and erase need the row's flash offset and size, which are unknown
					// until the project is built.
					if (!_Item.Entry2.Location.IsKnown)
					{
						Dialogs2.ShowError(new Exception("Unknown partition offset. Build the project first"));
						return;
					}
					_Item._Project.RunPartitionCommand(cmd, _Item.Entry2.Location.Offset, _Item.Entry2.Location.Size);
				}
			}
		}

		public virtual bool? CanExecuteCommand(object command)
		{
			if (command is BuildAction)
			{
				var cmd = (BuildAction)command;
				if (cmd == BuildAction.Partition_Program || cmd == BuildAction.Partition_Erase)
					return true;
			}
			// Null leaves every other command undecided by this handler.
			return null;
		}
	}
}
