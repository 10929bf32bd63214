/*
 * Shows a stream's bytes as memory-view rows. GetRow makes a DataRow aligned to a row start,
 * SeekRows steps between rows and ReadData reads them through Read. Read, CommitEdit and
 * AppendData all lock the stream because each of them moves its one shared position. Each DataRow
 * keeps the words it last read, so changes are marked only when the same row object is read again.
 */
using System;
using System.IO;

namespace GardaTec.Debugging.ToolWindows
{
	/// <summary>
	/// Memory held in a stream (a captured buffer, a dump) as the rows of a memory view, addressed
	/// from 0. Edits and appended data go into the stream; words that changed since a row was last
	/// read are marked with the change highlight.
	/// </summary>
	public class MemoryStreamDataDocument : IViewDocument, IDisposable
	{
		readonly Stream _Stream;
		readonly bool _LeaveOpen;
		readonly IColorMappable _ChangeHighlight;

		public event EventHandler<FormattedRowContentsChangedEventArgs> ContentsChanged;

		public MemoryStreamDataDocument(Stream stream, bool leaveOpen, IColorMappable changeHighlight)
		{
			_Stream = stream;
			_LeaveOpen = leaveOpen;
			_ChangeHighlight = changeHighlight;
		}

		public ILayoutPass GetRow(LayoutRowRequest rq)
		{
			if (rq == null)
				throw new ArgumentNullException(nameof(rq));
			// A scroll bar anchor wins over a reference row, which wins over a relative position;
			// the relative value is clamped to 0..1 and scaled by the length, so 0.5 of a 100-byte
			// stream gives 50.
			ulong position = 0;
			if (rq.ScrollbarAnchor is VisualStudioScrollbarPosition anchor)
				position = anchor.Position;
			else if (rq.ReferenceRow is DataRow reference)
				position = reference.Position;
			else if (rq.RelativePosition.HasValue)
				position = (ulong)(Math.Max(0, Math.Min(1, rq.RelativePosition.Value)) * _Stream.Length);
			// Rounds down to a row start: with 16 bytes per row, 50 becomes 48.
			return new DataRow(this, position - position % (ulong)Math.Max(1, rq.Parameters.BytesPerRow), rq.Parameters);
		}

		/// <summary>
		/// A partly filled last row counts as a whole one: 100 bytes at 16 per row give 7 lines.
		/// </summary>
		public double GetLineCountForScrollbarModel(MemoryLayoutParameters parameters) => Math.Ceiling((double)_Stream.Length / Math.Max(1, parameters.BytesPerRow));

		/// <summary>
		/// Hex text is shown most significant byte first, so "1234" for a 2-byte word is stored as
		/// 34 12; text is accepted for 1-byte words only.
		/// </summary>
		public void CommitEdit(ILayoutPass start, int offsetInWords, string newText, bool isHex)
		{
			var row = start as DataRow ?? throw new Exception("Invalid starting position");
			int size = row.Parameters.WordSize;
			byte[] buffer = new byte[size];
			if (isHex)
			{
				if (newText.Length != size * 2)
					throw new ArgumentException($"Hex string length must be {size * 2} characters.");
				for (int i = 0; i < size; i++)
					buffer[i] = Convert.ToByte(newText.Substring((size - 1 - i) * 2, 2), 16);
			}
			else
			{
				if (newText.Length != size || size > 1)
					throw new ArgumentException("Text can only replace a single 1-byte word.");
				buffer[0] = (byte)newText[0];
			}
			// Setting Position and writing must not be split by another read or write that moves
			// the same stream.
			lock (_Stream)
			{
				_Stream.Position = (long)row.Position + (long)offsetInWords * size;
				_Stream.Write(buffer, 0, buffer.Length);
			}
			ContentsChanged?.Invoke(this, new FormattedRowContentsChangedEventArgs(false));
		}

		public void AppendData(byte[] data)
		{
			lock (_Stream)
			{
				_Stream.Seek(0, SeekOrigin.End);
				_Stream.Write(data, 0, data.Length);
			}
			ContentsChanged?.Invoke(this, new FormattedRowContentsChangedEventArgs(true));
		}

		public void Dispose()
		{
			if (!_LeaveOpen)
				_Stream.Dispose();
		}

		byte[] Read(ulong position, int size)
		{
			lock (_Stream)
			{
				// At or past the end an empty array comes back; near the end the buffer is cut to
				// what remains, so asking for 16 bytes at 96 of a 100-byte stream gives 4. A short
				// Read trims it further.
				if ((long)position >= _Stream.Length)
					return new byte[0];
				_Stream.Position = (long)position;
				byte[] buffer = new byte[Math.Min(size, _Stream.Length - (long)position)];
				int done = _Stream.Read(buffer, 0, buffer.Length);
				if (done < buffer.Length)
					Array.Resize(ref buffer, done);
				return buffer;
			}
		}

		class DataRow : ILayoutPass, IExportableRow
		{
			readonly MemoryStreamDataDocument _Owner;
			public readonly ulong Position;
			public readonly MemoryLayoutParameters Parameters;
			HexDump[] _LastWords;

			public DataRow(MemoryStreamDataDocument owner, ulong position, MemoryLayoutParameters parameters)
			{
				if (parameters.BytesPerRow == 0 || parameters.WordSize == 0)
					throw new ArgumentException("Invalid word width");
				_Owner = owner;
				Position = position;
				Parameters = parameters;
			}

			/// <summary>
			/// The row's words as they are now; the last word of the stream may be short.
			/// </summary>
			public HexDump[] ReadData()
			{
				byte[] data = _Owner.Read(Position, Parameters.BytesPerRow);
				// Rounds up so a short tail still forms a word: 10 bytes in 4-byte words give 3
				// words, the last one holding 2 bytes.
				var words = new HexDump[(data.Length + Parameters.WordSize - 1) / Parameters.WordSize];
				for (int i = 0; i < words.Length; i++)
				{
					words[i] = new HexDump(data, i * Parameters.WordSize, Math.Min(Parameters.WordSize, data.Length - i * Parameters.WordSize));
					// A word is compared only with the word at the same index from this row
					// object's previous read; on a first read, or for a word that is new, nothing
					// is highlighted.
					if (_LastWords != null && i < _LastWords.Length && _LastWords[i].HexText != words[i].HexText)
						words[i].Annotation = _Owner._ChangeHighlight;
				}
				_LastWords = words;
				return words;
			}

			/// <summary>
			/// Null past either end of the stream.
			/// </summary>
			public ILayoutPass SeekRows(int deltaRows)
			{
				// A row at 32 with 16 bytes per row and delta -3 lands at -16 and gives null;
				// Max(1, ...) still lets an empty stream have its row at 0.
				long position = (long)Position + (long)deltaRows * Parameters.BytesPerRow;
				if (position < 0 || position >= Math.Max(1, _Owner._Stream.Length))
					return null;
				return new DataRow(_Owner, (ulong)position, Parameters);
			}

			public int TryExportRange(Stream stream, int startIndex, int limitIndex)
			{
				// When fewer bytes than the range needs are left in the stream, nothing is written
				// and -1 comes back.
				byte[] data = _Owner.Read(Position + (ulong)(startIndex * Parameters.WordSize), (limitIndex - startIndex) * Parameters.WordSize);
				if (data.Length < (limitIndex - startIndex) * Parameters.WordSize)
					return -1;
				stream.Write(data, 0, data.Length);
				return data.Length;
			}

			public override string ToString() => $"0x{Position:X8}";
		}
	}
}
