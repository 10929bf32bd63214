/*
 * Writes and reads a binary file of recorded real-time watch data. To write, AddStream collects
 * watch sources, and Save writes a zero-filled header area, then each stream's records, then a
 * shared string table. It then seeks back to fill in the header and the per-stream descriptors
 * with the offsets now known. The one-argument constructor parses that layout in the same order
 * and loads each stream's records into SavedStreams. Strings in records are stored as offsets into
 * the table, which StringTable builds and ReadString decodes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using VisualGDB.Backend.AdvancedAnalysis;

class RealTimeWatchReport : IDisposable
{
	private string mFilePath;

	public const string Signature = "XXREALTIMEWATCHREPORT";
	public const int FormatVersion = 1;

	private long mSourceEndTimestamp;

	/// <summary>
	/// Prepares a report for writing; the file is not touched until Save.
	/// </summary>
	public RealTimeWatchReport(string filePath, long sourceEndTimestamp)
	{
		mFilePath = filePath;
		mSourceEndTimestamp = sourceEndTimestamp;
	}

	/// <summary>
	/// Opens a saved report for viewing (the .rtw report viewer): the header, the stream
	/// descriptors, the string table and each stream's records as Save wrote them. The file is
	/// read completely here, so nothing keeps it open.
	/// </summary>
	public RealTimeWatchReport(string filePath)
	{
		mFilePath = filePath;
		using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
		{
			var reader = new BinaryReader(fs);
			// The signature is followed by one zero byte, matching the single zero byte Save
			// writes after it.
			if (Encoding.ASCII.GetString(reader.ReadBytes(Signature.Length)) != Signature || reader.ReadByte() != 0)
				throw new Exception(filePath + " is not a real-time watch report");
			// Skips the header size that Save stores; the reader finds data through the per-stream
			// offsets instead.
			reader.ReadInt32();
			int version = reader.ReadInt32();
			if (version != FormatVersion)
				throw new Exception("Unsupported real-time watch report format " + version + " in " + filePath);
			int streamCount = reader.ReadInt32();
			uint stringsPos = reader.ReadUInt32();
			uint stringsLength = reader.ReadUInt32();
			mSourceEndTimestamp = reader.ReadInt64();

			var streams = new SavedStream[streamCount];
			// For each stream, [i,0] is the file offset of its records and [i,1] their byte
			// length. They are read now but used only after the string table is loaded, because
			// records refer to strings by offset.
			var dataRanges = new long[streamCount, 2];
			for (int i = 0; i < streamCount; i++)
			{
				var kind = (WatchSourceKind)reader.ReadInt32();
				int nameLength = reader.ReadInt32();
				int expressionLength = reader.ReadInt32();
				int settingsLength = reader.ReadInt32();
				dataRanges[i, 0] = reader.ReadInt64();
				dataRanges[i, 1] = reader.ReadInt64();
				var stream = streams[i] = new SavedStream
				{
					Kind = kind,
					Name = Encoding.UTF8.GetString(reader.ReadBytes(nameLength)),
					Expression = Encoding.UTF8.GetString(reader.ReadBytes(expressionLength)),
				};
				// Settings are read from their own buffer, so trailing bytes this reader does not
				// use, such as the brushes Save writes, are skipped without moving the main stream
				// position.
				var settings = new BinaryReader(new MemoryStream(reader.ReadBytes(settingsLength)));
				stream.Bounds = new TimeBounds(settings.ReadUInt64(), settings.ReadUInt64());
				if (kind == WatchSourceKind.Scalar)
				{
					stream.MinimumValue = settings.ReadDouble();
					stream.MaximumValue = settings.ReadDouble();
					stream.DisplayStyle = (ScalarDataDisplayStyle)settings.ReadByte();
				}
			}

			fs.Position = stringsPos;
			byte[] strings = reader.ReadBytes((int)stringsLength);

			for (int i = 0; i < streamCount; i++)
			{
				var stream = streams[i];
				fs.Position = dataRanges[i, 0];
				long end = dataRanges[i, 0] + dataRanges[i, 1];
				switch (stream.Kind)
				{
					case WatchSourceKind.Occupancy:
						var intervals = new List<ResourceOccupancyRecord>();
						// Occupancy and scalar records are 20 bytes each (two 8-byte values and a
						// 4-byte string offset), and event records are 12 bytes. A trailing
						// fragment shorter than one record is ignored.
						while (fs.Position + 20 <= end)
							intervals.Add(new ResourceOccupancyRecord { Start = reader.ReadUInt64(), Length = reader.ReadUInt64(), Tag = ReadString(strings, reader.ReadUInt32()) });
						stream.OccupancyRecords = intervals.ToArray();
						break;
					case WatchSourceKind.Scalar:
						var samples = new List<ScalarRealtimeRecord>();
						while (fs.Position + 20 <= end)
							samples.Add(new ScalarRealtimeRecord { Timestamp = reader.ReadUInt64(), Value = reader.ReadDouble(), OptionalValueMessage = ReadString(strings, reader.ReadUInt32()) });
						stream.ScalarRecords = samples.ToArray();
						break;
					case WatchSourceKind.Event:
						var events = new List<RealtimeEventRecord>();
						while (fs.Position + 12 <= end)
							events.Add(new RealtimeEventRecord { Timestamp = reader.ReadUInt64(), Message = ReadString(strings, reader.ReadUInt32()) });
						stream.EventRecords = events.ToArray();
						break;
					default:
						throw new Exception("Unknown real-time data stream kind " + stream.Kind + " in " + filePath);
				}
			}
			SavedStreams = streams;
		}
	}

	/// <summary>
	/// The time (in the session's ticks) up to which the report's data was collected.
	/// </summary>
	public long SourceEndTimestamp => mSourceEndTimestamp;

	/// <summary>
	/// The watches of a report that was opened for viewing, with what they recorded; empty for a
	/// report that is being written.
	/// </summary>
	public SavedStream[] SavedStreams { get; private set; } = new SavedStream[0];

	/// <summary>
	/// One watch of an opened report. Name is the watch expression and Expression the source path,
	/// as AddStream stored them; only the records of the stream's kind are set.
	/// </summary>
	public class SavedStream
	{
		public string Name;
		public string Expression;
		public WatchSourceKind Kind;
		public TimeBounds Bounds;
		public double MinimumValue, MaximumValue;
		public ScalarDataDisplayStyle DisplayStyle;
		public ResourceOccupancyRecord[] OccupancyRecords;
		public ScalarRealtimeRecord[] ScalarRecords;
		public RealtimeEventRecord[] EventRecords;
	}

	/// <summary>
	/// A string of the report's table: offset 0 stands for a null or empty string, others end at
	/// the next zero byte.
	/// </summary>
	static string ReadString(byte[] table, uint offset)
	{
		if (offset == 0 || offset >= table.Length)
			return null;
		// A string with no terminator runs to the end of the table.
		int end = Array.IndexOf(table, (byte)0, (int)offset);
		if (end < 0)
			end = table.Length;
		return Encoding.UTF8.GetString(table, (int)offset, end - (int)offset);
	}

	/// <summary>
	/// Streams queued for Save, in the order their records and descriptors are written.
	/// </summary>
	List<WatchStream> mStreams = new List<WatchStream>();

	public void AddStream(string expression, IRealTimeWatchDataSource dataSource, string sourcePath)
	{
		// A source that only shows a message (an expression that cannot be watched) has no data to
		// save.
		if (dataSource is IFixedMessageDataSource)
			return;

		mStreams.Add(new WatchStream
		{
			Name = expression,
			Source = dataSource,
			Expression = sourcePath
		});
	}

	public void Save()
	{
		// The header size must be known before any data is written. It is the signature, one zero
		// byte, 4+4+4 bytes for header size, version and stream count, 4+4+8 for string position,
		// string length and end timestamp, and each stream's descriptor. The length of Serialize's
		// result does not depend on DataOffset or DataLength, so calling it before they are set
		// still gives the final size. For one event stream named "x" with a 3-byte path, the
		// descriptor is 32 fixed bytes + 1 + 3 + 16 bounds bytes = 52.
		int expectedHeaderSize = RealTimeWatchReport.Signature.Length + 1 + 12 + 16 + mStreams.Sum(x => x.Serialize().Length);

		StringTable strings = new StringTable();

		using (FileStream fs = new FileStream(mFilePath, FileMode.Create, FileAccess.ReadWrite))
		{
			// Reserves the header with zeros so records start right after it; the header is filled
			// in once the offsets are known.
			fs.Write(new byte[expectedHeaderSize], 0, expectedHeaderSize);

			foreach (var stream in mStreams)
			{
				// DataOffset and DataLength are recorded here and written into each descriptor on
				// the second pass.
				stream.DataOffset = fs.Position;
				stream.WriteRecords(fs, strings);
				stream.DataLength = (fs.Position - stream.DataOffset);
			}

			// Strings are written after all records, because writing the records is what adds
			// entries to the table.
			uint stringsPos = (uint)fs.Position;

			strings.WriteTo(fs);

			// Second pass over the reserved area; the fields go in the same order the reading
			// constructor expects.
			fs.Position = 0;
			fs.Write(Encoding.ASCII.GetBytes(RealTimeWatchReport.Signature), 0, RealTimeWatchReport.Signature.Length);
			BinaryHelpers.Write(fs, new byte[1]);
			BinaryHelpers.Write(fs, BitConverter.GetBytes(expectedHeaderSize));
			BinaryHelpers.Write(fs, BitConverter.GetBytes(RealTimeWatchReport.FormatVersion));
			BinaryHelpers.Write(fs, BitConverter.GetBytes(mStreams.Count));
			BinaryHelpers.Write(fs, BitConverter.GetBytes(stringsPos));
			BinaryHelpers.Write(fs, BitConverter.GetBytes(strings.ByteLength));
			BinaryHelpers.Write(fs, BitConverter.GetBytes(mSourceEndTimestamp));
			
			foreach(var stream in mStreams)
				BinaryHelpers.Write(fs, stream.Serialize());

			// Throws if the descriptors written now differ in total size from those measured
			// before the data was written, since the header would then overlap or fall short of
			// the first records.
			if (fs.Position != expectedHeaderSize)
				throw new Exception("Mismatching header size while trying to save real-time data");
		}
		
	}
	 
	class WatchStream
	{
		public string Name;
		public IRealTimeWatchDataSource Source;
		public string Expression;
		public long DataOffset;
		public long DataLength;

		/// <summary>
		/// Descriptor layout: kind, name byte count, path byte count, settings byte count, data
		/// offset and data length (32 fixed bytes), followed by the UTF-8 name, the path and the
		/// settings.
		/// </summary>
		public byte[] Serialize()
		{
			List<byte> ret = new List<byte>();
			byte[] settings = SerializeBounds();

			ret.AddRange(BitConverter.GetBytes((int)Kind));
			ret.AddRange(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(Name)));
			ret.AddRange(BitConverter.GetBytes(Encoding.UTF8.GetByteCount(Expression)));
			ret.AddRange(BitConverter.GetBytes(settings.Length));
			ret.AddRange(BitConverter.GetBytes(DataOffset));
			ret.AddRange(BitConverter.GetBytes(DataLength));

			ret.AddRange(Encoding.UTF8.GetBytes(Name));
			ret.AddRange(Encoding.UTF8.GetBytes(Expression));
			ret.AddRange(settings);

			return ret.ToArray();
		}

		public WatchSourceKind Kind
		{
			get
			{
				// The first matching interface wins, so a source implementing several is saved as
				// the earliest kind in this order; WriteRecords and SerializeBounds test the
				// interfaces in the same order.
				if (Source is IResourceOccupancyDataSource)
					return WatchSourceKind.Occupancy;
				else if (Source is IScalarRealtimeDataSource)
					return WatchSourceKind.Scalar;
				else if (Source is IRealtimeEventSource)
					return WatchSourceKind.Event;
				throw new Exception("Cannot serialize real-time data stream of type " + Source.GetType().ToString());
			}
		}



		public void WriteRecords(FileStream fs, StringTable strings)
		{
			// Only records within the source's current time bounds are saved.
			TimeBounds bounds = Source?.Bounds ?? new TimeBounds();
			if (Source is IResourceOccupancyDataSource)
			{
				var real = (Source as IResourceOccupancyDataSource);

				foreach (var rec in real.GetRecords(bounds.Minimum, bounds.Maximum))
				{
					BinaryHelpers.Write(fs, BitConverter.GetBytes(rec.Start));
					BinaryHelpers.Write(fs, BitConverter.GetBytes(rec.Length));
					BinaryHelpers.Write(fs, BitConverter.GetBytes(strings.GetOffset(rec.Tag)));
				}
			}
			else if (Source is IScalarRealtimeDataSource)
			{
				var real = (Source as IScalarRealtimeDataSource);

				foreach (var rec in real.GetRecords(bounds.Minimum, bounds.Maximum))
				{
					BinaryHelpers.Write(fs, BitConverter.GetBytes(rec.Timestamp));
					BinaryHelpers.Write(fs, BitConverter.GetBytes(rec.Value));
					BinaryHelpers.Write(fs, BitConverter.GetBytes(strings.GetOffset(rec.OptionalValueMessage)));
				}
			}
			else if (Source is IRealtimeEventSource)
			{
				var real = (Source as IRealtimeEventSource);

				foreach (var rec in real.GetRecords(bounds.Minimum, bounds.Maximum))
				{
					BinaryHelpers.Write(fs, BitConverter.GetBytes(rec.Timestamp));
					BinaryHelpers.Write(fs, BitConverter.GetBytes(strings.GetOffset(rec.Message)));
				}
			}
			else
				throw new Exception("Cannot serialize real-time data stream of type " + Source.GetType().ToString());
		}

		public byte[] SerializeBounds()
		{
			List<byte> ret = new List<byte>();
			var bounds = Source.Bounds;
			ret.AddRange(BitConverter.GetBytes(bounds.Minimum));
			ret.AddRange(BitConverter.GetBytes(bounds.Maximum));

			// Kind-specific settings follow the 16 bounds bytes: three brushes for occupancy;
			// minimum, maximum, a one-byte display style and a brush for scalar; nothing for
			// events.
			if (Source is IResourceOccupancyDataSource)
			{
				var real = (Source as IResourceOccupancyDataSource);
				ret.AddRange(BinaryHelpers.WriteBrush(real.NormalBrush));
				ret.AddRange(BinaryHelpers.WriteBrush(real.MergedBrush));
				ret.AddRange(BinaryHelpers.WriteBrush(real.TextBrush));
			}
			else if (Source is IScalarRealtimeDataSource)
			{
				var real = (Source as IScalarRealtimeDataSource);
				ret.AddRange(BitConverter.GetBytes(real.MinimumValue));
				ret.AddRange(BitConverter.GetBytes(real.MaximumValue));
				ret.Add((byte)real.DisplayStyle);
				ret.AddRange(BinaryHelpers.WriteBrush(real.NormalBrush));
			}
			else if (Source is IRealtimeEventSource)
			{
			}
			else
				throw new Exception("Cannot serialize real-time data stream of type " + Source.GetType().ToString());

			return ret.ToArray();
		}
	}

	class StringTable
	{
		/// <summary>
		/// Byte 0 is reserved so that offset 0 can stand for a null or empty string.
		/// </summary>
		List<byte> mDataTable = new List<byte>() { 0 };
		Dictionary<string, uint> mStrings = new Dictionary<string, uint>(); 

		/// <summary>
		/// Equal strings share one entry. For example, on a new table "ab" gets offset 1 and the
		/// table becomes 0,'a','b',0; a later "cd" gets offset 4, and "ab" again returns 1.
		/// </summary>
		public uint GetOffset(string str)
		{
			if (string.IsNullOrEmpty(str))
				return 0;

			uint ret;
			if (mStrings.TryGetValue(str, out ret))
				return ret;

			ret = (uint)mDataTable.Count;
			mStrings[str] = ret;
			mDataTable.AddRange(Encoding.UTF8.GetBytes(str));
			mDataTable.Add(0);
			return ret;
		}

		internal void WriteTo(FileStream fs)
		{
			BinaryHelpers.Write(fs, mDataTable.ToArray());
		}

		/// <summary>
		/// Includes the reserved leading byte, so the offsets the reader uses match the ones handed
		/// out here.
		/// </summary>
		public uint ByteLength => (uint)mDataTable.Count;
	}

	public void Dispose()
	{
	}

	public enum WatchSourceKind {Unknown, Occupancy, Scalar, Event};
}
