/*
 * MakeReport writes a real-time watch report byte by byte, and the first test opens it with
 * RealTimeWatchReport and checks the streams, settings and records read back. The second test
 * checks that a plain text file is refused. The layout is a header with one descriptor per stream,
 * then each stream's records in stream order, then a string table that the records point into by
 * offset.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using VisualGDB.Backend.AdvancedAnalysis;
using Xunit;

public class RealTimeWatchReportTests
{
	/// <summary>
	/// A report laid out as RealTimeWatchReport.Save writes it (Save itself draws on WPF brushes,
	/// which do not load here): the header, one descriptor per stream, the records and the string
	/// table whose offset 0 stands for no string.
	/// </summary>
	static byte[] MakeReport()
	{
		// The leading zero byte sits at offset 0, so "started" begins at offset 1; records with
		// offset 1 resolve to it and those with 0 to null.
		var strings = new byte[] { 0 }.Concat(Encoding.UTF8.GetBytes("started\0")).ToArray();
		var scalarSettings = new MemoryStream();
		var sw = new BinaryWriter(scalarSettings);
		// Scalar settings are written in the order the test reads them back: bounds 0 and 500,
		// minimum -1, maximum 4, then the display style byte, followed by four more bytes.
		sw.Write(0UL); sw.Write(500UL); sw.Write(-1.0); sw.Write(4.0); sw.Write((byte)ScalarDataDisplayStyle.Bar);
		sw.Write(new byte[] { 1, 2, 3, 4 });
		var eventSettings = new MemoryStream();
		var ew = new BinaryWriter(eventSettings);
		ew.Write(0UL); ew.Write(1000UL);

		var scalarRecords = new MemoryStream();
		var srw = new BinaryWriter(scalarRecords);
		// Each scalar record is a timestamp, a double value and a string offset, so the second
		// record's offset 1 gives "started".
		srw.Write(5UL); srw.Write(1.5); srw.Write(0u);
		srw.Write(9UL); srw.Write(3.25); srw.Write(1u);
		var eventRecords = new MemoryStream();
		var erw = new BinaryWriter(eventRecords);
		// Each event record is a timestamp and a string offset, so the first event carries
		// "started" and the second none.
		erw.Write(10UL); erw.Write(1u);
		erw.Write(20UL); erw.Write(0u);

		var streams = new[]
		{
			new { Kind = RealTimeWatchReport.WatchSourceKind.Scalar, Name = "adc_value", Path = "adc.c", Settings = scalarSettings.ToArray(), Data = scalarRecords.ToArray() },
			new { Kind = RealTimeWatchReport.WatchSourceKind.Event, Name = "g_State", Path = "main.c", Settings = eventSettings.ToArray(), Data = eventRecords.ToArray() },
		};
		// The header is the signature, one zero byte, 12 and 16 bytes of fixed fields, and per
		// stream 32 descriptor bytes plus its name, path and settings. The names and paths are
		// ASCII, so their lengths equal their UTF-8 byte counts.
		int headerSize = RealTimeWatchReport.Signature.Length + 1 + 12 + 16 + streams.Sum(s => 32 + s.Name.Length + s.Path.Length + s.Settings.Length);

		var file = new MemoryStream();
		var w = new BinaryWriter(file);
		w.Write(Encoding.ASCII.GetBytes(RealTimeWatchReport.Signature));
		w.Write((byte)0);
		w.Write(headerSize);
		w.Write(RealTimeWatchReport.FormatVersion);
		w.Write(streams.Length);
		long dataStart = headerSize;
		// The string table follows all stream data, so its position is headerSize plus the summed
		// record lengths.
		uint stringsPos = (uint)(dataStart + streams.Sum(s => s.Data.Length));
		w.Write(stringsPos);
		w.Write((uint)strings.Length);
		// This value is read back as SourceEndTimestamp.
		w.Write(777L);
		long offset = dataStart;
		foreach (var s in streams)
		{
			w.Write((int)s.Kind);
			w.Write(s.Name.Length);
			w.Write(s.Path.Length);
			w.Write(s.Settings.Length);
			// Each stream's data offset counts from the start of the file and advances by the
			// previous stream's data length.
			w.Write(offset);
			w.Write((long)s.Data.Length);
			w.Write(Encoding.UTF8.GetBytes(s.Name));
			w.Write(Encoding.UTF8.GetBytes(s.Path));
			w.Write(s.Settings);
			offset += s.Data.Length;
		}
		// Confirms the computed header size matches the bytes written, so the data offsets land on
		// the records.
		Assert.Equal(headerSize, file.Position);
		foreach (var s in streams)
			w.Write(s.Data);
		w.Write(strings);
		return file.ToArray();
	}

	[Fact]
	public void SavedReportOpensWithEachWatchAndWhatItRecorded()
	{
		string file = Path.GetTempFileName();
		try
		{
			File.WriteAllBytes(file, MakeReport());
			using (var report = new RealTimeWatchReport(file))
			{
				Assert.Equal(777, report.SourceEndTimestamp);
				Assert.Equal(new[] { "adc_value", "g_State" }, report.SavedStreams.Select(s => s.Name));

				var scalar = report.SavedStreams[0];
				Assert.Equal("adc.c", scalar.Expression);
				Assert.Equal(RealTimeWatchReport.WatchSourceKind.Scalar, scalar.Kind);
				Assert.Equal(500UL, scalar.Bounds.Maximum);
				Assert.Equal(-1.0, scalar.MinimumValue);
				Assert.Equal(4.0, scalar.MaximumValue);
				Assert.Equal(ScalarDataDisplayStyle.Bar, scalar.DisplayStyle);
				Assert.Equal(new[] { 1.5, 3.25 }, scalar.ScalarRecords.Select(r => r.Value));
				Assert.Equal(new[] { null, "started" }, scalar.ScalarRecords.Select(r => r.OptionalValueMessage));

				var events = report.SavedStreams[1];
				Assert.Equal(RealTimeWatchReport.WatchSourceKind.Event, events.Kind);
				// An event stream carries event records only, leaving ScalarRecords null.
				Assert.Null(events.ScalarRecords);
				Assert.Equal(new ulong[] { 10, 20 }, events.EventRecords.Select(e => e.Timestamp));
				Assert.Equal(new[] { "started", null }, events.EventRecords.Select(e => e.Message));
			}
		}
		finally
		{
			File.Delete(file);
		}
	}

	[Fact]
	public void FileThatIsNoReportIsRefused()
	{
		string file = Path.GetTempFileName();
		try
		{
			// The text is long enough to fill a header, so the refusal is tested on the content
			// rather than on the length.
			File.WriteAllText(file, "not a report, just some text that is long enough to read a header from");
			var error = Assert.ThrowsAny<Exception>(() => new RealTimeWatchReport(file));
			Assert.Contains("is not a real-time watch report", error.Message);
		}
		finally
		{
			File.Delete(file);
		}
	}
}
