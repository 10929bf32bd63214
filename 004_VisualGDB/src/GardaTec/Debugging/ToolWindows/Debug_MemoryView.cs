/*
 * Shows debuggee memory as scrollable rows for a memory view. DebugMemoryDocument turns a
 * scrollbar anchor, a reference row or a relative position into a DataRow covering BytesPerRow
 * bytes, inside an address space sized from the memory manager. After each layout pass,
 * OnLayoutPassCompleted collects rows with missing or stale data into one PendingReadOperation.
 * That operation merges overlapping or touching requests, reads each merged range once and hands
 * every row its slice through a callback. ReloadContents bumps a generation counter that marks
 * loaded rows stale, while edits are written back through the memory manager.
 * FixedDebugMemoryDocument shows a fixed byte buffer instead, with 4-byte addresses.
 */
using BSPEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using GardaTec.Debugging.ToolWindows;
using MeldeTia.Tools;
using System.IO;

namespace GardaTec.Debugging.ToolWindows
{
	public class DebugMemoryDocument : IDebugMemoryDocument, IViewDocument, IRefreshable2, IDisposable, ILayoutListener
	{
		readonly DebugSessionModel _Debugger;
		public event EventHandler<FormattedRowContentsChangedEventArgs> ContentsChanged;
		/// <summary>
		/// Bumped by ReloadContents; a DataRow whose _LoadedGeneration differs re-requests its
		/// bytes on the next layout pass.
		/// </summary>
		int _Generation;

		ulong AddressSpaceLimit
		{
			get
			{
				// The value of MaxRetries, or 4 when the memory manager is not an IPageLoader, is
				// used as a byte count: 4 gives (1 << 32) - 1 = 0xFFFFFFFF. Sizes of 8 or more
				// return ulong.MaxValue directly, because C# masks a ulong shift count to 6 bits
				// and 1UL << 64 would yield 1.
				int addressSize = (_Debugger.MemoryManager as IPageLoader)?.MaxRetries ?? 4;
				if (addressSize >= 8)
					return ulong.MaxValue;
				return (1UL << addressSize * 8) - 1;
			}
		}

		readonly IColorMappable _TokenTypeForChanges = ValueWrappers.Wrap(TokenType.SearchMatch);

		public DebugMemoryDocument(DebugSessionModel debugger)
		{
			_Debugger = debugger;
			_Debugger.DebugContextEvent += _Debugger_DebugContextEvent;
		}

		public bool UpdateOnDebuggerEvents { get; set; }

		void _Debugger_DebugContextEvent(object sender, FlagEventArgs e)
		{
			if (!UpdateOnDebuggerEvents)
				return;
			// Reloads only for Empty2 while a stop model exists, or for Cleared; other events
			// leave loaded rows as they are.
			if (e is FlagEventArgs.Empty2 && _Debugger.LastStopModel != null)
				ReloadContents();
			else if (e is FlagEventArgs.Cleared)
				ReloadContents();
		}

		public int AddressLabelLength => 2 + AddressLabelDigits;

		int AddressLabelDigits => ((_Debugger.MemoryManager as IPageLoader)?.MaxRetries ?? 4) * 2;

		/// <summary>
		/// The inner Format builds the pattern, e.g. "0x{0:X8}" for 4-byte addresses, so 0x1000
		/// prints as "0x00001000", matching AddressLabelLength of 10.
		/// </summary>
		public string FormatAddress(ulong address) =>
			string.Format(string.Format("0x{{0:X{0}}}", AddressLabelDigits), address);

		ulong AlignPositionIfNeeded(ulong address, MemoryLayoutParameters parameters)
		{
			// Returns the address unchanged, so rows built from it get equal Position and
			// UnalignedPosition.
			return address;
		}

