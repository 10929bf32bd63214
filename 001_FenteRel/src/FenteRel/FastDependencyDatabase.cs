/*
 * Records the timestamp of each input file of a build step in a binary file, so a later build can
 * tell whether any input changed. The file is a header (a signature, a 32-bit record count and
 * 32-bit source/state flags) followed by records, each holding a 32-bit name length, the UTF-8
 * name and a 64-bit DateTime.ToBinary value. Save writes records and rewrites the header last. The
 * path constructor reads them back. MarkDirty flags a file in place before a step runs, and a
 * later Save with clearDirtyFlag removes that flag again.
 */
using System;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.VisualStudio.ProjectSystem;
using Microsoft.VisualStudio.ProjectSystem.Build;
using System.Reflection;

namespace FenteRel
{
	[Obfuscation(Exclude=true)]
	public class FastDependencyDatabase
	{
		/// <summary>
		/// The low bits say which tools contributed records. The high bits are states, and IsValid
		/// tests four of them.
		/// </summary>
		[Flags]
		public enum DependencyRecordSource
		{
			None = 0,
			Compiler = (1 << 0),
			Linker = (1 << 1),
			Librarian = (1 << 2),
			CustomTool = (1 << 3),
			FileTransfer = (1 << 4),

			IsIncomplete = (1 << 30),
			IsConflicting = (1 << 29),
			HasErrors = (1 << 28),
			LoadFailed = (1 << 27),
			HasSourceDirectoryList = (1 << 26),

		}

