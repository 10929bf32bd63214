/*
 * Represents one row of an ESP-IDF partition table as a tree node that stays bound to a fixed
 * partition index. It supports rename, delete, drag reordering and a property page. Edits go
 * through the CSV document opened for editing in the active session, and the changed lines are
 * passed to the table's Update so the entries reflect them. UpdateFilter accepts a refreshed entry
 * only if its index matches and IsTargetMatch agrees, which splits entries between plain items and
 * SPIFFS items. The nested command handler reads or writes the partition's flash range once its
 * built offset is known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.CMakeClient;

class PartitionItem : FileItemBase, EditableNode, DragItem, ISymbolMapper
{
	public PartitionItem(EspIdfCMakeProjectModel project, PartitionTable.PartitionEntry entry, bool isPublic = false) : base(project, isPublic)
	{
		this.Project = project;
		this.IconIndex =  CMakeImageIndex.Row;
		// The node path and sIndex both come from the entry's position among the partition rows,
		// so a refreshed entry is matched by index, not by name.
		Path2 = new BrowseSettings($"part://[{entry.Index}]");
		sIndex = entry.Index;
		// UpdateFilter is virtual, so a subclass's IsTargetMatch runs here before the subclass
		// constructor body. If the entry is rejected, Entry2 is left unassigned.
		UpdateFilter(entry);
		Commands = new PartitionItemCommands(this);
	}

	public EspIdfCMakeProjectModel Project { get; private set; }
	public PartitionTable.PartitionEntry Entry2 { get; private set; }
	readonly int sIndex;

	public DeleteFlags GetSupportedDeleteFlags() => !Entry2.IsActive ? DeleteFlags.None : DeleteFlags.RemoveFromProject;

	public string GetEditLabel() => Entry2.Record.Name ?? "";

	public bool CanRename() => Entry2.IsActive;

	public object Data => Entry2;

	public override bool UpdateFilter(object value)
	{
		// Accepts only a PartitionEntry whose Index equals sIndex. It then looks up a BuildProject
		// keyed by the record's name and stores the entry and label only when IsTargetMatch
		// accepts that lookup result. Returning false leaves the previous Entry2 and label in
		// place.
		if (!(value is PartitionTable.PartitionEntry entry) || entry.Index != sIndex)
			return false;

		BuildProject device = null;
		if (entry.Record.Name != null && Project.ProjectInfo != null)
		{
			Project.ProjectInfo.Projects.TryGetValue(entry.Record.Name, out device);
		}
		if (!IsTargetMatch(device))
			return false;

		Entry2 = entry;
		string Name = entry.Name ?? "(unnamed)";
		this.ShortName = Name;

		return true;
	}

	/// <summary>
	/// The base item accepts only entries with no matching BuildProject. Entries that have one
	/// belong to the SPIFFS subclass, which overrides this.
	/// </summary>
	protected virtual bool IsTargetMatch(BuildProject device) 
	{
		return !(device != null);
	}

	public override BrowseNode CreateProperties()
	{
		return new PropertyBag(CreateBrowseObject(), Label, "Partition Properties");
	}

	protected virtual BrowseObject CreateBrowseObject() => new BrowseObject(this);

	public virtual void Delete(bool deleteContents)
	{
		if (!Entry2.Table.IsLoaded)
			throw new PartitionTable.PartitionNotLoadedException();

		CsvTable csv = AppHost.ActionRunner.ActiveSession.Open(Entry2.Table.CsvPath, -1, -1, CsvOpenMode.Edit);
		string[] lines = csv.GetLines();
		int partitionIndex = 0;
		// Counts only lines that parse as partitions, so other lines are skipped. The line whose
		// partition count equals Entry2.Index is commented out with a leading '#' rather than
		// removed, and the loop stops there.
		for (int i = 0; i < lines.Length; i++)
		{
			if (PartitionTable.PartitionRecord.Parse(Entry2.Table.CsvPath, i, lines[i]).IsPartition)
			{
				if (partitionIndex++ == Entry2.Index)
				{
					csv.SetLine(i, "#" + lines[i]);
					break;
				}
			}
		}
		Entry2.Table.Update(csv.GetLines());
	}

	public virtual void Rename(string name)
	{
		Entry2.SetName(name);
		ShortName = name;
	}

	public void OnSavedAs(string path)
	{
	}

	public ModifierKeys2 GetAllowedEffects(IEnumerable<DragItem> items)
	{
		// Dropping is offered only when every dragged item is a partition; a single item of
		// another kind disables it.
		if (items.Count(i => !(i is PartitionItem)) != 0)
			return ModifierKeys2.None;
		return ModifierKeys2.Control;
	}

	public ModifierKeys2 SelectSymbols(IEnumerable<DragItem> items)
	{
		if (items.Count(i => i is PartitionItem) != 0)
			return ModifierKeys2.Control;
		return ModifierKeys2.None;
	}

	/// <summary>
	/// Moves the dragged partitions in front of this one by rewriting the partition lines in place.
	/// Only their texts are permuted, so non-partition lines keep their positions.
	/// </summary>
	public void MapSymbols(IEnumerable<DragItem> items, ModifierKeys2 modifiers)
	{
		if (!Entry2.Table.IsLoaded)
			throw new PartitionTable.PartitionNotLoadedException();

		CsvTable csv = AppHost.ActionRunner.ActiveSession.Open(Entry2.Table.CsvPath, -1, -1, CsvOpenMode.Edit);
		string[] lines = csv.GetLines();
		List<int> partitionLines = new List<int>();
		for (int i = 0; i < lines.Length; i++)
		{
			if (PartitionTable.PartitionRecord.Parse(Entry2.Table.CsvPath, i, lines[i]).IsPartition)
				partitionLines.Add(i);
		}

		// The CSV and the loaded table must agree on the partition count, otherwise the indices
		// would point at the wrong lines.
		if (partitionLines.Count != Entry2.Table.Entries.Length)
			throw new Exception("Unexpected partition count");

		string[] partitionTexts = DataExtensions.ArraySelect(partitionLines, i => lines[i]);
		int[] movedIndices = DataExtensions.ArraySelect(items.OfType<PartitionItem>(), p => p.Entry2.Index);
		int insertionIndex = Entry2.Index;

		// Example: with 5 entries, moved [3] and this item at index 1, i=0 adds 0, i=1 adds 3 then
		// 1, i=2 adds 2, i=3 is skipped and i=4 adds 4, giving [0,3,1,2,4]. A moved index that
		// appears twice makes the count differ from the table's, and the check below throws.
		List<int> newOrder = new List<int>();
		for (int i = 0; i < Entry2.Table.Entries.Length; i++)
		{
			if (i == insertionIndex)
				newOrder.AddRange(movedIndices);
			if (!movedIndices.Contains(i))
				newOrder.Add(i);
		}

		if (newOrder.Count != Entry2.Table.Entries.Length)
			throw new Exception("Invalid target partition count");

		// Line partitionLines[i] receives the text of partition newOrder[i].
		for (int i = 0; i < newOrder.Count; i++)
			csv.SetLine(partitionLines[i], partitionTexts[newOrder[i]]);

		Entry2.Table.Update(csv.GetLines());
	}

	public class BrowseObject
	{
		private readonly PartitionItem _Item;

		public BrowseObject(PartitionItem embeddedResourceItem)
		{
			_Item = embeddedResourceItem;
		}

		PartitionTable.PartitionEntry Entry => _Item.Entry2;

		[FormattingException("Offset", null)]
		public string Offset
		{
			get { return Entry.Offset; }
			set
			{
				try
				{
					// The value is parsed as an unsigned number and cast to int. Parse errors and
					// rejections by SetOffset are shown in a dialog instead of being thrown to the
					// property grid.
					var nv = KeyValueSplitter.TryParseUInt(value);
					if (!nv.HasValue)
						throw new Exception("Invalid offset value.");

					var off = (int)nv.Value;
					Entry.SetOffset(off);
				}
				catch (Exception ex)
				{
					Dialogs2.ShowError(ex);
				}
			}
		}

		[FormattingException("Offset is Fixed", null)]
		public bool OffsetIsFixed
		{
			get 
			{
				var part = Entry.Record;
				return part.FixedOffset.HasValue;
			}

			set
			{
				// Setting the same state again returns early, so SetOffset is not called.
				if (value == OffsetIsFixed)
					return;

				try
				{
					// Fixing the offset pins it to where the last build placed the partition,
					// which requires Actual to be known. Clearing passes null so the offset is no
					// longer fixed.
					if (value)
					{
						if (!Entry.Actual.IsKnown)
							throw new Exception("Unknown partition offset. Build the project first");
						Entry.SetOffset((int)Entry.Actual.Offset);
					}
					else
					{
						Entry.SetOffset(null);	// Clear fixed offset
					}
				}
				catch (Exception ex)
				{
					Dialogs2.ShowError(ex);
				}
			}
		}

		[FormattingException("Type", null)]
		public IValueEditor Type
		{
			get { return Entry.Type; }
		}

		[FormattingException("Subtype", null)]
		public IValueEditor Subtype
		{
			get { return Entry.Subtype; }
		}

		[FormattingException("Size", null)]
		public string Size 
		{
			get { return Entry.Size; }
			set
			{
				try
				{
					var nv = KeyValueSplitter.TryParseUInt(value);
					if (!nv.HasValue)
						throw new Exception("Invalid offset value.");
					var val = (int)nv.Value;
					Entry.SetSize(val);
				}
				catch (Exception ex)
				{
					Dialogs2.ShowError(ex);
				}
			}
		}
	}

	protected class PartitionItemCommands : ICommandHandler
	{
		PartitionItem item;

		public PartitionItemCommands(PartitionItem partitionItem)
		{
			item = partitionItem;
		}

		public object CommandGroupId => CommandId.PartitionMenu;

		public virtual void ExecuteCommand(ICommandSource args, object command)
		{
			if (command is CommandId)
			{
				var id = (CommandId)command;
				if (id == CommandId.ReadPartition || id == CommandId.WritePartition)
				{
					if (!item.Entry2.Actual.IsKnown)
					{
						Dialogs2.ShowError(new Exception("Unknown partition offset. Build the project first"));
						return;
					}
					item.Project.ReadOrWritePartition(id, item.Entry2.Actual.Offset, item.Entry2.Actual.Size);
				}
			}
		}

		public virtual bool? QueryCommandState(object command)
		{
			// Read and Write are always reported as enabled, and the offset check happens only
			// when the command runs. Null is returned for any other command.
			if (command is CommandId)
			{
				var id = (CommandId)command;
				if (id == CommandId.ReadPartition || id == CommandId.WritePartition)
					return true;
			}
			return null;
		}
	}
}
