using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

/// <summary>
/// The partition table of an ESP-IDF project, as its CSV file lists it (one partition a line:
/// name, type, subtype, offset, size, flags), with the offsets and sizes that the last build wrote
/// into the generated binary table.
/// </summary>
public class PartitionTable
{
	/// <summary>
	/// The CSV file that the entries are read from and edited in.
	/// </summary>
	public readonly string CsvPath;

	/// <summary>
	/// The binary table that the build generates from the CSV (partition-table.bin).
	/// </summary>
	public readonly string BinaryPath;

	/// <summary>
	/// False for a built-in layout of the SDK, whose CSV file the project must not edit.
	/// </summary>
	public readonly bool IsEditable;

	public PartitionEntry[] Entries { get; private set; }

	/// <summary>
	/// False when the CSV lines could not be read; editing then throws PartitionNotLoadedException.
	/// </summary>
	public bool IsLoaded { get; private set; }

	/// <summary>
	/// Raised after Update has rebuilt the entries.
	/// </summary>
	public event Action<PartitionTable> Changed;

	public PartitionTable(string csvPath, string binaryPath, bool isEditable, string[] lines)
	{
		CsvPath = csvPath;
		BinaryPath = binaryPath;
		IsEditable = isEditable;
		Load(lines);
	}

	void Load(string[] lines)
	{
		IsLoaded = lines != null;
		var built = ReadBuiltLayout(BinaryPath);
		var entries = new List<PartitionEntry>();
		for (int i = 0; lines != null && i < lines.Length; i++)
		{
			var record = PartitionRecord.Parse(CsvPath, i, lines[i]);
			if (!record.IsPartition)
				continue;
			built.TryGetValue(record.Name ?? "", out var location);
			entries.Add(new PartitionEntry(this, entries.Count, record, location));
		}
		Entries = entries.ToArray();
	}

	/// <summary>
	/// Rebuilds the entries from the CSV's new lines (after an edit) and raises Changed.
	/// </summary>
	public void Update(string[] lines)
	{
		Load(lines);
		Changed?.Invoke(this);
	}