		public ILayoutPass GetRow(LayoutRowRequest rq)
		{
			if (rq == null)
				throw new ArgumentNullException(nameof(rq));

			// Sources are tried in order: scrollbar anchor, reference row, relative position, and
			// finally address 0.
			var vsp = rq.ScrollbarAnchor as VisualStudioScrollbarPosition;
			if (vsp != null)
			{
				var pos = AlignPositionIfNeeded(vsp.Position, rq.Parameters);
				return new DataRow(this, pos, vsp.Position, rq.Parameters);
			}

			var drRef = rq.ReferenceRow as DataRow;
			if (drRef != null)
			{
				var pos2 = AlignPositionIfNeeded(drRef.UnalignedPosition, rq.Parameters);
				return new DataRow(this, pos2, drRef.UnalignedPosition, rq.Parameters);
			}

			double? scrollBarPosition = rq.RelativePosition;
			if (scrollBarPosition.HasValue)
			{
				var normPos = scrollBarPosition.Value;
				if (normPos < 0) normPos = 0;
				if (normPos > 1) normPos = 1;
				// A relative position is clamped to 0..1 and scaled: 0.5 with a 0xFFFFFFFF limit
				// gives 0x7FFFFFFF. The next check caps the result at the limit.
				var address = (ulong)(normPos * AddressSpaceLimit);
				if (address > AddressSpaceLimit)
					address = AddressSpaceLimit;
				var pos1 = AlignPositionIfNeeded(address, rq.Parameters);
				return new DataRow(this, pos1, address, rq.Parameters);
			}

			return new DataRow(this, 0UL, 0UL, rq.Parameters);
		}

		public void Dispose()
		{
			_Debugger.DebugContextEvent -= _Debugger_DebugContextEvent;
		}

		class PendingReadOperation
		{
			readonly List<RequestedRange> _Ranges = new List<RequestedRange>();
			public void EnqueueIfNeeded(DebugSessionModel debugger)
			{
				foreach (var range in _Ranges)
					range.StartReading(debugger.MemoryManager);
			}

			public void RequestRange(ulong position, int sizeInBytes, Action<ByteStream> callback)
			{
				var start = position;
				var limit = position + (ulong)sizeInBytes;

				// A request merges into the first range it overlaps or touches: [0x100,0x110)
				// followed by [0x110,0x120) becomes [0x100,0x120). A widened range is not compared
				// again with the other ranges.
				foreach (var r in _Ranges)
					if (start <= r.Limit && limit >= r.Start)
					{
						r.Start = Math.Min(start, r.Start);
						r.Limit = Math.Max(limit, r.Limit);
						if (callback != null)
							r.Callbacks.Add(new RequestedRange.RegisteredCallback(start, limit, callback));
						return;
					}

				var nr = new RequestedRange(start, limit);
				if (callback != null)
					nr.Callbacks.Add(new RequestedRange.RegisteredCallback(start, limit, callback));

				_Ranges.Add(nr);
			}

			public class RequestedRange
			{
				public ulong Start, Limit;
				public int Size => (int)(Limit - Start);
				public readonly List<RegisteredCallback> Callbacks = new List<RegisteredCallback>();
				IAsyncOperation<MemoryReadResult> _ReadingTask;

				public record struct RegisteredCallback(ulong RangeStart, ulong RangeLimit, Action<ByteStream> Callback);

				public RequestedRange(ulong start, ulong limit)
				{
					Start = start;
					Limit = limit;
				}

				public override string ToString() => $"0x{Start:x8}..0x{Limit:x8}";

				internal void StartReading(IDebugMemoryAccessor memory)
				{
					if (memory == null)
						return;

					_ReadingTask = memory.ReadMemoryAsync(new ILoadRequest.DwordAddress(Start), Size, MemoryRequestKind.Memory);
					RunningTaskExtensions.OnComplete(_ReadingTask, MemoryReadCompleted);
				}

				private void MemoryReadCompleted(MemoryReadResult res)
				{
					var buffer = res.Buffer ?? new byte[0];
					foreach (var cb in Callbacks)
					{
						// Each callback gets its part of the shared buffer, shortened on a short
						// read: range start 0x100, callback 0x110..0x120 and an 0x18-byte buffer
						// give offset 0x10 and count min(0x10, 8) = 8.
						var relativeOffset = (int)(cb.RangeStart - Start);
						if (relativeOffset < 0)
							continue;

						var count = Math.Max(0, Math.Min((int)(cb.RangeLimit - cb.RangeStart), buffer.Length - relativeOffset));
						cb.Callback?.Invoke(new ByteStream(buffer, relativeOffset, relativeOffset + count));
					}
				}
			}
		}