		public void Save(string fileName, bool append, bool clearDirtyFlag)
		{
			const string Signature = "XXBUILDDEPDATA\0";
			using (var f = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
			{
				int OldRecords = 0;
				DependencyRecordSource oldFlags = DependencyRecordSource.None;
				byte[] hdr = new byte[Signature.Length + 8];
				// Appending keeps the old records: the header is checked, its count and flags are
				// kept, and writing continues at the end.
				if (append && f.Length > 0)
				{
					if(f.Read(hdr, 0, hdr.Length) != hdr.Length)
						throw new Exception("Failed to read" + fileName);
					if (System.Text.Encoding.UTF8.GetString(hdr, 0, Signature.Length) != Signature)
						throw new Exception("Signature mismatch for " + fileName);

					OldRecords = BitConverter.ToInt32(hdr, Signature.Length);
					oldFlags = (DependencyRecordSource)BitConverter.ToInt32(hdr, Signature.Length + 4);
					if (clearDirtyFlag)
						oldFlags &= ~DependencyRecordSource.IsIncomplete;
					f.Position = f.Length;
				}
				else
				{
					// A fresh file gets a placeholder header first, so that records start at the
					// right offset before the real header is known.
					f.SetLength(0);
					f.Write(hdr, 0, hdr.Length);
				}

				foreach (var kv in _Records)
				{
					byte[] name = System.Text.Encoding.UTF8.GetBytes(kv.Key);
					f.Write(BitConverter.GetBytes(name.Length), 0, 4);
					f.Write(name, 0, name.Length);
					f.Write(BitConverter.GetBytes(kv.Value.ToBinary()), 0, 8);
				}

				f.Position = 0;
				System.Text.Encoding.UTF8.GetBytes(Signature).CopyTo(hdr, 0);
				BitConverter.GetBytes(OldRecords + _Records.Count).CopyTo(hdr, Signature.Length);
				// Old and present flags are OR-ed, so a state set by either writer survives the
				// merge.
				BitConverter.GetBytes((int)oldFlags | (int)_PresentSourcesAndFlags).CopyTo(hdr, Signature.Length + 4);
				f.Write(hdr, 0, hdr.Length);
			}
		}

		protected readonly System.Collections.Generic.Dictionary<string, DateTime> _Records = new System.Collections.Generic.Dictionary<string, DateTime>(StringComparer.InvariantCultureIgnoreCase);
		
		/// <summary>
		/// This timestamp marks a record as a source directory rather than a file, which is how
		/// AllData and SourceDirectories tell them apart.
		/// </summary>
		readonly DateTime SourceDirectoryMarker = DateTime.FromBinary(67663);

		public FastDependencyDatabase(DependencyRecordSource source) { _PresentSourcesAndFlags = source; }
		private DependencyRecordSource _PresentSourcesAndFlags;

		public static void MarkDirty(string fileName, bool propagatePreviousDirtyToFail, bool markFailed = false)
		{
			const string Signature = "XXBUILDDEPDATA\0";
			using (var f = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
			{
				byte[] hdr = new byte[Signature.Length + 8];
				// An empty file has no header to mark, so nothing is done.
				if (f.Length == 0)
					return;

				if (f.Read(hdr, 0, hdr.Length) != hdr.Length)
					throw new Exception("Failed to read" + fileName);
				if (System.Text.Encoding.UTF8.GetString(hdr, 0, Signature.Length) != Signature)
					throw new Exception("Signature mismatch for " + fileName);

				var flags = (DependencyRecordSource)BitConverter.ToInt32(hdr, Signature.Length + 4);
				// A file still incomplete from an earlier mark means that run never finished, so
				// it also gets HasErrors. For example, Compiler becomes Compiler|IsIncomplete on
				// the first call and also gains HasErrors on the second call.
				if ((flags & DependencyRecordSource.IsIncomplete) != 0 | markFailed)
					flags |= DependencyRecordSource.HasErrors;
				flags |= DependencyRecordSource.IsIncomplete;
				BitConverter.GetBytes((int)flags).CopyTo(hdr, Signature.Length + 4);
				f.Position = 0;
				f.Write(hdr, 0, hdr.Length);
			}
		}

		public FastDependencyDatabase(string fileName)
		{
			const string Signature = "XXBUILDDEPDATA\0";
			// This stays set when the read comes up short or the signature differs, so IsValid is
			// false without throwing.
			_PresentSourcesAndFlags = DependencyRecordSource.LoadFailed;

			using (var f = new FileStream(fileName, FileMode.Open, FileAccess.Read))
			{
				byte[] content = new byte[f.Length];
				if (f.Read(content, 0, content.Length) != content.Length)
					return;

				if (System.Text.Encoding.UTF8.GetString(content, 0, Signature.Length) != Signature)
					return;

				int pos = Signature.Length;
				int records = BitConverter.ToInt32(content, pos);
				// The stored flags replace LoadFailed once a header is read.
				_PresentSourcesAndFlags = (DependencyRecordSource)BitConverter.ToInt32(content, pos + 4);

				// Records of an incomplete or failed run are not loaded, since their timestamps
				// cannot be relied on.
				if ((_PresentSourcesAndFlags & (DependencyRecordSource.IsIncomplete | DependencyRecordSource.HasErrors)) != 0)
					return;

				pos += 8;
				for (int i = 0; i < records; i++)
				{
					int nameLength = BitConverter.ToInt32(content, pos);
					pos += 4;
					var name = System.Text.Encoding.UTF8.GetString(content, pos, nameLength);
					pos += nameLength;
					var binDate = BitConverter.ToInt64(content, pos);
					pos += 8;
					AddRecord(name, DateTime.FromBinary(binDate));
				}

				// Bytes left over after the counted records mean the file and its count disagree.
				if (pos != content.Length)
					throw new Exception("Mismatching length of " + fileName);
			}
		}

		public void AddRecord(string path, DateTime timestamp)
		{
			DateTime priorTS;
			// Adding the same path again with the same time does nothing. A different time keeps
			// the first value and marks the data as conflicting.
			if (_Records.TryGetValue(path, out priorTS) && priorTS != timestamp)
				_PresentSourcesAndFlags |= DependencyRecordSource.IsConflicting;
			else
				_Records[path] = timestamp;
		}

		public void AddSourceDirectory(string sourceDirectory)
		{
			AddRecord(sourceDirectory, SourceDirectoryMarker);
		}

		public void MarkInvalid()
		{
			_PresentSourcesAndFlags |= DependencyRecordSource.HasErrors;
		}

		public bool IsValid
		{
			// HasSourceDirectoryList does not affect validity.
			get { return (PresentSourcesAndFlags & (DependencyRecordSource.IsIncomplete | DependencyRecordSource.IsConflicting | DependencyRecordSource.HasErrors | DependencyRecordSource.LoadFailed)) == 0; }
		}

		public System.Collections.Generic.IEnumerable<System.Collections.Generic.KeyValuePair<string, DateTime>> AllData
		{
			get { return _Records.Where(kv => kv.Value != SourceDirectoryMarker); }
		}

		public System.Collections.Generic.IEnumerable<string> SourceDirectories
		{
			get { return _Records.Where(kv => kv.Value == SourceDirectoryMarker).Select(kv => kv.Key); }
		}

		public DependencyRecordSource PresentSourcesAndFlags { get { return _PresentSourcesAndFlags; } }
	}
}