	/// <summary>
	/// The partitions of the generated binary table by name: 32-byte records (magic AA 50, type,
	/// subtype, offset, size, a 16-byte name, flags), ended by an MD5 record (EB EB) or erased
	/// FLASH. A missing or unreadable file gives no locations.
	/// </summary>
	static Dictionary<string, BuiltLocation> ReadBuiltLayout(string binaryPath)
	{
		var result = new Dictionary<string, BuiltLocation>();
		try
		{
			if (binaryPath == null || !File.Exists(binaryPath))
				return result;
			byte[] data = File.ReadAllBytes(binaryPath);
			for (int pos = 0; pos + 32 <= data.Length; pos += 32)
			{
				if (data[pos] != 0xAA || data[pos + 1] != 0x50)
					break;
				uint offset = BitConverter.ToUInt32(data, pos + 4);
				uint size = BitConverter.ToUInt32(data, pos + 8);
				int nameLength = 0;
				while (nameLength < 16 && data[pos + 12 + nameLength] != 0)
					nameLength++;
				string name = System.Text.Encoding.ASCII.GetString(data, pos + 12, nameLength);
				result[name] = new BuiltLocation(offset, size);
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to read " + binaryPath);
		}
		return result;
	}

	static string FormatHex(long value) => "0x" + value.ToString("x", CultureInfo.InvariantCulture);

	/// <summary>
	/// A number of the CSV: decimal or 0x-hex, optionally followed by K or M (times 1024 or
	/// 1024*1024); null when the text is none of these.
	/// </summary>
	public static long? ParseNumber(string text)
	{
		text = text?.Trim();
		if (string.IsNullOrEmpty(text))
			return null;
		long multiplier = 1;
		char last = char.ToUpperInvariant(text[text.Length - 1]);
		if (last == 'K' || last == 'M')
		{
			multiplier = last == 'K' ? 1024 : 1024 * 1024;
			text = text.Substring(0, text.Length - 1);
		}
		long value;
		bool ok = text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
			? long.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)
			: long.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value);
		return ok ? value * multiplier : null;
	}

	/// <summary>
	/// Where the last build placed a partition; not known before a build or for a partition that
	/// the binary table does not list.
	/// </summary>
	public struct BuiltLocation
	{
		public readonly bool IsKnown;
		public readonly uint Offset;
		public readonly uint Size;

		public BuiltLocation(uint offset, uint size)
		{
			IsKnown = true;
			Offset = offset;
			Size = size;
		}
	}

	public class PartitionNotLoadedException : Exception
	{
		public PartitionNotLoadedException()
			: base("The partition table has not been loaded")
		{
		}
	}

	/// <summary>
	/// One partition line of the CSV file. Size is in bytes; the offset is fixed only when the
	/// line gives one (otherwise the build places the partition after the previous one).
	/// </summary>
	public class PartitionRecord
	{
		public string Name;
		public string Type;
		public string SubType;
		public int Size;
		public int? FixedOffset;
		public string Flags;

		/// <summary>
		/// False for an empty line or a comment, which hold no partition.
		/// </summary>
		public bool IsPartition;

		/// <summary>
		/// The size as the line writes it (e.g. "1M"); kept when the line is written back unchanged.
		/// </summary>
		internal string SizeText;

		/// <summary>
		/// Reads one line of the CSV file (lineIndex is 0-based, for the error message). A line that
		/// is neither empty nor a comment must have a name, type, subtype, offset (may be empty) and
		/// size.
		/// </summary>
		public static PartitionRecord Parse(string csvPath, int lineIndex, string line)
		{
			string text = line?.Trim() ?? "";
			if (text.Length == 0 || text.StartsWith("#"))
				return new PartitionRecord();

			string[] fields = text.Split(',').Select(f => f.Trim()).ToArray();
			string where = string.Format("{0}({1})", csvPath, lineIndex + 1);
			if (fields.Length < 5)
				throw new Exception(where + ": expected name, type, subtype, offset and size");

			var record = new PartitionRecord
			{
				IsPartition = true,
				Name = fields[0],
				Type = fields[1],
				SubType = fields[2],
				SizeText = fields[4],
				Flags = fields.Length > 5 ? string.Join(",", fields.Skip(5).ToArray()) : "",
			};

			if (fields[3] != "")
				record.FixedOffset = (int)(ParseNumber(fields[3]) ?? throw new Exception(where + ": invalid offset " + fields[3]));
			record.Size = (int)(ParseNumber(fields[4]) ?? throw new Exception(where + ": invalid size " + fields[4]));
			return record;
		}

		public string ToCsvLine()
		{
			string offset = FixedOffset.HasValue ? FormatHex(FixedOffset.Value) : "";
			return string.Join(", ", new[] { Name, Type, SubType, offset, SizeText ?? FormatHex(Size), Flags ?? "" });
		}
	}

	/// <summary>
	/// A partition of the table: the Index-th partition line of the CSV file with where the last
	/// build placed it. The setters rewrite that line in the CSV file and reload the table.
	/// </summary>
	public class PartitionEntry : IIdentifiable
	{
		public readonly PartitionTable Table;
		public readonly int Index;
		public readonly PartitionRecord Record;
		public readonly BuiltLocation Actual;

		public PartitionEntry(PartitionTable table, int index, PartitionRecord record, BuiltLocation actual)
		{
			Table = table;
			Index = index;
			Record = record;
			Actual = actual;
			Type = new TypeEditor(this, false);
			Subtype = new TypeEditor(this, true);
		}

		public string Name => Record.Name;

		/// <summary>
		/// An entry is told apart by its place in the table (the tree node of a partition keeps
		/// its index).
		/// </summary>
		public string UniqueID => "partition:" + Index;

		/// <summary>
		/// Entries of a built-in layout can be neither renamed nor removed.
		/// </summary>
		public bool IsActive => Table.IsEditable;

		/// <summary>
		/// The fixed offset of the CSV line, else the offset of the last build, else empty.
		/// </summary>
		public string Offset => Record.FixedOffset.HasValue ? FormatHex(Record.FixedOffset.Value) : Actual.IsKnown ? FormatHex(Actual.Offset) : "";

		public string Size => Record.SizeText ?? FormatHex(Record.Size);

		public IValueEditor Type { get; }

		public IValueEditor Subtype { get; }

		public void SetName(string name) => Edit(r => r.Name = name);

		/// <summary>
		/// Null clears the fixed offset, so that the build places the partition.
		/// </summary>
		public void SetOffset(int? offset) => Edit(r => r.FixedOffset = offset);

		public void SetSize(int size) => Edit(r => { r.Size = size; r.SizeText = null; });

		void Edit(Action<PartitionRecord> change)
		{
			if (!Table.IsLoaded)
				throw new PartitionNotLoadedException();

			CsvTable csv = AppHost.ActionRunner.ActiveSession.Open(Table.CsvPath, -1, -1, CsvOpenMode.Edit);
			string[] lines = csv.GetLines();
			int partitionIndex = 0;
			for (int i = 0; i < lines.Length; i++)
			{
				var record = PartitionRecord.Parse(Table.CsvPath, i, lines[i]);
				if (record.IsPartition && partitionIndex++ == Index)
				{
					change(record);
					csv.SetLine(i, record.ToCsvLine());
					break;
				}
			}
			Table.Update(csv.GetLines());
		}

		/// <summary>
		/// The type or subtype of the entry, offering the names that the SDK's partition tool knows
		/// (the subtypes of the entry's type); a number is accepted as well.
		/// </summary>
		class TypeEditor : IValueEditor
		{
			static readonly string[] Types = { "app", "data" };
			static readonly string[] AppSubtypes = new[] { "factory", "test" }.Concat(Enumerable.Range(0, 16).Select(i => "ota_" + i)).ToArray();
			static readonly string[] DataSubtypes = { "ota", "phy", "nvs", "coredump", "nvs_keys", "efuse", "undefined", "esphttpd", "fat", "spiffs", "littlefs" };

			readonly PartitionEntry entry;
			readonly bool isSubtype;

			public TypeEditor(PartitionEntry entry, bool isSubtype)
			{
				this.entry = entry;
				this.isSubtype = isSubtype;
			}

			public object[] SuggestedValues
			{
				get
				{
					if (!isSubtype)
						return Types;
					if (entry.Record.Type == "app")
						return AppSubtypes;
					if (entry.Record.Type == "data")
						return DataSubtypes;
					return null;
				}
			}

			public object Value
			{
				get => isSubtype ? entry.Record.SubType : entry.Record.Type;
				set
				{
					string text = value?.ToString();
					if (isSubtype)
						entry.Edit(r => r.SubType = text);
					else
						entry.Edit(r => r.Type = text);
				}
			}

			public bool SupportsCustomValues => true;

			public bool IsDefaultValue(object value) => false;

			public override string ToString() => Value?.ToString() ?? "";
		}
	}
}