		public double GetLineCountForScrollbarModel(MemoryLayoutParameters parameters)
		{
			var wordSize = parameters.BytesPerRow;
			if (wordSize <= 1)
				wordSize = 1;

			// Example: a limit of 0xFFFFFFFF and 16 bytes per row give Ceiling(268435455.9375) =
			// 268435456 lines. BytesPerRow is raised to at least 1 first.
			return Math.Ceiling(AddressSpaceLimit / (double)wordSize);
		}

		public void CommitEdit(ILayoutPass start, int offsetInWords, string newText, bool isHex)
		{
			var row = start as DataRow ?? throw new Exception("Invalid starting position");
			// The edited word starts offsetInWords whole words after the row's first address.
			ulong addr = row.Position + (ulong)offsetInWords * (uint)row.Mode.WordSize;
			int size = row.Mode.WordSize;

			if (isHex)
			{
				if (newText.Length != size * 2)
					throw new ArgumentException($"Hex string length must be {size * 2} characters.");

				byte[] buffer = new byte[size];

				for (int i = 0; i < size; i++)
				{
					// Each byte is formed by two characters. 
					// For correct result we iterate over string from end to begin and move by two characters.

					string str = newText.Substring((size - 1 - i) * 2, 2);
					// The last character pair lands in buffer[0], so bytes are stored low first:
					// size 2 with "1234" gives { 0x34, 0x12 }.
					buffer[i] = Convert.ToByte(str, 16);
				}

				DoEditMemory(addr, buffer);
			}
			else
			{
				if (newText.Length != size)
					throw new ArgumentException($"Text length must be {size} characters.");
				if (size > 1)
					throw new NotImplementedException("Text-mode editing is only supported for 1-byte words.");
				
				// The character is cast to a byte, which keeps only its low 8 bits.
				DoEditMemory(addr, new byte[] { (byte)newText[0] });
			}
			// Raised at once here, and again by DoEditMemory when the write completes.
			ContentsChanged?.Invoke(this, new FormattedRowContentsChangedEventArgs(false));
		}

		private void DoEditMemory(ulong address, byte[] buffer)
		{
			RunningTaskExtensions.OnComplete(this._Debugger.MemoryManager.WriteMemoryAsync(new ILoadRequest.DwordAddress(address), buffer, MemoryRequestKind.Memory),
				(int done) =>
				{
					RaiseContentsChanged();
				});
		}

		public void AppendData(byte[] data)
		{

		}

		public void ReloadContents()
		{
			_Generation++;
			// Listeners redraw, and the next OnLayoutPassCompleted re-reads every row loaded under
			// the old generation.
			ContentsChanged?.Invoke(this, new FormattedRowContentsChangedEventArgs(false));
		}

		public void OnLayoutPassCompleted(ILayoutPass[] presentedRows)
		{
			// A fresh operation per pass, so requests from one pass are merged with each other and
			// not with earlier passes; a null row array counts as empty.
			var op = new PendingReadOperation();
			foreach (var r in (presentedRows ?? new ILayoutPass[0]))
				(r as DataRow)?.QueueReadIfNeeded(op);

			op.EnqueueIfNeeded(_Debugger);
		}

