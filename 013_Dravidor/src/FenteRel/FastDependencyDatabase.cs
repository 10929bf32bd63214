/*
 * Keeps a case-insensitive map from path to timestamp and stores it in a binary file: a signature,
 * a 32-bit record count, 32-bit flags, then for each record a 32-bit UTF-8 byte length, the path
 * bytes and a 64-bit DateTime.ToBinary value. The flags record which tools contributed records and
 * whether the data is incomplete, conflicting, erroneous or failed to load, and IsValid requires
 * all four of those to be clear. MarkDirty sets IsIncomplete in the file header before a step
 * runs, and Save with append and clearDirtyFlag clears the stored mark when new records are
 * written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace FenteRel
{
	public class FastDependencyDatabase
	{
		/// <summary>
		/// Includes a trailing NUL; all 15 characters are ASCII, so the UTF-8 form is 15 bytes and
		/// the header is 23 bytes.
		/// </summary>
		const string Signature = "XXBUILDDEPDATA\0";

		[Flags]
		public enum DependencyRecordSource : int
		{
			None = 0,
			Compiler = 1,
			Linker = 2,
			Librarian = 4,
			CustomTool = 8,
			FileTransfer = 16,
			IsIncomplete = 1073741824,
			IsConflicting = 536870912,
			HasErrors = 268435456,
			LoadFailed = 134217728,
			HasSourceDirectoryList = 67108864,
		}

		DependencyRecordSource _PresentSourcesAndFlags;
		protected readonly Dictionary<string, DateTime> _Records = new Dictionary<string, DateTime>(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Sentinel timestamp marking a record as a source directory rather than a file; AllData
		/// excludes these records and SourceDirectories returns only them.
		/// </summary>
		readonly DateTime SourceDirectoryMarker = DateTime.FromBinary(67663L);

		public FastDependencyDatabase(DependencyRecordSource source)
		{
			_PresentSourcesAndFlags = source;
		}

		public FastDependencyDatabase(string fileName)
		{
			// Starting as LoadFailed means any early return leaves the object invalid; a readable
			// header replaces the flags with the stored ones.
			_PresentSourcesAndFlags = DependencyRecordSource.LoadFailed;
			using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				byte[] data = new byte[stream.Length];
				// A single Read must fill the buffer; a short read or a file shorter than the
				// 23-byte header leaves LoadFailed set.
				if (stream.Read(data, 0, data.Length) != data.Length || data.Length < Signature.Length + 8)
					return;
				if (Encoding.UTF8.GetString(data, 0, Signature.Length) != Signature)
					return;

				int offset = Signature.Length;
				int recordCount = BitConverter.ToInt32(data, offset);
				_PresentSourcesAndFlags = (DependencyRecordSource)BitConverter.ToInt32(data, offset + 4);
				// A file marked incomplete or erroneous is not read further, so the object stays
				// invalid and holds no records.
				if ((_PresentSourcesAndFlags & (DependencyRecordSource.IsIncomplete | DependencyRecordSource.HasErrors)) != 0)
					return;

				offset += 8;
				for (int i = 0; i < recordCount; i++)
				{
					if (data.Length - offset < 4)
					{
						_PresentSourcesAndFlags |= DependencyRecordSource.LoadFailed;
						return;
					}
					int length = BitConverter.ToInt32(data, offset);
					offset += 4;
					// The length must leave room for the path and its 8-byte timestamp; a negative
					// or oversized length sets LoadFailed and keeps records read so far.
					if (length < 0 || length > data.Length - offset - 8)
					{
						_PresentSourcesAndFlags |= DependencyRecordSource.LoadFailed;
						return;
					}
					string path = Encoding.UTF8.GetString(data, offset, length);
					offset += length;
					long timestamp = BitConverter.ToInt64(data, offset);
					offset += 8;
					// Uses AddRecord, so a repeated path with a different timestamp sets
					// IsConflicting.
					AddRecord(path, DateTime.FromBinary(timestamp));
				}

				// Leftover bytes after the last record throw instead of setting a flag.
				if (offset != data.Length)
					throw new Exception("Mismatching length of " + fileName);
			}
		}

		/// <summary>
		/// With append on a non-empty file, keeps the old records, writes new ones at the end and
		/// rewrites the header with the summed count and OR'ed flags; otherwise truncates and
		/// writes a fresh file. The header is first written as zeros and patched last, so an
		/// interrupted write leaves no signature and loading reports LoadFailed.
		/// </summary>
		public void Save(string fileName, bool append, bool clearDirtyFlag)
		{
			using (var stream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
			{
				int previousCount = 0;
				DependencyRecordSource previousFlags = DependencyRecordSource.None;
				byte[] header = new byte[Signature.Length + 8];

				// Appended records are not checked against existing ones, so a path written twice
				// with different timestamps makes a later load set IsConflicting.
				if (append && stream.Length > 0)
				{
					if (stream.Read(header, 0, header.Length) != header.Length)
						throw new Exception("Failed to read" + fileName);
					if (Encoding.UTF8.GetString(header, 0, Signature.Length) != Signature)
						throw new Exception("Signature mismatch for " + fileName);

					previousCount = BitConverter.ToInt32(header, Signature.Length);
					previousFlags = (DependencyRecordSource)BitConverter.ToInt32(header, Signature.Length + 4);
					// Clears only the stored IsIncomplete; this object's own flags are OR'ed in
					// below and can still set it.
					if (clearDirtyFlag)
						previousFlags &= ~DependencyRecordSource.IsIncomplete;

					stream.Position = stream.Length;
				}
				else
				{
					stream.SetLength(0);
					stream.Write(header, 0, header.Length);
				}

				foreach (var record in _Records)
				{
					byte[] pathBytes = Encoding.UTF8.GetBytes(record.Key);
					stream.Write(BitConverter.GetBytes(pathBytes.Length), 0, 4);
					stream.Write(pathBytes, 0, pathBytes.Length);
					stream.Write(BitConverter.GetBytes(record.Value.ToBinary()), 0, 8);
				}

				stream.Position = 0;
				Encoding.UTF8.GetBytes(Signature).CopyTo(header, 0);
				// Appending 3 records to a file holding 5 stores a count of 8.
				BitConverter.GetBytes(previousCount + _Records.Count).CopyTo(header, Signature.Length);
				BitConverter.GetBytes((int)(previousFlags | _PresentSourcesAndFlags)).CopyTo(header, Signature.Length + 4);
				stream.Write(header, 0, header.Length);
			}
		}

		/// <summary>
		/// Sets IsIncomplete before a step runs; if it was already set and propagatePreviousDirtyToFail
		/// is given, or markFailed is given,
		/// HasErrors is also set. An empty file is left as is.
		/// </summary>
		public static void MarkDirty(string fileName, bool propagatePreviousDirtyToFail, bool markFailed = false)
		{
			using (var stream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
			{
				byte[] header = new byte[Signature.Length + 8];
				// OpenOrCreate makes an empty file when none exists, and the method then returns
				// without writing a header.
				if (stream.Length == 0)
					return;

				if (stream.Read(header, 0, header.Length) != header.Length)
					throw new Exception("Failed to read" + fileName);
				if (Encoding.UTF8.GetString(header, 0, Signature.Length) != Signature)
					throw new Exception("Signature mismatch for " + fileName);

				DependencyRecordSource flags = (DependencyRecordSource)BitConverter.ToInt32(header, Signature.Length + 4);
				if (((flags & DependencyRecordSource.IsIncomplete) != 0 && propagatePreviousDirtyToFail) || markFailed)
					flags |= DependencyRecordSource.HasErrors;

				flags |= DependencyRecordSource.IsIncomplete;
				BitConverter.GetBytes((int)flags).CopyTo(header, Signature.Length + 4);
				stream.Position = 0;
				stream.Write(header, 0, header.Length);
			}
		}

		public void AddRecord(string path, DateTime timestamp)
		{
			DateTime existing;
			// The first timestamp for a path wins: a differing later one is dropped and marks the
			// whole database conflicting, while an identical one is a no-op.
			if (_Records.TryGetValue(path, out existing) && existing != timestamp)
			{
				_PresentSourcesAndFlags |= DependencyRecordSource.IsConflicting;
				return;
			}

			_Records[path] = timestamp;
		}

		public void AddSourceDirectory(string sourceDirectory)
		{
			// Stored as an ordinary record with the sentinel timestamp, so it is saved and loaded
			// like a file record.
			AddRecord(sourceDirectory, SourceDirectoryMarker);
		}

		public void MarkInvalid()
		{
			// HasErrors makes IsValid false and is written to the file by Save.
			_PresentSourcesAndFlags |= DependencyRecordSource.HasErrors;
		}

		public bool IsValid
		{
			get
			{
				// Only these four flags matter; tool bits and HasSourceDirectoryList don't affect
				// validity.
				return (_PresentSourcesAndFlags & (DependencyRecordSource.IsIncomplete | DependencyRecordSource.IsConflicting | DependencyRecordSource.HasErrors | DependencyRecordSource.LoadFailed)) == 0;
			}
		}

		public IEnumerable<KeyValuePair<string, DateTime>> AllData
		{
			get
			{
				// Filtering is lazy, so records added later still appear when the sequence is
				// enumerated.
				return _Records.Where(kv => kv.Value != SourceDirectoryMarker);
			}
		}

		public IEnumerable<string> SourceDirectories
		{
			get
			{
				return _Records.Where(kv => kv.Value == SourceDirectoryMarker).Select(kv => kv.Key);
			}
		}

		public DependencyRecordSource PresentSourcesAndFlags
		{
			get
			{
				return _PresentSourcesAndFlags;
			}
		}
	}
}
