/*
 * Runs an external coverage server process and feeds it gcov counter data read from a target's
 * memory through a shared memory block. The constructor creates the block and two named
 * semaphores, starts the server with their names, and waits for it to publish a header. It then
 * copies each module's info block into the block, patching relocations and reserving counter
 * space. CollectCoverage reads every counter segment through the caller's IMemoryReader and copies
 * changed bytes into the block. It then writes a request listing the changed files, signals the
 * server and waits for its reply. Offsets are kept in the server's numbering and translated with
 * P, and Dispose stops the server through the same request area.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.ComponentModel;
using System.Runtime.InteropServices;
using MeldeTia.Tools;
using System.Linq;
using System.Text;

public class CoverageSession : IDisposable
{
	/// <summary>
	/// Compared against ServerHeader.Version after startup; any other value aborts construction.
	/// </summary>
	const int ExpectedServerVersion = 1;

	/// <summary>
	/// Writes a request at _infoOffset followed directly by each file's Index as a 4-byte int. The
	/// constructor sized the block for 4 bytes per contributing module, so the list fits. Flags
	/// stays 0 here; Dispose sets it to 1.
	/// </summary>
	private void UpdateMemory(CoverageFile[] records)
	{
		int rqSize = _infoOffset + Marshal.SizeOf(typeof(ServerRequest));

		ServerRequest request = new ServerRequest()
		{
			Flags = 0,
			FileCount = records.Length,
			DataOffset = rqSize
		};

		byte[] data = records.SelectMany(r => BitConverter.GetBytes(r.Index)).ToArray();

		Marshal.StructureToPtr(request, P(_infoOffset), false);
		Marshal.Copy(data, 0, P(request.DataOffset), data.Length);
	}

	Process _server;

	/// <summary>
	/// False both when no process object exists and after the process has exited.
	/// </summary>
	public bool IsRunning => _server?.HasExited == false;

	public interface IMemoryReader
	{
		void ReadMemory(ulong address, byte[] data, int offset, int length);
	}

	public struct CoverageTiming
	{
		public TimeSpan RunTime, ServerTime;
	}

	public interface IBulkMemoryReader : IMemoryReader
	{
		void ReadBlocks(ReadRequest[] groups, int timeout);
	}

	/// <summary>
	/// Returns info only for files whose counters changed since the previous call, or for all files
	/// when forceFullRead is set; an empty array means the server was not asked for anything.
	/// timing.RunTime covers reading target memory and ServerTime the server round trip.
	/// </summary>
	public CoverageFileInfo[] CollectCoverage(IMemoryReader callback, bool forceFullRead, out CoverageTiming timing)
	{
		timing = default(CoverageTiming);
		DateTime t0 = DateTime.Now;
		// Return sets Dirty again for any file whose segment bytes differ from the stored
		// baseline.
		foreach (var w in _Windows)
			w.Dirty = false;

		IBulkMemoryReader threadedCallback = callback as IBulkMemoryReader;
		if (threadedCallback != null)
		{
			ReadRequest[] groups = new ReadRequest[_groups.Length];
			long totalSize = 0;
			for (int i = 0; i < groups.Length; i++)
			{
				CounterSegment srcGroup = _groups[i];
				totalSize += srcGroup.Size;
				groups[i] = new ReadRequest() { Address = srcGroup.Address, Buffer = new byte[srcGroup.Size], Count = srcGroup.Size };
			}
			// Bulk readers get every segment in one call, with the same timeout used for server
			// replies.
			threadedCallback.ReadBlocks(groups, _settings.ShutdownTimeout);

			for (int i = 0; i < groups.Length; i++)
			{
				CounterSegment srcGroup = _groups[i];
				Return(srcGroup, groups[i].Buffer, 0, forceFullRead);
			}
		}
		else if (_settings.MaxBlockSize == 0)
		{
			//Read all memory at once
			foreach (var g in _groups)
			{
				byte[] data = new byte[g.Size];
				callback.ReadMemory(g.Address, data, 0, data.Length);
				Return(g, data, 0, forceFullRead);
			}
		}
		else
		{
			CoverageBatch cachedLayout = null;
			long groupBytes = 0;

			// Segments arrive sorted by address, so a batch only grows forward and each read
			// covers one contiguous range including any gaps.
			foreach (var srcGroup in _groups)
			{
				if (srcGroup.Size == 0)
					continue;

				if (cachedLayout?.TryExtend(srcGroup, _settings) != true)
				{
					if (cachedLayout != null)
						groupBytes += cachedLayout.Length;
					Complete(callback, cachedLayout, forceFullRead);
					cachedLayout = new CoverageBatch(srcGroup);
				}
			}

			// Flushes the last open batch; Complete ignores null when there were no non-empty
			// segments.
			Complete(callback, cachedLayout, forceFullRead);
		}

		timing.RunTime = DateTime.Now - t0;

		CoverageFile[] filesToUpdate = _Windows.Where(e => e.Dirty || forceFullRead).ToArray();
		if (filesToUpdate.Length > 0)
		{
			foreach (var w in filesToUpdate)
				if (File.Exists(w.Path))
					File.Delete(w.Path);

			t0 = DateTime.Now;
			UpdateMemory(filesToUpdate);
			_requestEvent.Release();
			// The server signals the receive semaphore when it is done; without a reply in
			// ShutdownTimeout milliseconds the call fails instead of returning info.
			if (!_receiveEvent.WaitOne(_settings.ShutdownTimeout))
				throw new TimeoutException("Coverage server failed to update the coverage data");

			timing.ServerTime = DateTime.Now - t0;
		}

		return filesToUpdate.ArraySelect(w => w.fileInfo);
	}

	/// <summary>
	/// Compares the segment with its last copy, and unchanged bytes are skipped unless
	/// forceFullRead is set. The first read always counts as changed, since Baseline starts null.
	/// </summary>
	private void Return(CounterSegment r, byte[] data, int offset, bool forceFullRead)
	{
		if (r.Baseline != null && !forceFullRead)
		{
			bool isSame = true;
			for (int i = 0; i < r.Size; i++)
				if (r.Baseline[i] != data[offset + i])
				{
					isSame = false;
					break;
				}

			if (isSame)
				return;
		}

		if (r.Baseline == null)
			r.Baseline = new byte[r.Size];

		for (int i = 0; i < r.Size; i++)
			r.Baseline[i] = data[offset + i];

		r.File.Dirty = true;
		// r.Offset is in server numbering; P turns it into a pointer into the local mapping.
		Marshal.Copy(data, offset, P(r.Offset), r.Size);
	}

	/// <summary>
	/// One memory read covers the whole batch, and each segment is then sliced out at its distance
	/// from StartAddress; a segment at StartAddress+0x40 starts at buffer index 64.
	/// </summary>
	private void Complete(IMemoryReader callback, CoverageBatch cachedLayout, bool forceFullRead)
	{
		if (cachedLayout == null)
			return;

		byte[] buffer = new byte[cachedLayout.Length];
		callback.ReadMemory(cachedLayout.StartAddress, buffer, 0, buffer.Length);

		foreach (var g in cachedLayout.Segments)
			Return(g, buffer, (int)(g.Address - cachedLayout.StartAddress), forceFullRead);
	}

	/// <summary>
	/// Rounds up to a multiple of 8: 13 becomes 16, and 16 stays 16.
	/// </summary>
	static int RoundToAlignment(int i)
	{
		const int alignment = 8;
		return (i + alignment - 1) & ~(alignment - 1);
	}

	public CoverageSession(string path, ModuleSet model, CoverageOptions settings)
	{
		_settings = settings;
		var guid = Guid.NewGuid();
		string guidString = guid.ToString();

		string mapName = "LiveCoverageMap_" + guidString;
		string requestName = "LiveCoverageIn_" + guidString;
		string receiveName = "LiveCoverageOut_" + guidString;

		int totalInfoSize = 0, totalRelocationSize = 0;
		var contributingModules = model.Modules.ArrayWhere(m => m.HasCoverage);
		foreach (var m in contributingModules)
		{
			totalInfoSize += m.SourceInfo.Length;
			totalRelocationSize += m.Symbols.Where(s => !s.HostSymbol).Sum(s => s.ObjectSize);
		}

		_headerOffset = Marshal.SizeOf(typeof(ServerHeader));
		// Layout after the header is the request, the 4-byte file index list, the info blocks
		// padded to 8 bytes, and then the counters. The sum of non-host symbol sizes bounds what
		// CounterAllocator may hand out.
		int fullSize = RoundToAlignment(totalInfoSize) + totalRelocationSize + _headerOffset + Marshal.SizeOf(typeof(ServerRequest)) + contributingModules.Length * 4;

		_block = new SharedMemoryBlock(mapName, fullSize, true);

		_requestEvent = new Semaphore(0, int.MaxValue, requestName);
		_receiveEvent = new Semaphore(0, int.MaxValue, receiveName);


		_server = new Process()
		{
			StartInfo = new ProcessStartInfo()
			{
				FileName = path,
				Arguments = mapName + " " + requestName + " " + receiveName,
				UseShellExecute = false,
				CreateNoWindow = true,
			}
		};


		try
		{
			_server.Start();
		}
		catch (Win32Exception e)
		{
			throw new Exception("Missing " + _server.StartInfo.FileName, e);
		}
		_serverProcessCleanup = JobObject.Create(true, new Process[] { _server });

		// WaitAny returns 0 only when the server signals readiness; index 1 (process exit) or a
		// timeout both abort.
		if (WaitHandle.WaitAny(new WaitHandle[] { _receiveEvent, ProcessExtensions.ToWaitHandle(_server) }, _settings.InitializeTimeout) != 0)
			throw new Exception("Coverage server failed to initialize correctly");

		var serverBlock = (ServerHeader)Marshal.PtrToStructure(_block.Data, typeof(ServerHeader));
		if (serverBlock.Version != ExpectedServerVersion)
			throw new Exception("Unexpected coverage server version: " + serverBlock.Version);

		if (serverBlock.BaseOffset == 0)
			throw new Exception("Coverage server block is corrupt");

		_baseOffset = serverBlock.BaseOffset;

		_Windows = LoadModules(serverBlock, contributingModules, totalInfoSize, totalRelocationSize, out _infoOffset);
		// Sorted by address so CollectCoverage can merge neighbouring segments into batches.
		_groups = _Windows.SelectMany(w => w.Segments).OrderBy(d => d.Address).ToArray();
	}

	/// <summary>
	/// Server offsets are counted from BaseOffset; with BaseOffset 0x1000, P(0x1010) points 0x10
	/// bytes into the block.
	/// </summary>
	IntPtr P(int offset)
	{
		return _block.Offset(offset - _baseOffset);
	}

	/// <summary>
	/// Returns the kept files in module order and sets localOffset to the server offset of the
	/// request area, right after the header. Info blocks are gathered into one list and copied in a
	/// single pass after the size checks.
	/// </summary>
	private CoverageFile[] LoadModules(ServerHeader serverBlock, CoverageModule[] modules, int infoSize, int relocationSize, out int localOffset)
	{
		// Symbols[0] holds the server's address for __gcov_merge_add; zero means the server did
		// not provide it.
		int relativeLocalIP = serverBlock.Symbols[0];
		if (relativeLocalIP == 0)
			throw new Exception("Missing __gcov_merge_add");

		Dictionary<string, int> hostSymbols = new Dictionary<string, int>();
		hostSymbols["__gcov_merge_add"] = relativeLocalIP;

		localOffset = serverBlock.BaseOffset + _headerOffset;

		int moduleInfoOffset = localOffset + Marshal.SizeOf(typeof(ServerRequest));
		List<byte> contents = new List<byte>();
		List<CoverageFile> windows = new List<CoverageFile>();

		int fullOffset = moduleInfoOffset + modules.Length * 4;

		// Counters start right after the info blocks, rounded up to 8 bytes.
		CounterAllocator allocator = new CounterAllocator(RoundToAlignment(fullOffset + infoSize));

		foreach (var m in modules)
		{
			string srcPath = m.SourceFilePath;
			if (srcPath == null || !Path.IsPathRooted(srcPath))		//Relative paths correspond to extra files, i.e. text files that are linked into executable. We can't read coverage for these.
			{
				infoSize -= m.SourceInfo.Length;
				continue;
			}

			// Index is the server offset of this file's info block, used by relocations and sent
			// in requests; fileIndex is its position among the kept files.
			CoverageFile entry = new CoverageFile(Path.GetFullPath(srcPath), fullOffset + contents.Count, windows.Count);
			CopyBlock(m, contents, entry, hostSymbols, allocator);
			windows.Add(entry);
		}

		// Skipped modules are taken out of infoSize, so only the copied blocks are checked here.
		if (contents.Count != infoSize)
			throw new Exception(string.Format("Unexpected info block size: {0} instead of {1}", contents.Count, infoSize));

		// Allocations must not exceed the total object size of non-host symbols computed in the
		// constructor.
		if (allocator.Allocated > relocationSize)
			throw new Exception(string.Format("Unexpected counter block size: {0} instead of {1}", allocator.Allocated, relocationSize));

		Marshal.Copy(contents.ToArray(), 0, P(fullOffset), contents.Count);
		return windows.ToArray();
	}

	/// <summary>
	/// Works on a copy, so the module's SourceInfo stays unpatched. Each relocation reads a 32-bit
	/// value at its position and writes the resolved value back in its place.
	/// </summary>
	private void CopyBlock(CoverageModule block, List<byte> b, CoverageFile e, Dictionary<string, int> hostSymbols, CounterAllocator allocator)
	{
		byte[] text = (byte[])block.SourceInfo.Clone();
		foreach (var rel in block.RelocationData)
		{
			int offset = BitConverter.ToInt32(text, (int)rel.OffsetInInfoBlock);
			int val;
			switch (rel.Type)
			{
				case CoverageModule.RelocationKind.FileRelative:
					// A file-relative value is an offset within this file's info block; adding the
					// block's server offset makes it absolute.
					val = e.Index + offset;
					break;
				case CoverageModule.RelocationKind.HostSymbol:
					// For this kind, the stored value is an index into the module's symbol table.
					var sym = block.Symbols[offset];
					if (sym.HostSymbol)
					{
						if (hostSymbols.TryGetValue(sym.Name, out int addr))
							val = addr;
						else
							throw new Exception("Unresolved host symbol: " + sym.Name);
					}
					else
						val = allocator.Allocate(e, sym.RelocMask, sym.ObjectSize);

					break;
				default:
					throw new Exception("Unsupported coverage relocation type:" + (int)rel.Type);
			}
			BitConverter.GetBytes(val).CopyTo(text, (int)rel.OffsetInInfoBlock);
		}
		b.AddRange(text);
	}

	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
	struct ServerHeader
	{
		public int BaseOffset;
		public int Version;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 14)]
		public int[] Reserved;

		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1008)]
		public int[] Symbols;
	}

	public struct ReadRequest
	{
		public ulong Address;
		public byte[] Buffer;
		public int Size;
		public int Count;
		public int Reserved;
	}

	struct ServerRequest
	{
		public uint Flags;
		public int FileCount;
		public int DataOffset;
	}

	class CounterSegment
	{
		public CoverageFile File;
		public readonly int Offset, Size;
		public readonly ulong Address;
		public byte[] Baseline;
		public CounterSegment(CoverageFile file, int offset, int size, ulong address)
		{
			File = file;
			Offset = offset;
			Size = size;
			Address = address;

			// Segments with address 0 get space in the block but are never read from the target.
			if (address != 0)
				file.Segments.Add(this);
		}

		public override string ToString()
		{
			return string.Format("0x{0:x8}, {1} => 0x{2:x8}", Address, Size, Offset);
		}
	}

	/// <summary>
	/// Groups address-sorted segments into one contiguous read; Length spans from StartAddress to
	/// the furthest segment end, gaps included.
	/// </summary>
	class CoverageBatch
	{
		public readonly ulong StartAddress;
		int _groupBytes;
		int _gapBytes;

		public int Length
		{
			get => _groupBytes;
			private set => _groupBytes = value;
		}

		ulong EndAddress => StartAddress + (uint)Length;
		public IEnumerable<CounterSegment> Segments => _groups;

		private List<CounterSegment> _groups = new List<CounterSegment>();

		public CoverageBatch(CounterSegment r)
		{
			StartAddress = r.Address;
			Length = r.Size;
			_groups.Add(r);
		}

		/// <summary>
		/// Refuses once the batch is past MaxBlockSize, or when accumulated gaps exceed
		/// MaxGapPercent of the current length. For example, with Length 100, a 16-byte segment 20
		/// bytes past the end gives 20%; with a limit of 25 it is accepted and Length becomes 136.
		/// </summary>
		public bool TryExtend(CounterSegment r, CoverageOptions settings)
		{
			if (Length > settings.MaxBlockSize)
				return false;
			var newGapBytes = _gapBytes;
			if (r.Address > EndAddress)
				newGapBytes += (int)(r.Address - EndAddress);

			// Overlapping or contained segments add no gap and may leave the length unchanged.
			ulong endOfNewGroup = r.Address + (uint)r.Size;
			int newSize = Length;
			if (endOfNewGroup > EndAddress)
				newSize = (int)(endOfNewGroup - StartAddress);

			if (newGapBytes * 100L / Length > settings.MaxGapPercent)
				return false;

			_gapBytes = newGapBytes;
			Length = newSize;
			_groups.Add(r);
			return true;
		}
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct CoverageOptions
	{
		public int InitializeTimeout, ShutdownTimeout, MaxBlockSize, MaxGapPercent;
	}

	/// <summary>
	/// Hands out consecutive server offsets: the first call returns the start value, and the next
	/// returns the start plus that length.
	/// </summary>
	class CounterAllocator
	{
		private int _baseAddress;
		private int _size;

		public int Allocated
		{
			get { return _size; }
			private set { _size = value; }
		}

		private List<CounterSegment> _allocations = new List<CounterSegment>();

		public CounterAllocator(int start)
		{
			_baseAddress = start;
		}

		public int Allocate(CoverageFile window, ulong startAddress, int length)
		{
			int ptr = _baseAddress;
			_allocations.Add(new CounterSegment(window, ptr, length, startAddress));
			_baseAddress += length;
			Allocated += length;
			return ptr;
		}

		public CounterSegment[] GetMappedSegments()
		{
			return _allocations.ArrayWhere(r => r.Address != 0);
		}
	}

	class CoverageFile
	{
		public readonly int Index;
		public bool Dirty;
		public readonly CoverageFileInfo fileInfo;

		public string Path => fileInfo.Path;
		public override string ToString()
		{
			return Path;
		}

		public List<CounterSegment> Segments = new List<CounterSegment>();
		public CoverageFile(string path, int index, int fileIndex)
		{
			fileInfo = new CoverageFileInfo() { Path = path, Index = fileIndex };
			Index = index;
		}
	}

	readonly SharedMemoryBlock _block;
	readonly CoverageFile[] _Windows;
	readonly CounterSegment[] _groups;
	readonly int _baseOffset;
	readonly Semaphore _requestEvent;
	readonly Semaphore _receiveEvent;
	readonly int _infoOffset, _headerOffset;
	readonly CoverageOptions _settings;
	readonly IDisposable _serverProcessCleanup;


	#region IDisposable Members

	/// <summary>
	/// Sets Flags in the request area to 1, signals the server, and waits up to ShutdownTimeout for
	/// it to exit before releasing the block and handles.
	/// </summary>
	public void Dispose()
	{
		Marshal.WriteInt32(_block.Data, _headerOffset, 1);
		_requestEvent.Release();
		_server.WaitForExit(_settings.ShutdownTimeout);

		_block.Dispose();
		_serverProcessCleanup.Dispose();
		_requestEvent.Dispose();
		_receiveEvent.Dispose();
		_server.Dispose();
	}

	#endregion

}