		class DataRow : ILayoutPass, IExportableRow
		{
			public DataRow(DebugMemoryDocument owner, ulong position, ulong unalignedPosition, MemoryLayoutParameters parameters)
			{
				// A zero row width is rejected here, since ReadData, SeekRows and
				// CompareAndReturnHopCount divide by it.
				if (parameters.BytesPerRow == 0)
					throw new ArgumentException("Invalid word width");
				_Owner = owner;
				Position = position;
				UnalignedPosition = unalignedPosition;
				_Parameters = parameters;

				int clippedSize = _Parameters.BytesPerRow;
				var maxPosition = _Owner.AddressSpaceLimit - Position;
				// Clips the last row at the address-space limit: limit 0xFFFFFFFF, Position
				// 0xFFFFFFF8 and 16 bytes per row give maxPosition 7 and 8 bytes.
				if (maxPosition < 0x3FFFFFFF)
					clippedSize = Math.Min(clippedSize, (int)maxPosition + 1);
				_ClippedSizeInBytes = clippedSize;
			}

			public override string ToString() => AddressText;

			public string AddressText => _Owner.FormatAddress(Position);

			public MemoryLayoutParameters Mode => _Parameters;

			public double ScrollBarPosition => UnalignedPosition / (double)_Owner.AddressSpaceLimit;

			readonly DebugMemoryDocument _Owner;
			public readonly ulong Position, UnalignedPosition;
			readonly MemoryLayoutParameters _Parameters;
			readonly int _ClippedSizeInBytes;

			HexDump[] _LoadedElements;

			int _LoadedGeneration;

			//This is a reference to the loaded window of source memory.
			ByteStream _LoadedData;

			public HexDump[] ReadData()
			{
				if (_LoadedElements != null)
					return _LoadedElements;
				// Until data arrives, placeholder '.' words are returned, one per started word (8
				// clipped bytes with 4-byte words give 2). This array is not cached.
				var count = (_ClippedSizeInBytes + _Parameters.WordSize - 1) / _Parameters.WordSize;
				var result = new HexDump[count];
				for (int i = 0; i < count; i++)
					result[i] = new HexDump('.', _Parameters.WordSize);
				return result;
			}

			public ILayoutPass SeekRows(int deltaRows)
			{
				var element = (uint)_Parameters.BytesPerRow;
				if (element == 0) // no word selected
					return null;

				var limit = _Owner.AddressSpaceLimit;
				if (this.Position > limit)
					return null;
				// Rows available before and after this one; with Position 0x20 and 16 bytes per
				// row, moving by -3 returns null.
				var maxElementsBefore = this.Position / element;
				var maxElementsAfter = (limit - this.Position) / element;
				if (deltaRows < 0 && maxElementsBefore < int.MaxValue && -deltaRows > (int)maxElementsBefore)
					return null;
				if (deltaRows > 0 && maxElementsAfter < int.MaxValue && deltaRows > (int)maxElementsAfter)
					return null;
				// A negative delta sign-extends into ulong, and the unchecked wrap-around makes
				// the addition act as a subtraction.
				var newPosition = this.Position + (ulong)deltaRows * element;
				if (newPosition < 0 || newPosition > _Owner.AddressSpaceLimit)
					return null;

				return new DataRow(_Owner, newPosition, UnalignedPosition + (ulong)deltaRows * element, _Parameters);
			}

			public int? CompareAndReturnHopCount(ILayoutPass right)
			{
				if (right is DataRow right1)
				{
					// Signed distance in rows, saturated to the int range before the divisibility
					// test: 0x140 against 0x100 with 16 bytes per row gives 4, and a gap that is
					// not a whole number of rows gives null.
					var diff = (long)(this.Position - right1.Position);
					var hops = diff / this._Parameters.BytesPerRow;
					if (hops > int.MaxValue)
						return int.MaxValue;
					else if (hops < int.MinValue)
						return int.MinValue;
					else if (diff % this._Parameters.BytesPerRow != 0)
						return null;
					else
						return (int)hops;
				}
				return null;
			}

			//Loads the source memory contents and enqueues the request.
			internal void QueueReadIfNeeded(PendingReadOperation operation)
			{
				// Skipped only when data exists and belongs to the current generation.
				if (_LoadedElements != null && _LoadedGeneration == _Owner._Generation)
					return;
				operation.RequestRange(Position, _ClippedSizeInBytes, MemoryReadCompleted);
			}

