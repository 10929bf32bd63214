/*
 * Writes byte patches into a target's FLASH memory over a GDB session by loading a small patcher
 * program into target RAM and driving it. The constructor links the patcher image at a chosen
 * address and sizes its data buffer to the memory that is actually readable. Patch maps request
 * addresses through the aliases, splits each request into spans inside cached pages, and hands
 * them to PatchPages. PatchPages saves registers and the RAM work area, writes the image, builds
 * erase and program requests, runs them either one by one through GDB function calls or through a
 * shared ring buffer, and restores the saved state in a finally block. Page contents stay cached
 * in PageBuffer objects between calls, and requests can also be queued under a lock and flushed
 * later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BSPEngine;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Debugging;

public class FlashPatchCommand
{
	private readonly GdbSession2 _Debugger;
	private readonly bool _IsAsyncPatcher;
	/// <summary>
	/// Sorted by start address so that Patch can walk aliases and sorted requests together in one
	/// forward pass.
	/// </summary>
	private readonly BSPEngine.FLASHAlias[] _Aliases;
	private readonly TargetRunState _Injector;
	private readonly IPatchableFLASHMemory _PatchableMemory;
	public readonly byte[] BreakpointInstruction;
	/// <summary>
	/// Result of linking the patcher; the constructor may shrink its BufferOffset after probing
	/// which target memory can be read.
	/// </summary>
	private PatcherImage _PatcherLoaderInfo;

	/// <summary>
	/// One entry per FLASH page of every bank, kept for the object's lifetime so that original and
	/// last written contents carry over between Patch calls.
	/// </summary>
	private List<PageBuffer> _CachedPages = new List<PageBuffer>();
	/// <summary>
	/// Guarded by locking the list itself in HasPendingRequests, Enqueue and FlushPending.
	/// </summary>
	private List<PatchRequest> _PendingRequests = new List<PatchRequest>();

	public FlashPatchCommand(
		GdbSession2 debugger,
		string baseDirectory,
		FLASHPatcherSettings patcherSettings,
		IPatchableFLASHMemory patchableMemory,
		bool isAsyncPatcher,
		TargetRunState injector,
		ulong? lastBackedUpAddress = null)
	{
		_Debugger = debugger;
		_IsAsyncPatcher = isAsyncPatcher;
		_Aliases = patchableMemory.Aliases.EnsureNotNull().OrderBy(a => a.Address).ToArray();

		_Injector = injector;
		_PatchableMemory = patchableMemory;
		BreakpointInstruction = patchableMemory.BreakpointInstruction;

		foreach (var bank in patchableMemory.Banks.EnsureNotNull())
			foreach (var page in bank.Pages)
				_CachedPages.Add(new PageBuffer(bank.ID, page));
		// Patch advances a single page index forward only, so the pages must be in ascending
		// address order.
		_CachedPages.Sort((a, b) => a.Page.Start.CompareTo(b.Page.Start));

		uint maxBufferSize;
		if (isAsyncPatcher)
			maxBufferSize = (uint)AppHost.ActionRunner.Settings.Embedded.FLASHPatcher.AsyncBufferSize;
		else
		{
			maxBufferSize = (uint)AppHost.ActionRunner.Settings.Embedded.FLASHPatcher.SyncBufferSize;
			// Min needs at least one page; an empty page list throws here.
			uint minEraseInterval = _CachedPages.Min(p => p.Page.Size);
			
			// Example: a 4096-byte sync buffer with a smallest page of 2048 bytes becomes 2048; a
			// smallest page of 512 bytes is below 0x400 and leaves the buffer at 4096.
			if (minEraseInterval >= 0x400 && minEraseInterval < maxBufferSize)
				maxBufferSize = minEraseInterval;
		}

		if (patcherSettings == null)
			patcherSettings = new FLASHPatcherSettings();

		// Null makes Link keep the section addresses stored in the patcher ELF.
		ulong? placementAddress = null;
		var loader = PatcherLoader.Load(baseDirectory, patchableMemory.PatcherModule);

		if (patcherSettings.Placement == FLASHPatcherPlacement.Explicit)
			placementAddress = patcherSettings.ExplicitAddress;
		else if (patcherSettings.Placement == FLASHPatcherPlacement.StartOfRAM && lastBackedUpAddress != null)
		{
			// Bytes between the start of RAM and lastBackedUpAddress, the space the patcher and
			// its buffer must share.
			var availableRAM = lastBackedUpAddress.Value - patchableMemory.RAMLayout.Start;

			if (loader.TotalSize + 0x80 > availableRAM)
				throw new Exception($"FLASH patcher for {patchableMemory.UserFriendlyName} ({loader.TotalSize} bytes) cannot fit into RAM at 0x{patchableMemory.RAMLayout.Start:x8}..0x{lastBackedUpAddress.Value:x8}");

			// Example: RAM at 0x20000000, lastBackedUpAddress 0x20002000 gives 0x2000 bytes; a
			// 0x800-byte patcher leaves 0x1800, so a 0x1000 buffer is kept and the patcher is
			// placed at 0x20002000 - 0x800 - 0x1000 = 0x20000800, rounded down to 16 bytes.
			var genuinePatcherSizeAvailable = availableRAM - loader.TotalSize;
			var maxBufferAvailable = Math.Min(genuinePatcherSizeAvailable, maxBufferSize);
			maxBufferSize = (uint)maxBufferAvailable;

			placementAddress = (lastBackedUpAddress.Value - loader.TotalSize - maxBufferAvailable) & 0xFFFFFFF0UL;
		}

		// Link sets BufferOffset to maxBufferSize, so the buffer occupies
		// StackAddress..StackAddress + maxBufferSize.
		_PatcherLoaderInfo = loader.Link(maxBufferSize, placementAddress);
		if (patcherSettings.Placement != FLASHPatcherPlacement.StartOfRAM)
		{
			// Probes the last pointer-sized word below the buffer end; if it reads, the whole work
			// area is assumed to exist and nothing is changed.
			if (!_Debugger.TryReadMemory(_PatcherLoaderInfo.EndAddress - (uint)_Debugger.PrimitiveTypes.PointerSize, true))
			{
				// Binary search over 1 KB boundaries between the load address and the unreadable
				// end for the highest boundary whose preceding word still reads. Example:
				// 0x20000000..0x20005000 first tests 0x20002800 and moves one bound there, until
				// the two bounds are less than 2048 bytes apart.
				var suitableAddress = _PatcherLoaderInfo.LoadAddress & 0xFFFFFC00UL;
				var badAddress = (_PatcherLoaderInfo.EndAddress & 0xFFFFFC00UL);
			
				while (badAddress - suitableAddress >= 2048)
				{
					ulong testAddr = ((suitableAddress + badAddress) / 2) & 0xFFFFFC00UL;
					if (_Debugger.TryReadMemory(testAddr - (uint)_Debugger.PrimitiveTypes.PointerSize, true))
						suitableAddress = testAddr;
					else
						badAddress = testAddr;
				}

				// The readable limit must lie above the stack address, where the buffer begins;
				// otherwise no buffer space is left.
				if (suitableAddress < _PatcherLoaderInfo.StackAddress)
					throw new Exception($"FLASH patcher does not fit into the device memory (0x{_PatcherLoaderInfo.LoadAddress:x8}..0x{suitableAddress:x8})");

				// Shrinks the buffer so that EndAddress equals the highest readable boundary
				// found.
				_PatcherLoaderInfo.BufferOffset = (uint)(suitableAddress - _PatcherLoaderInfo.StackAddress);
			}
		}
	}

	/// <summary>
	/// Runs the requests at once through Patch with no progress reporter, rather than adding them
	/// to _PendingRequests.
	/// </summary>
	public void QueueRequests(params PatchRequest[] requests)
	{
		Patch(requests, null);
	}

	void Patch(IEnumerable<PatchRequest> requests, ILoadProgressReporter progressReporter = null)
	{
		PatchRequest[] sortedRequests = requests.EnsureNotNull().OrderBy(r => r.Address).ToArray();

		// Both the requests and the aliases are sorted by address, so each request only needs to
		// skip aliases ending at or before it.
		if(!_Aliases.IsNullOrEmpty())
		{
			int currentAlias = 0;
			bool hadChanges = false;

			int i = 0;
			while(currentAlias < _Aliases.Length && i < sortedRequests.Length)
			{
				while(currentAlias < _Aliases.Length && sortedRequests[i].Address >= _Aliases[currentAlias].EndAddress)
					currentAlias++;
				if(currentAlias < _Aliases.Length && _Aliases[currentAlias].TryMapAddress(sortedRequests[i].Address, out var mappedAddress))
				{
					sortedRequests[i].Address = mappedAddress;
					hadChanges = true;
				}
				i++;
			}

			// Mapping moves addresses into another range, which can break the order that the page
			// walk below relies on.
			if(hadChanges)
				sortedRequests = sortedRequests.OrderBy(r => r.Address).ToArray();
		}

		var fullRequests = new List<PatchSpan>();

		int pageIndex = 0;
		// The same group objects are used again to complete the requests, so spans recorded here
		// decide what each caller is told.
		var requestGroups = sortedRequests.ArraySelect(r => new PatchRequestGroup(r));

		foreach (var group in requestGroups)
		{
			var fp = group.Request;
			// Skips pages ending before the request; an address equal to a page's EndAddress stops
			// here and is then handled by the split path, whose inner loop advances with >=.
			for (; (pageIndex < _CachedPages.Count) && (fp.Address > _CachedPages[pageIndex].EndAddress); pageIndex++) ;
			
			// Requests that fall before the current page or past the last page get no spans and
			// are later completed with FlashPageNotFoundException.
			if (pageIndex < _CachedPages.Count && fp.Address >= _CachedPages[pageIndex].Page.Start)
			{
				if (fp.Address + (uint)fp.Length > _CachedPages[pageIndex].EndAddress)
				{
					//The page does not fit into this FLASH page. Split it into parts.
					var splitRequests = new List<PatchSpan>();
					// Example: 0x400-byte pages at 0x08000000 and a 0x20-byte request at
					// 0x080003F0 yield a 0x10-byte span at offset 0x3F0 of the first page and a
					// 0x10-byte span at offset 0 of the next.
					for (int offset = 0; offset < fp.Length;)
					{
						var requestAddress = fp.Address + (uint)offset;
						for (; (pageIndex < _CachedPages.Count) && (requestAddress >= _CachedPages[pageIndex].EndAddress); pageIndex++) ;
						// A gap between pages or running past the last page drops the whole
						// request, so no partial spans reach fullRequests.
						if (pageIndex >= _CachedPages.Count || requestAddress < _CachedPages[pageIndex].Page.Start)
						{
							splitRequests = null;
							break;
						}
						
						int pageOffset = (int)(requestAddress - _CachedPages[pageIndex].Page.Start);
						int toCopy = Math.Min(fp.Length - offset, (int)_CachedPages[pageIndex].Page.Size - pageOffset);

						// A request without data gives spans with null Bytes, which ApplyChange
						// turns back into the page's original contents.
						splitRequests.Add(new PatchSpan(_CachedPages[pageIndex], (uint)pageOffset, toCopy, fp.Data?.Slice(offset, toCopy)));
						offset += toCopy;
					}

					if(splitRequests != null)
					{
						fullRequests.AddRange(splitRequests);
						group.SetSpans(splitRequests);
					}
				}
				else
				{
					var req = new PatchSpan(_CachedPages[pageIndex], (uint)(fp.Address - _CachedPages[pageIndex].Page.Start), fp.Length, fp.Data);
					group.SetSpans(new[] { req });
					fullRequests.Add(req);
				}
			}
		}

		// Every group is completed with the same outcome; on failure each one is told the
		// exception before it is rethrown.
		try
		{
			PatchPages(fullRequests, null, progressReporter);
			foreach(var r in requestGroups)
				r.Complete(null);
		}
		catch (Exception ex)
		{
			foreach (var r in requestGroups)
				r.Complete(ex);
			throw;
		}
	}

	public event Action<string> StatusMessage;

	public event EventHandler<PatchStateEventArgs> StateChanged;

	/// <summary>
	/// Runs only the given commands with no spans, but still goes through the full save, load and
	/// restore sequence of PatchPages.
	/// </summary>
	internal void RunExtraRequests(IEnumerable<FlashCommandRequest> requests)
	{
		PatchPages(null, requests, null);
	}

	/// <summary>
	/// The four names match the four ReportTaskCompletion calls made by PatchPages.
	/// </summary>
	public string[] PhaseNames
	{
		get
		{
			return new[] { "Saving state", "Erasing " + _PatchableMemory.UserFriendlyName, "Patching " + _PatchableMemory.UserFriendlyName, "Restoring state" };
		}
	}

	/// <summary>
	/// A null result leaves BuildRequests to read page contents from target memory alone.
	/// </summary>
	private static ElfBase TryOpenElf(string path)
	{
		try
		{
			return new ElfBase(path, null, null);
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to open " + path);
			return null;
		}
	}

	private void PatchPages(List<PatchSpan> spans, IEnumerable<FlashCommandRequest> extraRequests = null, ILoadProgressReporter progressReporter = null)
	{
		// Adds an entry that points sp at the patcher's stack address; Distinct drops duplicates
		// according to PreservedRegister's own equality.
		var registersToPreserve = _PatchableMemory.RegistersToPreserve.EnsureNotNull().AppendSlow(new PreservedRegister("sp", string.Format("0x{0:x8}", _PatcherLoaderInfo.StackAddress), false)).Distinct().ToArray();
		Dictionary<string, string> originalRegisterValues = new Dictionary<string, string>();

		const int timeOut = 3000;
		byte[] backedUpArea = null;

		using (_Debugger.TryAcquireSession(false))
		{
			try
			{
				StateChanged?.Invoke(this, new PatchStateEventArgs.Started());

				// First pass: registers that need a step are changed before stepping one
				// instruction, and only recorded for restoring when their value really differs.
				foreach (var r in registersToPreserve)
				{
					if (r.RequiresStep)
					{
						var origValueString = _Debugger.EvaluateExpression(r.GDBExpression, -1, -1, true);
						var origValue = KeyValueSplitter.TryParseNumber(origValueString);
						if (origValue == null)
							throw new Exception("Unknown register value for " + r.Name);
						if (origValue != KeyValueSplitter.TryParseNumber(r.NewValue))
						{
							originalRegisterValues[r.GDBExpression] = origValueString;
							if (_Debugger.SetGdbVariable(r.GDBExpression, r.NewValue ?? throw new Exception("Pre-step register " + r.Name + " did not have a new value"))?.Succeeded != true)
								throw new Exception("Failed to set $" + r.Name + " to " + r.NewValue);
						}
					}
				}

				// The single step happens only when at least one pre-step register was changed.
				if (originalRegisterValues.Count > 0)
				{
					progressReporter?.AppendLogLine("Stepping one instruction to flush pending interrupts...");
					using (var wh = _Debugger.BeginWaitingForBreak())
					{
						_Debugger.Step(GdbDebugger.StepKind.StepInstruction, -1, false, out var resumeReason);
						if (!wh.WaitOne(timeOut))
							throw new TimeoutException("Stepping into an interrupt handler never completed");
					}
				}

				// The whole work area from LoadAddress to EndAddress is saved before the image and
				// header overwrite it; the finally block restores it only if this read succeeded.
				backedUpArea = _Injector.ReadMemory(_PatcherLoaderInfo.LoadAddress, _PatcherLoaderInfo.WorkAreaSize);
				if (backedUpArea?.Length != _PatcherLoaderInfo.WorkAreaSize)
					throw new Exception(string.Format("Failed to backup work area (0x{0:x8}..0x{1:x8})", _PatcherLoaderInfo.LoadAddress, _PatcherLoaderInfo.LoadAddress + (uint)_PatcherLoaderInfo.WorkAreaSize));

				// Snapshot taken after the step, with keys prefixed by $ so they can be passed
				// back to SetGdbVariable.
				var originalFullRegisterMap = _Debugger.GetRegisterValuesForThread(-1, 0, 0x10).ToOverridingDictionary(r => "$" + r.Key, r => r.Value);

				_Injector.WriteMemory(_PatcherLoaderInfo.LoadAddress, _PatcherLoaderInfo.Image);
				// The header at StackAddress zeroes the control block and records the ring buffer
				// capacity for the async patcher.
				_Injector.WriteMemory(_PatcherLoaderInfo.StackAddress, BatchRunner.CreateHeader(_PatcherLoaderInfo.BufferOffset));

				// Values saved before the step take precedence, because the step itself may
				// already have changed the registers.
				foreach (var r in originalFullRegisterMap)
					if (!originalRegisterValues.ContainsKey(r.Key))
						originalRegisterValues[r.Key] = r.Value;

				// Second pass: CPU registers come from the snapshot, other expressions are
				// evaluated; an entry without NewValue is only recorded so that it is restored.
				foreach (var r in registersToPreserve)
				{
					if (!r.RequiresStep)
					{
						string origValueString;
						if (r.IsCPURegister)
							origValueString = originalFullRegisterMap.GetOrDefault(r.GDBExpression);
						else
							origValueString = _Debugger.EvaluateExpression(r.GDBExpression, -1, -1, true);
						var origValue = KeyValueSplitter.TryParseNumber(origValueString);
						if (origValue == null)
							throw new Exception("Unknown register value for " + r.Name);
						if (r.NewValue != null && origValue == KeyValueSplitter.TryParseNumber(r.NewValue))
							continue;

						originalRegisterValues[r.GDBExpression] = origValueString;
						if (r.NewValue != null)
						{
							if (_Debugger.SetGdbVariable(r.GDBExpression, r.NewValue)?.Succeeded != true)
								throw new Exception("Failed to set $" + r.Name + " to " + r.NewValue);
						}
					}
				}

				// Ends the "Saving state" phase. The next reports close erasing (first write or
				// last completed erase), patching, and restoring.
				progressReporter?.ReportTaskCompletion(true);

				// The ELF supplies page contents that the program image defines, so fewer bytes
				// have to be read back from the target.
				FlashCommandRequest[] requests;
				using (ElfBase elf = TryOpenElf(_Debugger.ReadTargetInfo().symEntryPoint))
				{
					requests = BatchRunner.BuildRequests(spans, elf, _Injector);
					if (extraRequests != null)
						requests = requests.Concat(extraRequests).ToArray();
				}

				if (StatusMessage != null)
				{
					foreach (var span in spans.EnsureNotNull())
						StatusMessage("Patching FLASH: " + span.Description);
				}

				// The async patcher receives all requests through a shared buffer in one run; the
				// sync path calls a patcher function for each request.
				if (_IsAsyncPatcher)
				{
					var runner = new BatchRunner(this, _PatcherLoaderInfo.AsyncEntryPoint, _PatcherLoaderInfo.StackAddress, (int)_PatcherLoaderInfo.BufferOffset, requests, progressReporter, timeOut);
					runner.RunPatcher();
				}
				else
				{
					bool batchStarted = false;

					// A function address of 0 means the symbol was not resolved, so the init and
					// completion calls are optional.
					if (_PatcherLoaderInfo.SyncInitFunction != 0)
					{
						int status = (int?)KeyValueSplitter.TryParseNumber(_Debugger.EvaluateExpression(string.Format("((int (*)())0x{0:x8})()", _PatcherLoaderInfo.SyncInitFunction), -1, -1, true)) ?? -1;
						if (status != 0)
							throw new TimeoutException(string.Format("FLASH patcher initialization failed with status {0}", status));
					}

					foreach (var request in requests)
					{
						// Erase requests come first, so the first write request marks the end of
						// the erasing phase.
						if (request is FlashCommandRequest.WritePageRequest && !batchStarted)
						{
							batchStarted = true;
							progressReporter?.ReportTaskCompletion(true);
						}

						int status = request.Execute(_PatcherLoaderInfo, _Debugger, _Injector);
						// ReportResult throws on a nonzero status, which ends the loop; the
						// finally block still restores registers and the work area.
						request.ReportResult(status);
					}

					if (_PatcherLoaderInfo.SyncCompletionFunction != 0)
					{
						int status = (int?)KeyValueSplitter.TryParseNumber(_Debugger.EvaluateExpression(string.Format("((int (*)())0x{0:x8})()", _PatcherLoaderInfo.SyncCompletionFunction), -1, -1, true)) ?? -1;
						if (status != 0)
							throw new TimeoutException(string.Format("FLASH patcher finalization failed with status {0}", status));
					}
				}
			}
			finally
			{
				// Restores every recorded register, pre-step ones included; the results of these
				// calls are not checked.
				foreach (var r in originalRegisterValues)
					_Debugger.SetGdbVariable(r.Key, r.Value);

				if (backedUpArea != null)
					_Injector.WriteMemory(_PatcherLoaderInfo.LoadAddress, backedUpArea);

				StateChanged?.Invoke(this, new PatchStateEventArgs.Finished());
			}

			// Reported only when no exception escaped, closing the "Restoring state" phase.
			progressReporter?.ReportTaskCompletion(true);
		}
	}

	/// <summary>
	/// Applies the first alias that maps the address, then tests the primary region with the mapped
	/// address.
	/// </summary>
	public bool IsInPrimaryRegion(ulong addr)
	{
		foreach (var alias in _PatchableMemory.Aliases.EnsureNotNull())
			if (alias.TryMapAddress(addr, out var newAddr))
			{
				addr = newAddr;
				break;
			}
		return _PatchableMemory.PrimaryRegion.ContainsAddress(addr);
	}

	public bool HasPendingRequests
	{
		get
		{
			lock (_PendingRequests)
				return _PendingRequests.Count > 0;
		}
	}

	public void Enqueue(PatchRequest[] requests)
	{
		lock (_PendingRequests)
			_PendingRequests.AddRange(requests.EnsureNotNull());
	}

	/// <summary>
	/// Patch runs while the lock is held; if it throws, Clear is skipped and the requests stay
	/// queued.
	/// </summary>
	public void FlushPending(ILoadProgressReporter loadProgressReporter)
	{
		lock (_PendingRequests)
		{
			if (_PendingRequests.Count == 0)
				return;

			Patch(_PendingRequests, loadProgressReporter);
			_PendingRequests.Clear();
		}
	}

	/// <summary>
	/// Work area layout: image from LoadAddress, stack up to StackAddress, then BufferOffset bytes
	/// of buffer, so EndAddress marks the end of the buffer.
	/// </summary>
	internal struct PatcherImage
	{
		public ulong LoadAddress;
		public byte[] Image;
		/// <summary>
		/// Address of a word inside the image that Link fills with StackAddress.
		/// </summary>
		public ulong BufferPointer;
		public ulong AsyncEntryPoint;
		public ulong SyncInitFunction;
		public ulong SyncCompletionFunction;
		public ulong SyncEraseFunction;
		public ulong SyncProgramFunction;
		public ulong SyncFillFunction;
		public ulong StackAddress;
		public uint BufferOffset;

		public ulong EndAddress
		{
			get { return StackAddress + BufferOffset; }
		}

		public int WorkAreaSize
		{
			get { return (int)(EndAddress - LoadAddress); }
		}
	}

	/// <summary>
	/// Holds the allocated sections of the patcher ELF so its size is known before linking to a
	/// final address.
	/// </summary>
	private struct PatcherLoader
	{
		private readonly string baseDirectory;
		private readonly PatcherModuleInfo moduleInfo;
		public readonly SectionInfo[] sections;
		public readonly uint StackSize;

		public ulong StartAddress
		{
			get { return sections[0].Address; }
		}

		/// <summary>
		/// Example: sections from 0x20000000 to 0x200005F4 with a 0x100-byte stack give 0x6F4
		/// bytes; the buffer is not included.
		/// </summary>
		public uint TotalSize
		{
			get { return (uint)(sections[sections.Length - 1].EndAddress - sections[0].Address) + StackSize; }
		}

		private PatcherLoader(string baseDirectory, PatcherModuleInfo moduleInfo, SectionInfo[] sections, uint stackSize)
		{
			this.baseDirectory = baseDirectory;
			this.moduleInfo = moduleInfo;
			this.sections = sections;
			StackSize = stackSize;
		}

		public static PatcherLoader Load(string baseDirectory, PatcherModuleInfo module)
		{
			using (var elf = new ElfBase(Path.Combine(baseDirectory, module.Path), null, null))
			{
				var loadedSections = elf.Sections
					.OrderBy(s => s.Address)
					.Where(s => s.IsAllocated)
					.ArraySelect(s => new SectionInfo(s.Name, s.Address, s.Size));
				return new PatcherLoader(baseDirectory, module, loadedSections, module.StackSize);
			}
		}

		/// <summary>
		/// When an address is given, every section moves by the same offset, the one that puts the
		/// lowest section at that address. Example: a first section at 0x20000000 and address
		/// 0x20001800 give a slide of 0x1800.
		/// </summary>
		public PatcherImage Link(uint bufferSize, ulong? address = null)
		{
			PatcherImage result = new PatcherImage { LoadAddress = ulong.MaxValue };
			Dictionary<string, ElfSection> overrides = null;

			if (address.HasValue)
			{
				overrides = new Dictionary<string, ElfSection>();
				ulong? slide = null;
				foreach (var section in sections)
				{
					if (!slide.HasValue)
						slide = address.Value - section.Address;
					overrides[section.Name] = new ElfSection(section.Name, section.Address + slide.Value);
				}
			}

			PatcherModuleInfo module = moduleInfo;
			string path = Path.Combine(baseDirectory, module.Path);

			using (var elf = new ElfBase(path, null, overrides?.Values.ToArray()))
			{
				ElfBase.SectionInfo[] loadableSections = elf.Sections.OrderBy(s => s.Address).ArrayWhere(s => s.IsAllocated);
				if (loadableSections.Length == 0)
					throw new Exception("No loadable sections in " + module.Path);

				if (overrides != null)
					loadableSections = loadableSections.ArraySelect(s => s.WithAddress(overrides[s.Name].Address));

				result.LoadAddress = loadableSections[0].Address;
				// The image spans from the first to the end of the last loadable section; gaps
				// between sections remain zero.
				result.Image = new byte[loadableSections.Last().Address + loadableSections.Last().Size - loadableSections[0].Address];

				foreach (var section in loadableSections)
				{
					using (var stream = elf.OpenSection(section))
						stream.Read(result.Image, (int)(section.Address - result.LoadAddress), (int)section.Size);
				}

				ElfSymbol[] symbols = elf.LoadSymbols(ResolverOptions.Default, true);
				ElfSymbol asyncEntryPoint = symbols.FirstOrDefault(s => s.Name == module.AsyncEntryPointSymbol);

				// Sync function addresses of 0 are treated by their callers as absent.
				result.BufferPointer = symbols.FirstOrDefault(s => s.Name == module.BufferPointerSymbol).Address;
				result.AsyncEntryPoint = asyncEntryPoint.Address;
				result.SyncInitFunction = symbols.FirstOrDefault(s => s.Name == module.SyncInitFunction).Address;
				result.SyncCompletionFunction = symbols.FirstOrDefault(s => s.Name == module.SyncCompletionFunction).Address;
				result.SyncEraseFunction = symbols.FirstOrDefault(s => s.Name == module.SyncEraseFunction).Address;
				result.SyncProgramFunction = symbols.FirstOrDefault(s => s.Name == module.SyncProgramFunction).Address;
				result.SyncFillFunction = symbols.FirstOrDefault(s => s.Name == module.SyncFillFunction).Address;

				// Example: LoadAddress 0x20000000 and a 0x5F4-byte image round up to 0x20000600; a
				// 0x100-byte stack then gives StackAddress 0x20000700.
				result.StackAddress = ((result.LoadAddress + (uint)result.Image.Length + 15UL) & 0xFFFFFFF0UL) + ((module.StackSize + 15u) & 0xFFFFFFF0u);

				// BufferOffset is still 0 here, so EndAddress equals StackAddress and the pointer
				// must lie within the image or its stack.
				if (result.BufferPointer < result.LoadAddress || result.BufferPointer >= result.EndAddress)
					throw new Exception("Primary buffer pointer is outside the normal memory range");

				if (address.HasValue)
				{
					// Moving the patcher needs relocation records in the section of the async
					// entry point.
					if ((elf.GetRelocationSection(asyncEntryPoint.SectionIndex)?.Count ?? 0) == 0)
						throw new Exception(module.Path + " contains no relocation records and cannot be moved to another location. Consider placing the FLASH patcher at the beginning of RAM");
				}

				// Stores the buffer address, in host byte order, into the image at the pointer
				// symbol's offset, so the patcher can find its buffer in RAM.
				BitConverter.GetBytes((uint)result.StackAddress).CopyTo(result.Image, (int)(result.BufferPointer - result.LoadAddress));
				result.BufferOffset = bufferSize;
			}

			return result;
		}

		public struct SectionInfo
		{
			public string Name;
			public ulong Address;
			public ulong Size;

			public ulong EndAddress
			{
				get { return Address + Size; }
			}

			public SectionInfo(string name, ulong address, ulong size)
			{
				Name = name;
				Address = address;
				Size = size;
			}
		}
	}

	/// <summary>
	/// Per-page cache: _OriginalData is loaded once and _CurrentData follows each successful write,
	/// so later edits are compared with what the page now holds.
	/// </summary>
	private class PageBuffer
	{
		public readonly int BankId;
		public readonly FLASHPage Page;
		private byte[] _OriginalData;
		private byte[] _CurrentData;

		public PageBuffer(int bankId, FLASHPage page)
		{
			BankId = bankId;
			Page = page;
		}

		/// <summary>
		/// Returns null when the page has not been loaded yet or the range falls outside it.
		/// </summary>
		public byte[] ReadBytes(uint offset, int length)
		{
			if (_OriginalData == null)
				return null;

			if (offset >= _OriginalData.Length || offset + length > _OriginalData.Length)
				return null;

			byte[] result = new byte[length];
			Array.Copy(_OriginalData, offset, result, 0L, length);
			return result;
		}

		public ulong EndAddress
		{
			get { return Page.Start + Page.Size; }
		}

		public override string ToString()
		{
			return Page.ToString();
		}

		/// <summary>
		/// The first call loads the page: it starts from 0xFF, reads what the ELF defines, and
		/// fetches the missing runs from the target. When missingBytes is 0 the loop stops and the
		/// rest stays 0xFF.
		/// </summary>
		public PageEditor OpenEditor(ElfBase elf, TargetRunState target)
		{
			if (_OriginalData == null)
			{
				if (elf != null)
				{
					byte[] data = new byte[(int)Page.Size];
					for (int i = 0; i < data.Length; i++)
						data[i] = 0xFF;

					uint done = 0;
					while (done < Page.Size)
					{
						ulong missingBytes;
						int read = elf.ReadContents(Page.Start + done, data, (int)done, data.Length - (int)done, out missingBytes);
						done += (uint)read;

						if (done < Page.Size)
						{
							if (missingBytes == 0)
								break;

							int toRead = (int)Math.Min(missingBytes, Page.Size - done);
							byte[] chunk = target.ReadMemory(Page.Start + done, toRead);
							if (chunk == null || chunk.Length != toRead)
								throw new Exception(string.Format("Failed to read page at 0x{0:x8}", Page.Start + done));

							chunk.CopyTo(data, done);
							done += (uint)chunk.Length;
						}
					}

					_OriginalData = data;
				}

				// Without an ELF the whole page is read from the target, and a failed read throws.
				if (_OriginalData == null)
					_OriginalData = target.ReadMemory(Page.Start, (int)Page.Size) ?? throw new Exception(string.Format("Failed to read page at 0x{0:x8}", Page.Start));

				_CurrentData = (byte[])_OriginalData.Clone();
			}

			// The editor clones the buffer, so _CurrentData changes only when a write reports
			// success.
			return new PageEditor(this, _CurrentData);
		}

		public class PageEditor
		{
			private PageBuffer _Owner;
			private byte[] _Data;
			private bool _NeedsWrite;

			public bool IsModified { get; private set; }

			public PageEditor(PageBuffer owner, byte[] data)
			{
				_Owner = owner;
				_Data = (byte[])data.Clone();
			}

			/// <summary>
			/// Compares each byte with the editor's copy and marks the page modified only when one
			/// differs. Example: writing bytes that are already present leaves IsModified false, so
			/// no erase or program is issued.
			/// </summary>
			public void ApplyChange(PatchSpan span)
			{
				FLASHPage page = _Owner.Page;
				if (span.Offset >= page.Size || span.Offset + span.Length > page.Size)
					throw new Exception(string.Format("Invalid request for page #{0} ({1} bytes): {2}..{3}", page.ID, page.Size, span.Offset, span.Offset + span.Length));

				for (int i = 0; i < span.Length; i++)
				{
					byte oldValue = _Data[span.Offset + i];
					byte newValue = span.Bytes == null ? _Owner._OriginalData[span.Offset + i] : span.Bytes[i];
					if (oldValue != newValue)
					{
						IsModified = true;
						_NeedsWrite = true;
						_Data[span.Offset + i] = newValue;
					}
				}
			}

			/// <summary>
			/// Null when no byte changed; the callback adopts this editor's data once the write
			/// succeeds.
			/// </summary>
			public FlashCommandRequest CreateRequest()
			{
				if (!_NeedsWrite)
					return null;

				var request = new FlashCommandRequest.WritePageRequest(_Owner.Page.Bank.ID, _Owner.Page.Start, _Data);
				request.ResultCallback += OnWriteCompleted;
				return request;
			}

			private void OnWriteCompleted(int status)
			{
				// Adopting the written data lets the next Patch call compare against what is now
				// in FLASH.
				if (status == 0)
					_Owner._CurrentData = _Data;
			}
		}
	}

	/// <summary>
	/// Generic descriptions of the supported patcher instructions. Derived classes perform the serialization or execution.
	/// </summary>
	internal abstract class FlashCommandRequest
	{
		public abstract void ReportResult(int status);
		public abstract void WriteTo(BinaryWriter writer);
		/// <summary>
		/// Each request serializes itself for the async buffer through WriteTo and runs itself
		/// through GDB calls in Execute.
		/// </summary>
		public abstract int Execute(PatcherImage image, GdbSession2 session, TargetRunState target);

		public class ErasePageRequest : FlashCommandRequest
		{
			public readonly int ControllerId;
			public readonly int FirstSector;
			public readonly int SectorCount;

			public ErasePageRequest(int controllerId, int firstSector, int sectorCount)
			{
				ControllerId = controllerId;
				FirstSector = firstSector;
				SectorCount = sectorCount;
			}

			/// <summary>
			/// Layout: one opcode byte followed by three little-endian Int32 values, 13 bytes in
			/// all.
			/// </summary>
			public override void WriteTo(BinaryWriter writer)
			{
				writer.Write((byte)OpCode.Erase);
				writer.Write(ControllerId);
				writer.Write(FirstSector);
				writer.Write(SectorCount);
			}

			public override void ReportResult(int status)
			{
				if (status != 0)
					throw new Exception(string.Format("Failed to erase sectors {0}..{1}: error {2}", FirstSector, FirstSector + SectorCount - 1, status));
			}

			public override int Execute(PatcherImage image, GdbSession2 session, TargetRunState target)
			{
				if(image.SyncEraseFunction == 0)
					throw new Exception("Synchronous erase function not defined");
				// A result GDB returns that cannot be parsed counts as status -1.
				return (int?)KeyValueSplitter.TryParseNumber(session.EvaluateExpression(string.Format("((int (*)(int, int))0x{0:x8})({1}, {2}, {3})", image.SyncEraseFunction, ControllerId, FirstSector, SectorCount), -1, -1, true)) ?? -1;
			}
		}

		public class WritePageRequest : FlashCommandRequest
		{
			public readonly uint TargetAddress;
			public readonly byte[] Data;
			public readonly int WordCount;
			public readonly int ControllerId;
			public readonly int TrailingWords;

			public Action<int> ResultCallback;

			const int BufferPartSize = 4;

			const int PaddedLastPart = 8;

			/// <summary>
			/// Counts the trailing words equal to the last word, rounds down to a multiple of 8 and
			/// keeps back 8 more. Example: 256 words ending in 100 equal words give 96, then 88
			/// trailing words, so WordCount is 168; with 8 or fewer equal words TrailingWords is 0.
			/// </summary>
			public WritePageRequest(int controllerId, ulong targetAddress, params byte[] data)
			{
				ControllerId = controllerId;
				TargetAddress = (uint)targetAddress;
				Data = data;
				if (data.Length % 32 != 0)
					throw new Exception(string.Format("Page size ({0}) not aligned", data.Length));
				int wordCount = data.Length / BufferPartSize;
				uint last = BitConverter.ToUInt32(data, (wordCount - 1) * BufferPartSize);
				for (TrailingWords = 0; TrailingWords < wordCount; TrailingWords++)
					if (BitConverter.ToUInt32(data, (wordCount - TrailingWords - 1) * BufferPartSize) != last)
						break;

				TrailingWords = (TrailingWords / PaddedLastPart) * PaddedLastPart;

				if (TrailingWords > PaddedLastPart)
					TrailingWords -= PaddedLastPart;
				else
					TrailingWords = 0;

				WordCount = wordCount - TrailingWords;
			}

			/// <summary>
			/// Writes only the first WordCount words; the trailing word count travels in the header
			/// instead of as data.
			/// </summary>
			public override void WriteTo(BinaryWriter writer)
			{
				if (WordCount > 0)
				{
					writer.Write((byte)OpCode.Program);
					writer.Write(ControllerId);
					writer.Write(TargetAddress);
					if (Data.Length % 4 != 0)
						throw new Exception(string.Format("Page size at 0x{0:x8} is not aligned: {1}", TargetAddress, Data.Length));

					writer.Write(PaddedLastPart);
					writer.Write(WordCount);
					writer.Write(TrailingWords);
					writer.Write(Data.Slice(0, WordCount * 4));
				}
			}

			public override void ReportResult(int status)
			{
				// The callback runs before the status check, so the page cache is updated even for
				// the status that is then thrown.
				ResultCallback?.Invoke(status);
				if (status != 0)
					throw new Exception(string.Format("Failed to write {0} words starting at 0x{1:x8}: error {2}", Data.Length / BufferPartSize, TargetAddress, status));
			}

			public override int Execute(PatcherImage image, GdbSession2 session, TargetRunState target)
			{
				if(image.SyncProgramFunction == 0)
					throw new Exception("Synchronous programming function not defined");
				if(image.SyncFillFunction == 0)
					throw new Exception("Synchronous filling function not defined");

				int offset = 0;
				// Words per chunk, rounded down to a multiple of 8. Example: a 2048-byte buffer
				// gives 512 words.
				int maxWordsToWrite = (int)image.BufferOffset / BufferPartSize / PaddedLastPart * PaddedLastPart;

				while (offset < WordCount)
				{
					int numWords = Math.Min(maxWordsToWrite, WordCount - offset);
					// Each chunk is copied into the buffer at StackAddress before the program
					// function is called on it.
					target.WriteMemory(image.StackAddress, Data.Slice(offset * BufferPartSize, numWords * BufferPartSize));
					uint? pageAddress = (uint)(TargetAddress + offset * BufferPartSize);
					int status = (int?)KeyValueSplitter.TryParseNumber(session.EvaluateExpression(string.Format("((int (*)(int, void *, void *, int))0x{0:x8})({1}, 0x{2:x8}, 0x{3:x8}, {4})", image.SyncProgramFunction, ControllerId, pageAddress, image.StackAddress, numWords), -1, -1, true)) ?? -1;
					if (status != 0)
						return status;
					offset += numWords;
				}
				// After the loop offset equals WordCount, so the 8 words starting there are passed
				// to the fill function together with the trailing count.
				if(TrailingWords > 0)
				{
					uint? pageAddress = (uint)(TargetAddress + offset * BufferPartSize);
					target.WriteMemory(image.StackAddress, Data.Slice(offset * BufferPartSize, PaddedLastPart * BufferPartSize));
					int status = (int?)KeyValueSplitter.TryParseNumber(session.EvaluateExpression(string.Format("((int (*)(int, void *, void *, int, int))0x{0:x8})({1}, 0x{2:x8}, 0x{3:x8}, {4}, {5})", image.SyncFillFunction, ControllerId, pageAddress, image.StackAddress, PaddedLastPart, TrailingWords), -1, -1, true)) ?? -1;
					if (status != 0)
						return status;
				}
				return 0;
			}
		}

		/// <summary>
		/// Appended by RunPatcher as the last async request; on the sync path it does nothing.
		/// </summary>
		public class EndBatchRequest : FlashCommandRequest
		{
			public override void ReportResult(int status)
			{
				if (status != 0)
					throw new Exception(string.Format("End-of-batch request failed with status {0}", status));
			}

			public override void WriteTo(BinaryWriter writer)
			{
				writer.Write((byte)OpCode.EndBatch);
			}

			public override int Execute(PatcherImage image, GdbSession2 session, TargetRunState target)
			{
				return 0;
			}
		}

		protected enum OpCode
		{
			Erase = 0xA0,
			Program = 0xA1,
			Fill = 0xA2,
			EndBatch = 0xA3,
		}
	}

	/// <summary>
	/// The control block at StackAddress holds five 4-byte slots, with the ring buffer starting at
	/// offset 20. Offset 4 is read as a completed request counter, offset 8 as bytes consumed,
	/// offset 12 receives the bytes written, offset 0 is read as an error status, and offset 16
	/// receives the capacity from CreateHeader.
	/// </summary>
	private class BatchRunner
	{
		private readonly FlashPatchCommand _Command;
		private readonly ulong _EntryPoint;
		private readonly ulong _ControlBlockAddress;
		private readonly IEnumerable<FlashCommandRequest> _Requests;
		private readonly int _BufferSize;
		private readonly int _Timeout;
		private readonly ILoadProgressReporter _ProgressReporter;

		private const int SlotSize = 4;

		private bool _Running;

		private ulong GetSlotAddress(SlotState slot)
		{
			return _ControlBlockAddress + (uint)((int)slot * SlotSize);
		}

		public static int HeaderSize
		{
			get { return 20; }
		}

		public BatchRunner(FlashPatchCommand command, ulong entryPoint, ulong controlBlockAddress, int bufferSize, IEnumerable<FlashCommandRequest> requests, ILoadProgressReporter progressReporter, int timeout = 3000)
		{
			// The first 20 bytes of the buffer are the control block, so the ring capacity is the
			// rest.
			if (bufferSize <= HeaderSize)
				throw new Exception("Patcher buffer too small: " + bufferSize.ToString());

			_Command = command;
			_EntryPoint = entryPoint;
			_ControlBlockAddress = controlBlockAddress;
			_Requests = requests;
			_BufferSize = bufferSize - HeaderSize;
			_Timeout = timeout;
			_ProgressReporter = progressReporter;
		}

		private uint ReadSlot(TargetRunState target, SlotState slot)
		{
			return BitConverter.ToUInt32(target.ReadMemory(GetSlotAddress(slot), 4), 0);
		}

		/// <summary>
		/// Writes the serialized requests into the ring buffer as space frees up, then polls the
		/// completion counter and reports each finished request in order.
		/// </summary>
		private void RunRequests(FlashCommandRequest[] requests)
		{
			TargetRunState target = _Command._Injector;
			bool batchStarted = false;

			var serialData = new MemoryStream();
			var writer = new BinaryWriter(serialData);
			foreach (var request in requests)
				request.WriteTo(writer);

			byte[] allData = serialData.ToArray();

			uint totalWrittenBytes = 0;
			// The completion counter is read before writing, so completions are counted relative
			// to this run.
			uint initialCompletedCount = ReadSlot(target, SlotState.Pending);

			int offset = 0;
			DateTime lastProgress = DateTime.Now;

			while (offset < allData.Length)
			{
				// Example: capacity 1004, 1000 bytes written and 900 consumed give write index
				// 1000 and 100 bytes in use, so only 4 bytes fit before the wrap; the next pass
				// writes from index 0.
				uint writeIndex = totalWrittenBytes % (uint)_BufferSize;
				uint readIndex = ReadSlot(target, SlotState.Running);
				uint bytesInUse = Math.Min(totalWrittenBytes - readIndex, (uint)_BufferSize);

				var bytesToMove = (uint)Math.Min(allData.Length - offset, _BufferSize - writeIndex);
				bytesToMove = Math.Min(bytesToMove, (uint)_BufferSize - bytesInUse);

				if (bytesToMove == 0)
				{
					// A full buffer is left early when the patcher has stopped or reports an
					// error; otherwise no progress for _Timeout milliseconds is a timeout.
					if (!_Running || ReadSlot(target, SlotState.Idle) != 0)
						break;

					if (DateTimeExtensions2.HasElapsed(lastProgress, _Timeout))
						throw new TimeoutException(string.Format("FLASH patcher timed out with {0}/{1} bytes written", offset, allData.Length));

					Thread.Sleep(25);
				}
				else
				{
					// Data lands at offset 20 + writeIndex, after the five slots.
					target.WriteMemory(GetSlotAddress(SlotState.Aborted) + writeIndex, allData.Slice(offset, (int)bytesToMove));
					totalWrittenBytes += bytesToMove;

					// Publishing the new total after the data write lets the patcher read only
					// complete bytes.
					target.WriteMemory(GetSlotAddress(SlotState.Submitted), BitConverter.GetBytes(totalWrittenBytes));

					offset += (int)bytesToMove;
					lastProgress = DateTime.Now;
				}
			}

			int reportedRequestIndex = 0;
			for (; ; )
			{
				uint completedCount = ReadSlot(target, SlotState.Pending) - initialCompletedCount;
				uint status = ReadSlot(target, SlotState.Idle);

				if (completedCount > requests.Length)
					throw new Exception(string.Format("Inconsistent number of completed requests: {0}/{1}", completedCount, requests.Length));

				while (reportedRequestIndex < completedCount)
				{
					var request = requests.TryGet(reportedRequestIndex++);
					// Erase requests come first, so the erasing phase is closed once the last of
					// them completes.
					if (request is FlashCommandRequest.ErasePageRequest && !batchStarted && !(requests.TryGet(reportedRequestIndex) is FlashCommandRequest.ErasePageRequest))
					{
						batchStarted = true;
						_ProgressReporter?.ReportTaskCompletion(true);
					}

					request?.ReportResult(0);
				}

				if (status != 0)
				{
					// The failure belongs to the first request not yet reported as complete.
					requests.TryGet(reportedRequestIndex)?.ReportResult((int)status);
					throw new Exception(string.Format("Request #{0} failed with status {1}", reportedRequestIndex, status));
				}

				if (completedCount == requests.Length)
					break;

				if (!_Running)
				{
					requests.TryGet(reportedRequestIndex).ReportResult(-1);
					throw new Exception(string.Format("FLASH patcher stopped unexpectedly after handling {0} requests", reportedRequestIndex));
				}

				// lastProgress is no longer updated in this loop, so this timeout counts from the
				// last buffer write.
				if (DateTimeExtensions2.HasElapsed(lastProgress, _Timeout))
					throw new TimeoutException("FLASH patcher timed out");

				Thread.Sleep(25);
			}
		}

		/// <summary>
		/// Builds one program request per changed page and merges each bank's changed page IDs into
		/// erase runs. Example: IDs 4, 5, 6, 9 give erase(4, 3) and erase(9, 1). All erase requests
		/// come before all program requests.
		/// </summary>
		public static FlashCommandRequest[] BuildRequests(IEnumerable<PatchSpan> spans, ElfBase elf, TargetRunState target)
		{
			List<FlashCommandRequest> programRequests = new List<FlashCommandRequest>();
			List<FlashCommandRequest> eraseRequests = new List<FlashCommandRequest>();

			Dictionary<int, List<int>> erasedSectorMap = new Dictionary<int, List<int>>();

			foreach (var group in spans.EnsureNotNull().GroupBy(s => s.Page))
			{
				var editor = group.Key.OpenEditor(elf, target);
				foreach (var span in group)
					editor.ApplyChange(span);

				if (editor.IsModified)
					erasedSectorMap.GetOrInsertNew(group.Key.BankId).Add(group.Key.Page.ID);

				var request = editor.CreateRequest();
				if (request != null)
					programRequests.Add(request);
			}

			foreach (var bank in erasedSectorMap)
			{
				int index = 0;
				while (index < bank.Value.Count)
				{
					int next = index;
					while (next < bank.Value.Count - 1 && bank.Value[next + 1] == bank.Value[next] + 1)
						next++;
					eraseRequests.Add(new FlashCommandRequest.ErasePageRequest(bank.Key, bank.Value[index], bank.Value[next] - bank.Value[index] + 1));
					index = next + 1;
				}
			}

			return eraseRequests.Concat(programRequests).ToArray();
		}

		/// <summary>
		/// Twenty zero bytes with the ring capacity at offset 16. Example: a 2048-byte buffer
		/// stores 2028, the same capacity the runner uses.
		/// </summary>
		public static byte[] CreateHeader(uint bufferSize)
		{
			if (bufferSize <= HeaderSize)
				throw new Exception("Patcher buffer too small: " + bufferSize.ToString());

			byte[] header = new byte[HeaderSize];
			BitConverter.GetBytes((int)(bufferSize - HeaderSize)).CopyTo(header, 16);
			return header;
		}

		/// <summary>
		/// A feeder thread fills the buffer while this thread calls the patcher's entry point
		/// through GDB, which blocks until the patcher returns.
		/// </summary>
		public void RunPatcher()
		{
			GdbSession2 session = _Command._Debugger;
			Exception error = null;
			bool completed = false;
			Thread thread = null;

			thread = new Thread(() =>
			{
				try
				{
					RunRequests(_Requests.AppendSlow(new FlashCommandRequest.EndBatchRequest()).ToArray());
					completed = true;
				}
				catch (Exception ex)
				{
					error = ex;
				}
			});

			_Running = true;
			thread.Start();

			// Stops GDB waiting once the feeder thread has ended without completing, so a feeder
			// error does not leave the call hanging.
			EventHandler<DebuggerStopEventArgs> onDebuggerEvent = (sender, e) =>
			{
				if (!thread.IsAlive && !completed)
					e.StopWaiting = true;
				e.Handled = true;
			};

			string result;
			try
			{
				session.WaitRequested += onDebuggerEvent;
				result = session.EvaluateExpression(string.Format("((int (*)(void *))0x{0:x8})(0x{1:x8})", _EntryPoint, _ControlBlockAddress), -1, -1, true);
			}
			finally
			{
				session.WaitRequested -= onDebuggerEvent;
				// Clearing _Running lets the feeder's loops exit if the patcher has already
				// returned.
				_Running = false;
				if (!thread.Join(_Timeout))
					thread.Abort();
				if (error != null)
					throw new TargetInvocationException(error);
			}

			int status = (int?)KeyValueSplitter.TryParseNumber(result) ?? -1;
			if (status != 0)
				throw new TimeoutException(string.Format("Asynchronous FLASH patcher failed with status {0}", status));
		}

		private enum SlotState
		{
			Idle = 0,
			Pending = 1,
			Running = 2,
			Submitted = 3,
			Failed = 4,
			Aborted = 5,
		}
	}

	/// <summary>
	/// A byte range within one cached page; null Bytes means restore the page's original contents.
	/// </summary>
	private class PatchSpan
	{
		public readonly PageBuffer Page;
		public uint Offset;
		public int Length;
		public byte[] Bytes;

		public PatchSpan(PageBuffer page, uint offset, int length, byte[] bytes)
		{
			Page = page;
			Offset = offset;
			Length = length;
			Bytes = bytes;
		}

		public string Description
		{
			get
			{
				// Falls back to the original bytes for restore spans and shows "???" when the page
				// has not been loaded.
				byte[] data = Bytes ?? Page.ReadBytes(Offset, Length);
				string hex;
				if (data != null)
					hex = string.Join(" ", data.ArraySelect(v => string.Format("{0:X2}", v)));
				else
					hex = "???";

				return string.Format("{0:x8} <== {1}", Page.Page.Start + Offset, hex);
			}
		}

		public override string ToString()
		{
			return string.Format("[{0}] + [{1}..{2}] => ", Page, Offset, Offset + Length) + (Bytes == null ? "(original)" : string.Join(" ", Bytes.ArraySelect(v => string.Format("{0:X2}", v))));
		}
	}

	private class PatchRequestGroup
	{
		public readonly PatchRequest Request;
		PatchSpan[] _Spans;

		public PatchRequestGroup(PatchRequest request)
		{
			Request = request;
		}

		public PatchSpan[] Spans
		{
			get { return _Spans; }
			private set { _Spans = value; }
		}

		public void SetSpans(IEnumerable<PatchSpan> spans)
		{
			Spans = spans.ToArray();
		}

		/// <summary>
		/// Without a handler nothing is reported; a request with no spans reports
		/// FlashPageNotFoundException even when patching succeeded, and others get the exception or
		/// null.
		/// </summary>
		public void Complete(Exception ex)
		{
			var h = Request.Completed;
			if (h == null)
				return;

			if (Spans.IsNullOrEmpty())
			{
				h(Request, new PatchCompletedEventArgs(new FlashPageNotFoundException(Request.Address)));
				return;
			}

			h(Request, new PatchCompletedEventArgs(ex));
		}
	}
}
