/*
 * Tests PartitionTable, which reads partition rows from CSV lines and looks up where each one was
 * placed in a built binary table. One test writes entries made by BinaryEntry to a temp file and
 * checks the merged entries. Another checks how a single row is parsed, the errors it reports,
 * number parsing with K and M suffixes, and the round trip through ToCsvLine. The last checks that
 * a missing CSV gives an empty, unloaded table.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

public class PartitionTableTests
{
	/// <summary>
	/// Builds a 32-byte record: the first two bytes take fixed values, the offset is at byte 4 and
	/// the size at byte 8 in BitConverter byte order, and the ASCII name starts at byte 12. The
	/// remaining bytes stay zero, and a name longer than 20 bytes makes CopyTo throw.
	/// </summary>
	static byte[] BinaryEntry(string name, uint offset, uint size)
	{
		var entry = new byte[32];
		entry[0] = 0xAA;
		entry[1] = 0x50;
		BitConverter.GetBytes(offset).CopyTo(entry, 4);
		BitConverter.GetBytes(size).CopyTo(entry, 8);
		Encoding.ASCII.GetBytes(name).CopyTo(entry, 12);
		return entry;
	}

	[Fact]
	public void TableListsTheCsvPartitionsWithTheirBuiltLocations()
	{
		string bin = Path.GetTempFileName();
		try
		{
			using (var stream = File.Create(bin))
			{
				foreach (var entry in new[] { BinaryEntry("nvs", 0x9000, 0x6000), BinaryEntry("factory", 0x10000, 0x100000) })
					stream.Write(entry, 0, entry.Length);
				// Two more bytes are written after the two entries.
				stream.Write(new byte[] { 0xEB, 0xEB }, 0, 2);
			}

			// Mixes a comment line, a blank line, rows with an empty offset field, and a row with
			// flags.
			string[] lines =
			{
				"# Name,   Type, SubType, Offset,  Size, Flags",
				"nvs,      data, nvs,     0x9000,  24K,",
				"",
				"factory,  app,  factory, ,        1M,",
				"storage,  data, spiffs,  ,        0x10000, encrypted",
			};
			var table = new PartitionTable("partitions.csv", bin, true, lines);

			Assert.True(table.IsLoaded);
			Assert.Equal(new[] { "nvs", "factory", "storage" }, Array.ConvertAll(table.Entries, e => e.Name));
			// Indexes count partitions only, so the comment and blank lines do not shift them.
			Assert.Equal(new[] { 0, 1, 2 }, Array.ConvertAll(table.Entries, e => e.Index));

			var nvs = table.Entries[0];
			Assert.Equal(0x9000, nvs.Record.FixedOffset);
			// "24K" parses as 24 × 1024 = 24576, while the Offset and Size strings keep the CSV
			// text as written.
			Assert.Equal(24 * 1024, nvs.Record.Size);
			Assert.Equal("0x9000", nvs.Offset);
			Assert.Equal("24K", nvs.Size);

			// Without a fixed offset, the offset is the one of the last build.
			var factory = table.Entries[1];
			Assert.Null(factory.Record.FixedOffset);
			Assert.True(factory.Actual.IsKnown);
			// factory has no fixed offset, so its location comes from the binary entry with the
			// same name.
			Assert.Equal(0x100000u, factory.Actual.Size);
			Assert.Equal("0x10000", factory.Offset);
			Assert.Equal("factory", factory.Subtype.Value);
			Assert.Contains("ota_0", (object[])factory.Subtype.SuggestedValues);

			// A partition that the built table does not list has no location yet.
			Assert.False(table.Entries[2].Actual.IsKnown);
			// With neither a fixed offset nor a built entry, Offset is the empty string rather
			// than null.
			Assert.Equal("", table.Entries[2].Offset);
			Assert.Equal("encrypted", table.Entries[2].Record.Flags);
			Assert.True(table.Entries[2].IsActive);
			// With no binary path and the flag false, the same CSV gives entries that are not
			// active.
			Assert.False(new PartitionTable("partitions.csv", null, false, lines).Entries[0].IsActive);
		}
		finally
		{
			File.Delete(bin);
		}
	}

	[Fact]
	public void PartitionLinesParseAndWriteBack()
	{
		Assert.False(PartitionTable.PartitionRecord.Parse("p.csv", 0, "  # comment").IsPartition);
		Assert.False(PartitionTable.PartitionRecord.Parse("p.csv", 0, "   ").IsPartition);

		// The zero-based line index 4 is reported as "(5)", and a row with three fields is
		// rejected.
		var ex = Assert.Throws<Exception>(() => PartitionTable.PartitionRecord.Parse("p.csv", 4, "nvs, data, nvs"));
		Assert.StartsWith("p.csv(5)", ex.Message);
		ex = Assert.Throws<Exception>(() => PartitionTable.PartitionRecord.Parse("p.csv", 0, "nvs, data, nvs, 0x9000, big"));
		Assert.Contains("invalid size", ex.Message);

		Assert.Equal(0x8000, PartitionTable.ParseNumber("0x8000"));
		// The suffix is accepted in lower case, so "2m" gives 2097152, and a negative value gives
		// null instead of an exception.
		Assert.Equal(2 * 1024 * 1024, PartitionTable.ParseNumber("2m"));
		Assert.Null(PartitionTable.ParseNumber("-1"));

		// A new partition (as the SPIFFS dialog makes it) gets no offset, so the build places it.
		var record = new PartitionTable.PartitionRecord { Name = "spiffs", Type = "data", SubType = "spiffs", Size = 0x100000 };
		// The offset field is left blank and the flags field empty, and the size is written in
		// hex, so parsing the line back gives the same record.
		Assert.Equal("spiffs, data, spiffs, , 0x100000, ", record.ToCsvLine());
		var parsed = PartitionTable.PartitionRecord.Parse("p.csv", 0, record.ToCsvLine());
		Assert.True(parsed.IsPartition);
		Assert.Null(parsed.FixedOffset);
		Assert.Equal(0x100000, parsed.Size);
	}

	[Fact]
	public void UnreadableCsvGivesAnUnloadedTable()
	{
		// A null set of lines gives IsLoaded false and an empty Entries array, not a null one.
		var table = new PartitionTable("missing.csv", "missing.bin", true, null);
		Assert.False(table.IsLoaded);
		Assert.Empty(table.Entries);
	}
}