			private void MemoryReadCompleted(ByteStream reader)
			{
				var buffer = reader.Buffer ?? new byte[0];
				var wordCount = (_ClippedSizeInBytes + _Parameters.WordSize - 1) / _Parameters.WordSize;
				// Words at least partly covered by the reader. With 16 clipped bytes, 4-byte words
				// and a 6-byte reader, words 0 and 1 are built and words 2 and 3 become 'X'.
				var loadedBytes = (reader.Length + _Parameters.WordSize - 1) / _Parameters.WordSize;
				var newWords = new HexDump[wordCount];

				for (int i = 0; i < loadedBytes; i++)
				{
					newWords[i] = new HexDump(buffer, reader.Start + i * _Parameters.WordSize, _Parameters.WordSize, null);
					// A word whose hex text differs from the previous load is annotated with the
					// change token so the view can highlight it.
					if (_LoadedElements != null && _LoadedElements.TryGet(i).HexText != newWords[i].HexText)
						newWords[i].Annotation = _Owner._TokenTypeForChanges;
				}

				for (int i = loadedBytes; i < wordCount; i++)
					newWords[i] = new HexDump('X', _Parameters.WordSize);

				_LoadedElements = newWords;
				_LoadedGeneration = _Owner._Generation;
				// The reader is kept so TryExportRange can copy raw bytes later.
				_LoadedData = reader;
				_Owner.RaiseContentsChanged();
			}

			public ulong? GetAddress(int elementIndex, bool afterElement)
			{
				// Example: Position plus element 3 of 4-byte words gives Position + 12, or
				// Position + 16 with afterElement.
				ulong newAddress = Position + (uint)(elementIndex * _Parameters.WordSize);
				if (afterElement)
					newAddress += (uint)_Parameters.WordSize;

				return newAddress;
			}

			public int TryExportRange(Stream stream, int startIndex, int limitIndex)
			{
				// Returns -1 when nothing is loaded or the range passes the loaded bytes;
				// otherwise word indexes 1..3 with 4-byte words write 8 bytes from offset 4 and
				// return 8.
				if (_LoadedData.Buffer == null)
					return -1;
				var start = startIndex * _Parameters.WordSize;
				var limit = limitIndex * _Parameters.WordSize;
				if (limit > _LoadedData.Length)
					return -1;
				stream.Write(_LoadedData.Buffer, _LoadedData.Start + start, limit - start);
				return limit - start;
			}

			public ILayoutPass SubstituteFirstRow()
			{
				if (Position <= 0)
					return null;

				// A row starting less than one row past 0, e.g. Position 8 with 16 bytes per row,
				// is replaced by a row at 0; any other row gives null.
				if (Position < (ulong)Mode.BytesPerRow)
					return new DataRow(_Owner, 0, 0, _Parameters);

				return null;
			}

		}

		private void RaiseContentsChanged() => ContentsChanged?.Invoke(this, new FormattedRowContentsChangedEventArgs(false));
	}

	public class FixedDebugMemoryDocument : MemoryStreamDataDocument, IDebugMemoryDocument, IViewDocument, IRefreshable2, IDisposable
	{
		int AddressSizeInBytes = 4;

		public bool UpdateOnDebuggerEvents { get; set; }

		/// <summary>
		/// The buffer's bytes are wrapped in a MemoryStream handed to the base document, with the
		/// same change-highlight token as DebugMemoryDocument.
		/// </summary>
		public FixedDebugMemoryDocument(KeyValueSyntaxTreeStructures.BinaryValue buffer) : base(new MemoryStream(buffer.Bytes), false, ValueWrappers.Wrap(TokenType.SearchMatch))
		{
		}

		/// <summary>
		/// Fixed at 4 bytes, so addresses print as 8 hex digits.
		/// </summary>
		int AddressLabelDigits => AddressSizeInBytes * 2;

		public string FormatAddress(ulong address) =>
			string.Format(string.Format("0x{{0:X{0}}}", AddressLabelDigits), address);

		/// <summary>
		/// Does nothing; this document has no generation counter or debugger subscription to
		/// refresh.
		/// </summary>
		public void ReloadContents()
		{
		}
	}
}
