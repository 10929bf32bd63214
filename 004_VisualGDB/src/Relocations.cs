/*
 * Generates ARM Thumb machine code for tracepoints and prepares the target memory that code relies
 * on. BuildTracepoint writes a dispatch stub that loads its own address into r5 and, unless the
 * equal-branch is taken, hands control to the next shard. It then attaches an epilogue chosen by
 * CreateEpilogue and, unless only the epilogue is wanted, calls WriteTraceProgram.
 * WriteTraceProgram compiles the tracepoint's chain into StreamCommands, assigns stack save slots
 * and feeds each command to TraceProgramEmitter. The emitter gives registers fixed roles (r0
 * value, r2 output pointer, r5 counter, r6 scratch, r7 source base) and uses RegisterOffsetTracker
 * to fold pointer advances into load/store offsets until an explicit add is required. The other
 * public methods patch redirect words and the initial stack pointer, build shard veneers and load
 * the matching shard ELF.
 */
using System;
using System.Linq;
using MeldeTia.Tools;
using VisualGDB.Backend.Subsystems.Debugging;

internal partial class Relocations : ElementType
{
	public const int WordSize = 4;

	private readonly bool UseThumb2;
	private readonly int DefaultStringLength;
	private readonly bool HasFPU;
	private readonly EmbeddedSoftwareTracingSettings.TraceProgramOptimizationMode OptimizationMode;
	private readonly EmbeddedSoftwareTracingSettings.TraceOutputMode TraceOutputMode;
	private const int ReservedRegisterLimit = 11;
	private const int LastArgumentRegister = 3;
	private const int ExceptionReturnRegister = -2;

	public readonly uint MinAlignment = 4;

	public Relocations(bool useThumb2, int defaultStringLength, bool hasFPU, EmbeddedSoftwareTracingSettings.TraceProgramOptimizationMode optimizationMode, EmbeddedSoftwareTracingSettings.TraceOutputMode traceOutputMode)
	{
		UseThumb2 = useThumb2;
		this.DefaultStringLength = defaultStringLength;
		this.HasFPU = hasFPU;
		this.OptimizationMode = optimizationMode;
		this.TraceOutputMode = traceOutputMode;
	}

	/// <summary>
	/// Reads the current words at baseAddress+44 and +12 and passes them to elf.a.e and elf.h.e
	/// before returning patches that overwrite those same two words. The patches carry the
	/// Thumb-tagged addresses of elf.k and elf.l, so the reads must happen before the patches are
	/// applied.
	/// </summary>
	public PatchEntry[] BuildRedirectEntries(ulong baseAddress, ElfFile2.LoadedElf elf, IMemoryWriter memory)
	{
		byte[] address = new byte[4];
		memory.e(baseAddress + 44ul, address, 0, 4);
		elf.a.e(BitConverter.ToUInt32(address, 0));
		memory.e(baseAddress + 12ul, address, 0, 4);
		elf.h.e(BitConverter.ToUInt32(address, 0));
		return new PatchEntry[]
		{
			new PatchEntry(baseAddress + 44ul, EncodeThumbAddress(elf.k.a_2())),
			new PatchEntry(baseAddress + 12ul, EncodeThumbAddress(elf.l.a_2()))
		};
	}

	/// <summary>
	/// Setting bit 0 marks the address as Thumb code for interworking branches. Anything above 32
	/// bits is dropped by the cast. Example: 0x08001234 becomes 0x08001235, written in host byte
	/// order.
	/// </summary>
	public byte[] EncodeThumbAddress(ulong address)
	{
		return BitConverter.GetBytes((uint)(address | 1));
	}

	public TracepointResult BuildTracepoint(TracepointInfo input, IndentedStringWriter log)
	{
		log?.d(string.Format("Tracepoint #{0} @0x{1:x8}", input.i, input.b));
		log?.d("Original instruction: " + string.Join(" ", input.g.Select(v => string.Format("{0:X2}", v)).ToArray()));
		ThumbInstruction.g(input.g, 0);
		InstructionWriter m = new InstructionWriter(input.a, 2, 4);

		// r5 gets the tracepoint address as a literal. The next instruction and the equal-branch
		// decide whether this stub handles the hit.
		m.b1(BranchEncodings.LoadLiteral, 5, "ExpectedAddress", (uint)input.b);
		m.i(17064u, "", null);
		// The branch targets TraceProgramBody, which is bound later. On fall-through, r5 is
		// reloaded with NextShardAddress, a literal that starts at 0 and is returned in the result
		// so the caller can fill it in.
		LabelReference traceProgramBody = m.e(BranchEncodings.BranchIfEqual, "TraceProgramBody", 0ul, null);
		LabelReference nextShardAddress = m.b1(BranchEncodings.LoadLiteral, 5, "NextShardAddress", 0u);
		if (input.f)
			m.i(26669u, "", null);

		m.i(18216u, "", null);

		// The epilogue is created here because the relocated-instruction variant emits its code
		// and label immediately, which places it ahead of the trace body.
		ITraceEpilogue epilogue = CreateEpilogue(input.b, input.g, m, log, UseThumb2);
		m.x();

		// When input.c is set, the body holds only the epilogue and one fixed instruction, and no
		// trace program is compiled.
		if (input.c)
		{
			m.l(traceProgramBody, 0);
			if (epilogue != null)
				epilogue.WriteEpilogue(m);
			m.i(48624u, "", null);
		}
		else
		{
			WriteTraceProgram(input, m, traceProgramBody, epilogue, log);
		}

		byte[] originalInstruction = input.g;
		// Array.Resize gives the local a new, truncated array and leaves input.g untouched. The
		// copy keeps 4 bytes when ThumbInstruction.e reports a wide instruction, otherwise 2.
		Array.Resize(ref originalInstruction, ThumbInstruction.e(input.g, 0) ? 4 : 2);
		return new TracepointResult(m.c(), nextShardAddress, input, originalInstruction);
	}

	/// <summary>
	/// Classifies the traced instruction in a fixed order: unconditional jump, then call, then an
	/// instruction that can be relocated. The first match decides the epilogue. Null means no
	/// classification applied, and the callers then write no epilogue.
	/// </summary>
	private static ITraceEpilogue CreateEpilogue(ulong address, byte[] instruction, InstructionWriter m, IndentedStringWriter log, bool useThumb2)
	{
		uint? jumpTarget = ThumbInstruction.c((uint)address, instruction, 0);
		if (jumpTarget.HasValue)
			return new UnconditionalJumpEpilogue(jumpTarget.Value);

		uint? callTarget = ThumbInstruction.o((uint)address, instruction, 0);
		if (callTarget.HasValue)
			return new CallEpilogue((uint)address, callTarget.Value);

		ThumbInstruction relocated = ThumbInstruction.h((uint)address, instruction, 0);
		if (relocated != null)
		{
			LabelReference label = new LabelReference("RelocatedInsn");
			m.l(label, 4);
			log?.d(string.Format("Relocated instruction: {0}", relocated));
			relocated.e_2_2_2_2_2_2_2_2_2(m);
			// A nonzero relocated.b is a byte distance from the original address; control resumes
			// there with the Thumb bit set. Example: address 0x08000100 and b = 2 give 0x08000103.
			if (relocated.b != 0u)
			{
				if (useThumb2)
					m.b1(BranchEncodings.JumpLiteral, 0, "nextAddress", (uint)address + relocated.b | 1u);
				else
				{
					// Without Thumb-2 there is no single literal jump. The sequence pushes r0 and
					// r1, loads the target into r0, overwrites the saved-r1 slot at sp+4 with it,
					// and pops {r0, pc}. This restores r0 and branches without changing any other
					// register.
					m.i(46083u, "push {r0, r1}", null);
					m.b1(BranchEncodings.LoadLiteral, 0, "nextAddress", (uint)address + relocated.b | 1u);
					m.i(36865u, "str r0, [sp, #4]", null);
					m.i(48385u, "pop {r0, pc}", null);
				}
			}
			return new LabelEpilogue(label);
		}

		return null;
	}

	/// <summary>
	/// Values 0..255 fit the 8-bit MOV immediate unless forceLiteral is set; larger values go to
	/// the literal pool. Example: 200 becomes a mov and 256 becomes a literal load.
	/// </summary>
	private static void LoadConstant(int register, uint value, InstructionWriter m, bool forceLiteral)
	{
		if (value <= 255u && !forceLiteral)
		{
			m.t(new ThumbEncodings.MovImmediate { Rd = (uint)register, Imm8 = value }.ToInstruction());
			return;
		}
		m.b1(BranchEncodings.LoadLiteral, register, "", value);
	}

	/// <summary>
	/// Lays out the unwinder first and then the trace body. The body saves r8 if needed, lowers SP
	/// for save slots and pushes a word derived from the Unwinder address, then runs the emitted
	/// program. The final "pop {pc}" lands in the unwinder, which undoes those steps in reverse and
	/// ends with "bx r5" into the commit routine loaded at 210.
	/// </summary>
	private void WriteTraceProgram(TracepointInfo input, InstructionWriter m, LabelReference traceProgramBody, ITraceEpilogue epilogue, IndentedStringWriter log)
	{
		int startOffset = m.c1;
		// Register -2 is the same value as ExceptionReturnRegister; the emitter later looks it up
		// to find the saved exception LR.
		int[] saveableRegisters = new int[] { 4, 5, 6, 7, -2 };
		int[] clobberedRegisters = new int[] { 0, 1, 2, 3, 12, 14, 15, -1 };
		RegisterMap registerMap = new RegisterMap(16, 4, 13, -2, saveableRegisters);
		registerMap.d(clobberedRegisters);

		// The base is one past the highest SaveEntry index, or 0 when there are none. Example:
		// entries with indices 0 and 2 give 3.
		int saveSlotBase = input.d.OfType<ChainNode.SaveEntry>().MaxOrDefault(entry => (int)entry.b + 1).GetValueOrDefault();
		StreamCommand[] program = new RegisterProgramCompiler(input.d, 4u, UseThumb2, this.OptimizationMode, this.TraceOutputMode, saveSlotBase).l(input.i);
		// If any register the program reads has no location in the map, r8 is pressed into
		// service. Its original value is saved on the stack and the unwinder restores it.
		bool usesUnmappedRegisters = program.OfType<StreamCommand.LoadReg>().Any(cmd => registerMap.h(cmd.Value) == null);
		// The count is in words, because the SP add and subtract immediates are word-scaled.
		// Example: base 3 plus 2 temporary slots gives 5 words, that is 20 bytes.
		int stackAdjustment = AssignSaveSlots(program, saveSlotBase) + saveSlotBase;

		// The unwinder must mirror the body's setup in reverse. The body pushes r8 and then
		// subtracts from SP, so the unwinder adds to SP first and then pops r8.
		LabelReference unwinder = new LabelReference("Unwinder");
		m.l(unwinder, 0);
		if (stackAdjustment != 0)
			m.t(new ThumbEncodings.AddSpImmediate { Imm7 = (uint)stackAdjustment }.ToInstruction());

		if (usesUnmappedRegisters)
		{
			m.i(48129u, "pop {r0}", null);
			m.t(new ThumbEncodings.MovRegister { Rd = 8u, Rm = 0u }.ToInstruction());
		}

		m.i(18216u, "bx r5", null);

		m.l(traceProgramBody, 0);
		if (epilogue != null)
			epilogue.WriteEpilogue(m);

		// Saves the caller's r8 through r0 and then copies r6 into r8. The map is told about r8
		// first so later lookups account for the change.
		if (usesUnmappedRegisters)
		{
			registerMap.g(new int[] { 8 });
			registerMap.n(8, clobberedRegisters);
			m.t(new ThumbEncodings.MovRegister { Rd = 0u, Rm = 8u }.ToInstruction());
			m.i(46081u, "push {r0}", null);
			m.t(new ThumbEncodings.MovRegister { Rd = 8u, Rm = 6u }.ToInstruction());
		}

		if (stackAdjustment != 0)
		{
			// The map is informed of the SP change so that SP-relative locations it returns stay
			// correct after the slots are reserved.
			registerMap.o(stackAdjustment);
			m.t(new ThumbEncodings.SubSpImmediate { Imm7 = (uint)stackAdjustment }.ToInstruction());
		}

		// The pushed word, derived from the Unwinder label, is what the closing "pop {pc}"
		// consumes. Stack slot 0 therefore holds it while the program runs, which is why save
		// slots are addressed from word 1.
		m.s(BranchEncodings.AddressSubtract, unwinder, BranchEncodings.Bit32Boundary);
		m.i(46081u, "push {r0}", null);
		registerMap.g(new int[] { -1 });

		if (log != null)
		{
			log?.d("");
			log?.d("Register-level tracing program:");
			using (log?.e())
			{
				foreach (StreamCommand insn in program)
				{
					StreamCommand.PushPop pushPop = insn as StreamCommand.PushPop;
					// Obsolete push/pop entries are left out of the listing; comment commands
					// render themselves through WriteTo.
					if (pushPop == null || !pushPop.IsObsolete)
					{
						StreamCommand.CommentOp comment = insn as StreamCommand.CommentOp;
						if (comment != null)
							comment.WriteTo(log);
						else
							log?.d(insn.ToString());
					}
				}
			}
			log?.d("");
			log?.d("Low-level tracing program:");
		}

		{
			TraceProgramEmitter outputter = new TraceProgramEmitter(m, input.e, this.DefaultStringLength, UseThumb2, this.HasFPU);

			foreach (StreamCommand ins in program)
				outputter.EmitOperation(ins, registerMap);

			// Any output-pointer advance still pending must be emitted before control leaves the
			// program.
			outputter.FlushPendingAdjust();
			// r5 carries the commit address with the Thumb bit across the unwinder, whose final
			// "bx r5" jumps to it.
			m.b1(BranchEncodings.LoadLiteral, 5, "commitTransactionAddress", (uint)input.h.d.a_2() | 1u);
			m.i(48384u, "pop {pc}", null);

			if (log != null)
			{
				using (log?.e())
					m?.k(log, startOffset);
			}

			log?.d("");
		}
	}

	/// <summary>
	/// Gives PushPop commands whose State.h is set stack-ordered slots. A push takes saveSlotBase
	/// plus the current depth and deepens; a pop shallows and then takes that slot. Example with
	/// base 3: push, push, pop, pop get 3, 4, 4, 3 and the method returns 2. With no such commands
	/// it returns 0.
	/// </summary>
	private static int AssignSaveSlots(StreamCommand[] program, int saveSlotBase)
	{
		int tmpSlots = 0;
		int maxTmpSlotOffset = -1;

		foreach (StreamCommand.PushPop ins in program.OfType<StreamCommand.PushPop>())
		{
			if (ins.State?.h ?? false)
			{
				if (ins.IsPush)
				{
					ins.State.i(saveSlotBase + tmpSlots);
					maxTmpSlotOffset = Math.Max(maxTmpSlotOffset, tmpSlots++);
				}
				else
				{
					ins.State.i(saveSlotBase + (tmpSlots -= 1));
				}
			}
		}

		// A push without a matching pop, or the reverse, leaves the depth nonzero and is rejected
		// here.
		if (tmpSlots != 0)
			throw new Exception("Unbalanced save slots");

		return maxTmpSlotOffset + 1;
	}

	public int InstructionSize
	{
		get { return 4; }
	}

	/// <summary>
	/// Two bytes in little-endian order: the immediate first, then the fixed opcode byte.
	/// </summary>
	public byte[] EncodeSupervisorCall(byte imm8)
	{
		return new byte[] { imm8, 223 };
	}

	public static IAddressMap CreateRegisterMapper(VisualGDB.Backend.TraceablePlatform platform)
	{
		return new DwarfRegisterMapper(platform);
	}

	/// <summary>
	/// Requires the word at the cookie symbol to equal the work area's address, then replaces it
	/// with the new stack pointer. It then tries to find the literal that the instruction
	/// referenced from cookie+4 loads into SP and patches it too. Failures in that second step are
	/// only logged.
	/// </summary>
	public void PatchStackPointer(IMemoryAccessor memory, ElfSymbol cookieSymbol, ElfSymbol workAreaSymbol, ulong stackPointer, IndentedStringWriter log)
	{
		byte[] buffer = new byte[4];
		memory.e(cookieSymbol.d, buffer, 0, 4);
		uint oldSP = BitConverter.ToUInt32(buffer, 0);
		log?.d(string.Format("Old stack pointer stored in {0} @0x{1:x8} is 0x{2:x8}", cookieSymbol.f, cookieSymbol.d, oldSP));

		// A mismatch means the cookie does not hold the expected initial value, so placement is
		// refused before anything is written.
		if (oldSP != workAreaSymbol.d)
			throw new Exception(string.Format("The address of {0} is 0x{1:x8}, however the first entry of 0x{2:x8} is 0x{3:x8}. Tracing work area cannot be placed automatically. Please consider declaring a large global variable and configuring {4} to place the work area inside it.", workAreaSymbol.f, workAreaSymbol.d, cookieSymbol.d, oldSP, "VisualGDB"));

		// GetBytes(ulong) yields 8 bytes; only the first 4 are written, which are the low 32 bits
		// on a little-endian host.
		memory.a_2(cookieSymbol.d, BitConverter.GetBytes(stackPointer), 0, 4);

		memory.e(cookieSymbol.d + 4ul, buffer, 0, 4);
		try
		{
			// The word at cookie+4 is treated as a code address, and its Thumb bit is cleared so
			// the instruction is read from its real location.
			uint initialInstruction = BitConverter.ToUInt32(buffer, 0) & ~1U;
			memory.e(initialInstruction, buffer, 0, 4);

			uint loadAddress = 0U;
			ThumbEncodings.LdrLiteral ldr;
			// The literal address is the word-aligned instruction address plus 4 plus the scaled
			// offset. Example: an instruction at 0x08000102 with a field value of 5 gives
			// 0x08000100 + 4 + 20 = 0x08000118. If neither form decodes, the address stays 0 and
			// nothing is patched.
			if (ThumbEncodings.LdrLiteral.TryDecode(buffer, 0, out ldr))
				loadAddress = (initialInstruction & ~3U) + 4U + ldr.Rt * 4U;
			else
			{
				ThumbEncodings.WideLdrLiteral wideLdr;
				if (ThumbEncodings.WideLdrLiteral.TryDecode(buffer, 0, out wideLdr))
					loadAddress = (initialInstruction & ~3U) + 4U + EncodingHelpers.g(wideLdr.Offset, false);
			}

			if (loadAddress != 0)
			{
				memory.e(loadAddress, buffer, 0, 4);

				// The literal is patched only if it still holds the old SP value, so an unrelated
				// load is left alone.
				if (BitConverter.ToUInt32(buffer, 0) == oldSP)
				{
					log?.d(string.Format("Patching the 'ldr sp, ={0}' instruction with immediate stored at 0x{1:x8}", workAreaSymbol.f, loadAddress));
					memory.a_2(loadAddress, BitConverter.GetBytes(stackPointer), 0, 4);
				}
			}
		}
		catch (Exception ex)
		{
			log?.d("Failed to patch the initial sp loading instruction " + ex.Message);
		}
	}

	/// <summary>
	/// Writes one jump veneer per shard into a single heap block and returns a shard object per
	/// veneer, in input order. All code is written to target memory in one call after the loop.
	/// Example: 3 shards without Thumb-2 need 36 bytes, with veneers at region.c, +12 and +24.
	/// </summary>
	public Shard[] CreateShardVeneers(Shard[] shards, Heap heap)
	{
		Shard[] ret = new Shard[shards.Length];

		int veneerSize = this.UseThumb2 ? 8 : 12;

		byte[] veneerCode = new byte[shards.Length * veneerSize];
		Heap.Region? buffer = heap.c((uint)veneerCode.Length, 4u);
		if (!buffer.HasValue)
			throw new Exception(string.Format("Failed to allocate {0} bytes for shard veneers", veneerCode.Length));

		Heap.Region region = buffer.Value;

		for (int i = 0; i < shards.Length; i++)
		{
			if (this.UseThumb2)
			{
				// With Thumb-2 a veneer is a wide literal load into PC followed by the 4-byte
				// target address with the Thumb bit set.
				new ThumbEncodings.WideLdrLiteral { Register = 15u, Offset = 0u }.Emit(veneerCode, i * veneerSize);

				BitConverter.GetBytes((uint)shards[i].a_2() | 1U).CopyTo(veneerCode, i * veneerSize + 4);
			}
			else
			{
				// These three halfwords use the encodings annotated at 109, 111 and 112. The
				// veneer loads the target into r0, writes it over the saved r1 slot and pops {r0,
				// pc}. The literal sits at offset 8.
				BitConverter.GetBytes((ushort)46083).CopyTo(veneerCode, i * veneerSize);

				new ThumbEncodings.LdrLiteral { Register = 0u, Rt = 1u }.Emit(veneerCode, i * veneerSize + 2);

				BitConverter.GetBytes((ushort)36865).CopyTo(veneerCode, i * veneerSize + 4);
				BitConverter.GetBytes((ushort)48385).CopyTo(veneerCode, i * veneerSize + 6);
				BitConverter.GetBytes((uint)shards[i].a_2() | 1U).CopyTo(veneerCode, i * veneerSize + 8);
			}

			ret[i] = new ShardVeneer(region.c + (uint)(i * veneerSize), veneerSize);
		}

		heap.m.a_2(region.c, veneerCode, 0, veneerCode.Length);

		return ret;
	}

	public ElfFile2.LoadedElf LoadShardProgram(ElfFile2.ElfLayout layout, Heap heap)
	{
		int ThumbSize = UseThumb2 ? 2 : 1;

		// The name combines the Thumb variant (1 or 2) and the output mode, for example
		// "TracingShards_Thumb2_" followed by the mode name and ".elf".
		string shardFile = string.Format("TracingShards_Thumb{0}_{1}.elf", ThumbSize, this.TraceOutputMode);
		return ElfFile2.LoadedElf.f(AppHost.w3("TracingShards\\" + shardFile), layout, heap);
	}


	/// <summary>
	/// Stores the jump target in the word at r6+0x18 so execution continues there instead of at the
	/// next instruction.
	/// </summary>
	private class UnconditionalJumpEpilogue : ITraceEpilogue
	{
		uint Target;

		public UnconditionalJumpEpilogue(uint target)
		{
			this.Target = target;
		}

		public void WriteEpilogue(InstructionWriter m)
		{
			m.b1(BranchEncodings.LoadLiteral, 0, "unconditionalJumpAddr", Target);
			m.i(25008u, "str r0, [r6, #0x18]", null);
		}
	}

	private class CallEpilogue : ITraceEpilogue
	{
		uint Address;
		uint Target;

		public CallEpilogue(uint address, uint target)
		{
			this.Address = address;
			this.Target = target;
		}

		public void WriteEpilogue(InstructionWriter m)
		{
			m.b1(BranchEncodings.LoadLiteral, 0, "unconditionalCallAddr", Target);
			m.i(25008u, "str r0, [r6, #0x18]", null);
			// The return address is the call's address plus 4 with the Thumb bit set, stored at
			// r6+0x14. Example: a call at 0x08000200 stores 0x08000205.
			m.b1(BranchEncodings.LoadLiteral, 0, "unconditionalCallAddr", Address + 4u | 1u);
			m.i(24944u, "str r0, [r6, #0x14]", null);
		}
	}

	private class LabelEpilogue : ITraceEpilogue
	{
		LabelReference label;

		public LabelEpilogue(LabelReference label)
		{
			this.label = label;
		}

		public void WriteEpilogue(InstructionWriter m)
		{
			// Stores an address computed from the relocated-instruction label, so execution
			// continues in the relocated copy.
			m.s(BranchEncodings.AddressSubtract, label, 0ul);
			m.i(25008u, "str r0, [r6, #0x18]", null);
		}
	}

	/// <summary>
	/// Translates StreamCommands into Thumb instructions, one command at a time. It keeps offset
	/// trackers for the output pointer (r2) and the source base (r7) across commands, so commands
	/// must be emitted in program order.
	/// </summary>
	private class TraceProgramEmitter
	{
		private InstructionWriter writer;
		private ElfFile2.ElfSymbols symbols;
		private readonly int defaultStringLength;
		private readonly bool useThumb2;
		private readonly bool hasFPU;
		private RegisterOffsetTracker outputTracker;
		private bool forceLiteral;
		private uint stretchSize;
		private const int ValueRegister = 0;
		private const int BaseRegister = 7;
		private const int SourceRegister = 7;
		private const int CounterRegister = 5;
		private const uint ByteSize = 1u;
		/// <summary>
		/// A struct, so every assignment copies it. Repeat regions and push/pop states store
		/// snapshots that are restored later.
		/// </summary>
		private RegisterOffsetTracker sourceTracker = new RegisterOffsetTracker(StreamCommand.AdvanceUnit.Words, false);
		private bool baseRegisterIntact = true;

		public TraceProgramEmitter(InstructionWriter writer, ElfFile2.ElfSymbols symbols, int defaultStringLength, bool useThumb2, bool hasFPU)
		{
			this.writer = writer;
			this.symbols = symbols;
			this.defaultStringLength = defaultStringLength;
			this.useThumb2 = useThumb2;
			this.hasFPU = hasFPU;
			// Without Thumb-2 the output tracker is virtual and writes byte by byte; with Thumb-2
			// it uses sized stores.
			this.outputTracker = new RegisterOffsetTracker(StreamCommand.AdvanceUnit.Bytes, !useThumb2);
		}

		private void LoadValue(int register, uint value)
		{
			Relocations.LoadConstant(register, value, this.writer, this.forceLiteral);
		}

		private static int GetSizeShift(uint byteCount)
		{
			switch (byteCount)
			{
				case 1:
					return 0;
				case 2:
					return 1;
				case 4:
					return 2;
				default:
					throw new ArgumentException("Invalid byte count: " + byteCount.ToString());
			}
		}

		/// <summary>
		/// Counts trailing zero bits until the value reaches 1. Examples: 8 gives shift 3 and true;
		/// 12 gives false. 0 and any value from 2^31 upward also return false, because the loop
		/// stops at shift 31.
		/// </summary>
		private static bool TryGetPowerOfTwo(uint value, out uint shift)
		{
			shift = 0u;
			while (shift < 31u)
			{
				if (value == 1u)
					return true;
				if ((value & 1u) != 0u)
					return false;
				value >>= 1;
				shift++;
			}
			return false;
		}

		/// <summary>
		/// Each command type selects one branch. CommentOp produces no code, and any other unlisted
		/// type throws.
		/// </summary>
		internal void EmitOperation(StreamCommand command, RegisterMap registerMap)
		{
			// Starting a stretch flushes the previous output advance. For a nonzero size, r0 gets
			// the size before the call to symbols.k, as at every call to it that precedes a write.
			// The output tracker then restarts at offset 0.
			StreamCommand.BeginStretch2 stretch = command as StreamCommand.BeginStretch2;
			if (stretch != null)
			{
				FlushPendingAdjust();
				stretchSize = stretch.Evaluate();
				if (stretchSize != 0u)
				{
					LoadValue(0, stretchSize);
					writer.s(BranchEncodings.BranchWithLink, symbols.k.f_2(), 0ul);
				}
				outputTracker.Reset(0);
				return;
			}

			StreamCommand.Advance2 advance = command as StreamCommand.Advance2;
			if (advance != null)
			{
				// An advance only records the target offset; code is emitted only when AdvanceTo
				// cannot keep the offset folded into later accesses.
				if (advance.Unit == StreamCommand.AdvanceUnit.Bytes)
				{
					outputTracker.AdvanceTo(advance.Amount, GetSizeShift(advance.Divisor), writer);
					return;
				}
				sourceTracker.AdvanceTo(advance.Amount, GetSizeShift(advance.Divisor), writer);
				return;
			}

			StreamCommand.LoadConst2 loadConst = command as StreamCommand.LoadConst2;
			if (loadConst != null)
			{
				// Constant operands go to r0 and register operands to r7. Loading r7 gives it a
				// new base, so the source tracker restarts.
				LoadValue((int)GetRegister(loadConst.Kind), (uint)loadConst.Value);
				if (loadConst.Kind == StreamCommand.OperandKind.Register)
					sourceTracker.Reset(0);
				return;
			}

			StreamCommand.StoreBytes storeBytes = command as StreamCommand.StoreBytes;
			if (storeBytes != null)
			{
				// Writes r0 at the output pointer plus the pending offset.
				outputTracker.EmitStore(writer, 0u, storeBytes.Bytes);
				return;
			}

			StreamCommand.LoadReg loadReg = command as StreamCommand.LoadReg;
			if (loadReg != null)
			{
				// Loading into r7 means LoadSpecial2 can no longer rely on r7 holding the buffer
				// base.
				uint target = GetRegister(loadReg.Kind);
				if (loadReg.Kind == StreamCommand.OperandKind.Register)
					baseRegisterIntact = false;

				RegisterMap.RegisterLocation location = registerMap.h(loadReg.Value);
				if (loadReg.Kind == StreamCommand.OperandKind.Register)
					sourceTracker.Reset(0);

				RegisterMap.RegisterLocation.b inRegister = location as RegisterMap.RegisterLocation.b;
				if (inRegister != null)
				{
					// Register 13 would only give the trace code's own SP, so the original value
					// cannot be reproduced.
					if (inRegister.c == 13)
						throw new Exception("The original SP value has not been preserved");

					if (inRegister.c >= 16)
					{
						// Indices from 16 up are floating-point registers, as produced by
						// DwarfRegisterMapper. Crn takes the pair index and Opcode2 selects the
						// odd half. Example: index 21 gives fpIndex 5, Crn 2 and Opcode2 4.
						uint fpIndex = (uint)(inRegister.c - 16);
						writer.t(new ThumbEncodings.CoprocessorToRegister { CoprocessorNumber = 10u, Crm = 0u, Crn = fpIndex >> 1, Rt = target, Opcode1 = 0u, Opcode2 = (fpIndex & 1u) << 2 }.ToInstruction());
					}
					else
					{
						writer.t(new ThumbEncodings.MovRegister { Rd = target, Rm = (uint)inRegister.c }.ToInstruction());
					}

					// Loads the saved exception LR, shifts it so bit 4 lands in the sign bit, and
					// skips the add of 72 when that bit is set. The LR must be in an SP slot that
					// fits an 8-bit offset.
					if (inRegister.kml && hasFPU)
					{
						RegisterMap.RegisterLocation.a savedLr = registerMap.h(-2) as RegisterMap.RegisterLocation.a;
						if (savedLr == null || savedLr.b != 13 || savedLr.kmk > 255)
							throw new Exception("Exception LR saved to an unknown location");

						writer.t(new ThumbEncodings.LdrSpImmediate { Rt = 6u, Imm8 = (uint)savedLr.kmk }.ToInstruction());
						writer.t(new ThumbEncodings.LslImmediate { Rd = 6u, Rm = 6u, Imm5 = 27u }.ToInstruction());
						LabelReference noFPRegisters = writer.e(BranchEncodings.BranchIfNegative, "HasNoFPRegisters", 0ul, null);
						writer.t(new ThumbEncodings.AddImmediate8 { Rdn = target, Imm8 = 72u }.ToInstruction());
						writer.l(noFPRegisters, 0);
					}

					// The location's adjustment is added to the loaded value, limited to what an
					// 8-bit immediate can hold.
					int adjustment = inRegister.a;
					if (Math.Abs(adjustment) > 255)
						throw new Exception(string.Format("Register adjustment (r{0} + {1}) too big", inRegister.c, adjustment));

					// For r7 no add is emitted. The tracker is rewound instead, so later loads
					// absorb the offset: an adjustment of 8 sets the physical offset to -8,
					// meaning r7 sits 8 bytes before the logical base.
					if (loadReg.Kind == StreamCommand.OperandKind.Register)
					{
						sourceTracker.Rewind(adjustment);
						return;
					}

					if (adjustment > 0)
					{
						writer.t(new ThumbEncodings.AddImmediate8 { Rdn = target, Imm8 = (uint)adjustment }.ToInstruction());
						return;
					}

					if (adjustment < 0)
					{
						writer.t(new ThumbEncodings.SubImmediate8 { Rdn = target, Imm8 = (uint)(-adjustment) }.ToInstruction());
						return;
					}
					return;
				}

				RegisterMap.RegisterLocation.a onStack = location as RegisterMap.RegisterLocation.a;
				if (onStack != null)
				{
					if (onStack.b == 13)
					{
						// kmk is a word index here. Below 255 it fits the SP-relative load;
						// otherwise r6 holds kmk*4 and a register-offset load is used.
						if (onStack.kmk < 255 && !forceLiteral)
						{
							writer.t(new ThumbEncodings.LdrSpImmediate { Rt = target, Imm8 = (uint)onStack.kmk }.ToInstruction());
							return;
						}

						// r6 is the scratch register for every large offset in this emitter, so
						// its previous value is lost.
						LoadValue(6, (uint)(onStack.kmk * 4));
						writer.t(new ThumbEncodings.MovRegister { Rd = target, Rm = 13u }.ToInstruction());
						writer.t(new ThumbEncodings.LdrRegister { Value = target, Rm = target << 3 | 6u }.ToInstruction());
						return;
					}

					if (onStack.kmk < 128 && !forceLiteral)
					{
						writer.t(new ThumbEncodings.MovRegister { Rd = target, Rm = (uint)onStack.b }.ToInstruction());
						writer.t(new ThumbEncodings.LdrImmediate { Rt = target, Imm5 = EncodingHelpers.b(target, (uint)onStack.kmk, 2) }.ToInstruction());
						return;
					}

					writer.t(new ThumbEncodings.MovRegister { Rd = target, Rm = (uint)onStack.b }.ToInstruction());
					LoadValue(6, (uint)onStack.kmk);
					writer.t(new ThumbEncodings.AddRegister { Rd = target, Rm = 6u, Rn = target }.ToInstruction());
					writer.t(new ThumbEncodings.LdrImmediate { Rt = target, Imm5 = EncodingHelpers.b(target, 0u, 2) }.ToInstruction());
					return;
				}

				throw new Exception("Unknown register location: " + location?.ToString());
			}

			StreamCommand.LoadSpecial2 loadSpecial = command as StreamCommand.LoadSpecial2;
			if (loadSpecial != null)
			{
				// LoadSpecial2 reads fields at fixed offsets from r7 and is valid only until a
				// register LoadReg overwrites r7.
				if (!baseRegisterIntact)
					throw new Exception("Cannot load buffer field after using LoadBase");

				writer.t(new ThumbEncodings.LdrImmediate { Rt = 0u, Imm5 = EncodingHelpers.b(7u, loadSpecial.Offset, 2) }.ToInstruction());
				return;
			}

			StreamCommand.AddConst2 addConst = command as StreamCommand.AddConst2;
			if (addConst != null)
			{
				// Register adds are folded into the source tracker. Other adds use an 8-bit add or
				// subtract for magnitudes 1..255, or go through r6. A zero constant emits nothing
				// unless forceLiteral is set.
				if (addConst.Register == StreamCommand.OperandKind.Register)
				{
					sourceTracker.Rewind(addConst.Constant);
					return;
				}

				uint register = GetRegister(addConst.Register);
				if (addConst.Constant > 0 && addConst.Constant <= 255 && !forceLiteral)
				{
					writer.t(new ThumbEncodings.AddImmediate8 { Rdn = register, Imm8 = (byte)addConst.Constant }.ToInstruction());
					return;
				}

				if (addConst.Constant < 0 && -addConst.Constant <= 255 && !forceLiteral)
				{
					writer.t(new ThumbEncodings.SubImmediate8 { Rdn = register, Imm8 = (byte)(-addConst.Constant) }.ToInstruction());
					return;
				}

				if (addConst.Constant != 0 || forceLiteral)
				{
					LoadValue(6, (uint)addConst.Constant);
					writer.t(new ThumbEncodings.AddRegister { Rd = register, Rm = register, Rn = 6u }.ToInstruction());
				}
				return;
			}

			StreamCommand.LoadFromBase loadFromBase = command as StreamCommand.LoadFromBase;
			if (loadFromBase != null)
			{
				// The source pointer is advanced first so the load's immediate offset fits. A load
				// into r7 replaces the base, so the tracker is reset afterwards.
				sourceTracker.AdvanceTo(loadFromBase.Offset, GetSizeShift(loadFromBase.Width), writer);
				sourceTracker.EmitLoad(writer, GetRegister(loadFromBase.Source), loadFromBase.Width);
				if (loadFromBase.Source == StreamCommand.OperandKind.Register)
					sourceTracker.Reset(0);
				return;
			}

			StreamCommand.PushPop pushPop = command as StreamCommand.PushPop;
			if (pushPop != null)
			{
				// A null state or a negative slot emits nothing. Slot n is stack word n+1, because
				// word 0 holds the value pushed before the program starts.
				int slot = pushPop.State?.c ?? -1;
				if (slot >= 0)
				{
					// For the Default mode the r7 tracker is saved with the push and restored by
					// the pop, so its offsets match the reloaded value.
					if (pushPop.IsPush)
					{
						writer.t(new ThumbEncodings.StrSpImmediate { Imm8 = GetStackRegister(pushPop.Mode), Rt = (uint)(slot + 1) }.ToInstruction());
						if (pushPop.Mode == StreamCommand.StackKind.Default)
							pushPop.State.g = sourceTracker;
					}
					else
					{
						writer.t(new ThumbEncodings.LdrSpImmediate { Rt = GetStackRegister(pushPop.Mode), Imm8 = (uint)(slot + 1) }.ToInstruction());
						if (pushPop.Mode == StreamCommand.StackKind.Default)
							sourceTracker = (RegisterOffsetTracker)pushPop.State.g;
					}
				}
				return;
			}

			StreamCommand.BeginRepeat beginRepeat = command as StreamCommand.BeginRepeat;
			if (beginRepeat != null)
			{
				// The region's s amount is applied before the loop. Unless the region is a
				// StreamCommand.k, the output advance is flushed, because each iteration then
				// moves r2 for real.
				sourceTracker.Rewind(beginRepeat.Region.s);
				if (!(beginRepeat.Region is StreamCommand.k))
					FlushPendingAdjust();

				StreamCommand.StridedRepeat strided = beginRepeat.Region as StreamCommand.StridedRepeat;
				if (strided != null)
				{
					LoadValue(5, (uint)strided.Count);
				}
				else
				{
					StreamCommand.RangedRepeat ranged = beginRepeat.Region as StreamCommand.RangedRepeat;
					if (ranged != null)
						ranged.b = EmitRangeCheck(ranged.Source);
					else
						throw new NotSupportedException("Unsupported repeat scope: " + beginRepeat.Region?.ToString());
				}

				// Trackers are snapshotted at the loop start so EndRepeat can compute how far each
				// pointer moved in one iteration.
				writer.l(beginRepeat.Region.a = new LabelReference("LoopStart"), 0);
				beginRepeat.Region.i = sourceTracker;
				beginRepeat.Region.r = outputTracker;
				return;
			}

			StreamCommand.EndRepeat endRepeat = command as StreamCommand.EndRepeat;
			if (endRepeat != null)
			{
				// Brings r7 to the snapshot position plus Region.n for the next iteration.
				// Example: snapshot physical 0, current physical 12 and n = 16 give delta 4,
				// emitted as an add of 4.
				int delta = sourceTracker.DistanceTo((RegisterOffsetTracker)endRepeat.Region.i, endRepeat.Region.n);
				if (delta != 0)
					AdjustRegister(7u, delta);

				StreamCommand.k fixedRegion = endRepeat.Region as StreamCommand.k;
				if (fixedRegion != null)
				{
					// For a StreamCommand.k region r2 is adjusted the same way. Restoring the
					// snapshot and rewinding by a times c accounts for the output written by all
					// iterations.
					delta = outputTracker.DistanceTo((RegisterOffsetTracker)endRepeat.Region.r, (uint)fixedRegion.a);
					if (delta != 0)
						AdjustRegister(GetAdjustableRegister(StreamCommand.AdvanceUnit.Bytes), delta);
					outputTracker = (RegisterOffsetTracker)endRepeat.Region.r;
					outputTracker.Rewind(-(fixedRegion.a * fixedRegion.c));
				}
				else
				{
					FlushPendingAdjust();
				}

				// r5 counts down. The loop branch uses the narrow encoding when it reaches,
				// otherwise the wide encoding (Thumb-2) or the simulated one.
				writer.t(new ThumbEncodings.SubImmediate8 { Rdn = 5u, Imm8 = 1u }.ToInstruction());
				if (BranchEncodings.BranchIfNotEqual.CanEncode(writer.a1(endRepeat.Region.a)))
					writer.s(BranchEncodings.BranchIfNotEqual, endRepeat.Region.a, 0ul);
				else if (useThumb2)
					writer.s(BranchEncodings.WideBranchIfNotEqual, endRepeat.Region.a, 0ul);
				else
					writer.s(BranchEncodings.SimulatedBranchIfNotEqual, endRepeat.Region.a, 0ul);

				// After the loop the tracker returns to the snapshot, corrected by s + m. Any end
				// label from a ranged check is bound here, so a failed check skips the loop.
				sourceTracker = (RegisterOffsetTracker)endRepeat.Region.i;
				sourceTracker.Rewind(-(endRepeat.Region.s + endRepeat.Region.m));
				if (endRepeat.Region.b != null)
					writer.l(endRepeat.Region.b, 0);
				return;
			}

			StreamCommand.ConditionalBlock conditional = command as StreamCommand.ConditionalBlock;
			if (conditional != null)
			{
				// Always blocks pass Body.c.b in r0 and Body.c.c minus 1 in r6 to symbols.i.
				if (conditional.Condition == StreamCommand.ConditionalBlock.BlockCondition.Always)
				{
					LoadValue(0, (uint)conditional.Body.c.b);
					LoadValue(6, (uint)(conditional.Body.c.c - 1));
					writer.s(BranchEncodings.BranchWithLink, symbols.i.f_2(), 0ul);
					return;
				}

				// IfSet tests r0 and records a forward branch taken when r0 is zero. IfClear must
				// come later for the same body, to bind that label and revisit the recorded
				// branch.
				if (conditional.Condition == StreamCommand.ConditionalBlock.BlockCondition.IfSet)
				{
					writer.t(new ThumbEncodings.Test { Rm = 0u, Rn = 0u }.ToInstruction());
					conditional.Body.f = writer.c1;
					conditional.Body.g = writer.e(BranchEncodings.BranchIfEqual, "ConditionIsFalse", 0ul, null);
					return;
				}

				if (conditional.Condition == StreamCommand.ConditionalBlock.BlockCondition.IfClear)
				{
					writer.l(conditional.Body.g, 0);
					if (useThumb2)
					{
						writer.b(conditional.Body.f, BranchEncodings.BranchIfEqual, BranchEncodings.WideBranchIfEqual);
						return;
					}
					writer.b(conditional.Body.f, BranchEncodings.BranchIfEqual, BranchEncodings.SimulatedBranchIfEqual);
					return;
				}

				throw new InvalidOperationException("Invalid conditional operation: " + conditional.Condition.ToString());
			}

			StreamCommand.StoreString2 storeString = command as StreamCommand.StoreString2;
			if (storeString != null)
			{
				// An advance with sizeShift -1 moves r7 fully to the string address. This matters
				// because symbols.g receives it as a plain pointer.
				sourceTracker.AdvanceTo(storeString.Address, -1, writer);
				// A negative length selects the configured default length.
				LoadValue(6, (uint)(storeString.Length < 0 ? defaultStringLength : storeString.Length));
				writer.i(46082u, "push {r1}", null);
				writer.s(BranchEncodings.BranchWithLink, symbols.g.f_2(), 0ul);
				writer.i(48130u, "pop {r1}", null);
				writer.i(17926u, "mov r6, r0", null);
				writer.s(BranchEncodings.BranchWithLink, symbols.k.f_2(), 0ul);
				writer.s(BranchEncodings.BranchWithLink, symbols.hgm.f_2(), 0ul);
				return;
			}

			StreamCommand.StoreStack storeStack = command as StreamCommand.StoreStack;
			if (storeStack != null)
			{
				// Uses the same one-word offset as push/pop slots, so Slot 0 maps to stack word 1.
				writer.t(new ThumbEncodings.StrSpImmediate { Imm8 = 0u, Rt = 1u + storeStack.Slot }.ToInstruction());
				return;
			}

			StreamCommand.RawCommand raw = command as StreamCommand.RawCommand;
			if (raw != null)
			{
				EmitRawCommand(raw);
				return;
			}

			if (!(command is StreamCommand.CommentOp))
				throw new NotSupportedException("Invalid register-level instruction: " + command?.ToString());
		}

		/// <summary>
		/// Reads the saved length from slot 1 + d into r6, scales it by hjj, clamps it to e, and
		/// forms the byte count r0 = r6 * b for symbols.h. A zero result writes the invalid-memory
		/// marker; otherwise a length header is written and symbols.hgm is called with r6 scaled by
		/// b.
		/// </summary>
		private void EmitRawCommand(StreamCommand.RawCommand raw)
		{
			sourceTracker.AdvanceTo(raw.Data.a, -1, writer);
			writer.t(new ThumbEncodings.LdrSpImmediate { Rt = 6u, Imm8 = 1u + raw.Data.d }.ToInstruction());
			EmitMultiply(6u, 6u, raw.Data.hjj, 0u);
			EmitClamp(6u, raw.Data.e, 0u);
			EmitMultiply(0u, 6u, raw.Data.b, uint.MaxValue);

			uint shift;
			// A power-of-two factor allows r0 to be rebuilt with one shift after the call; any
			// other factor preserves r0 with push/pop.
			bool isPowerOfTwo = TryGetPowerOfTwo(raw.Data.b, out shift);
			if (!isPowerOfTwo)
				writer.i(46081u, "push {r0}", null);

			writer.s(BranchEncodings.BranchWithLink, symbols.h.f_2(), 0ul);
			writer.t(new ThumbEncodings.Test { Rm = 0u, Rn = 0u }.ToInstruction());

			if (isPowerOfTwo)
				EmitMultiply(0u, 6u, raw.Data.b, uint.MaxValue);
			else
				writer.i(48129u, "pop {r0}", null);

			LabelReference validated = writer.e(BranchEncodings.BranchIfNotEqual, "MemoryValidated", 0ul, null);
			LabelReference end = EmitInvalidMemoryMarker();
			writer.l(validated, 0);
			EmitLength(6u, true);
			EmitMultiply(6u, 6u, raw.Data.b, uint.MaxValue);
			writer.s(BranchEncodings.BranchWithLink, symbols.hgm.f_2(), 0ul);
			writer.l(end, 0);
		}

		/// <summary>
		/// Calls symbols.k with r0 = 1, writes a single zero byte at r2 and advances r2. It returns
		/// an unbound forward branch whose label the caller places after the valid-data path.
		/// </summary>
		private LabelReference EmitInvalidMemoryMarker()
		{
			uint outputRegister = GetAdjustableRegister(StreamCommand.AdvanceUnit.Bytes);
			LoadValue(0, 1u);
			writer.s(BranchEncodings.BranchWithLink, symbols.k.f_2(), 0ul);
			LoadValue(0, 0u);
			writer.t(new ThumbEncodings.StrbImmediate { Rt = 0u, Imm5 = EncodingHelpers.b(outputRegister, 0u, 0) }.ToInstruction());
			writer.t(new ThumbEncodings.AddImmediate8 { Rdn = outputRegister, Imm8 = 1u }.ToInstruction());
			return writer.e(BranchEncodings.UnconditionalBranch, "End", 0ul, null);
		}

		/// <summary>
		/// Caps the register at limit using an unsigned compare and a branch when lower. Example:
		/// limit 100 turns 150 into 100 and leaves 40 unchanged. Limits above 255 need a low
		/// temporary register.
		/// </summary>
		private void EmitClamp(uint register, uint limit, uint tempRegister)
		{
			if (limit <= 255u)
			{
				writer.t(new ThumbEncodings.CompareImmediate { Rn = register, Imm8 = limit }.ToInstruction());
			}
			else
			{
				writer.b1(BranchEncodings.LoadLiteral, (int)tempRegister, "", limit);
				writer.i(17024u | register | tempRegister << 3, string.Format("cmp r{0}, r{1}", register, tempRegister), null);
			}

			LabelReference valueFits = writer.e(BranchEncodings.BranchIfLowUnsigned, "ValueFits", 0ul, null);
			if (limit <= 255u)
				LoadValue((int)register, limit);
			else
				writer.t(new ThumbEncodings.MovRegister { Rd = register, Rm = tempRegister }.ToInstruction());

			writer.l(valueFits, 0);
		}

		/// <summary>
		/// Values below 255 get a single length byte. Larger values get a 0xFF byte followed by a
		/// 4-byte little-endian length. Example: 300 becomes FF 2C 01 00 00. With addToR0 set, the
		/// header size (5 or 1) is added to the byte count already in r0.
		/// </summary>
		private void EmitLength(uint lengthRegister, bool addToR0)
		{
			uint outputRegister = GetAdjustableRegister(StreamCommand.AdvanceUnit.Bytes);
			writer.t(new ThumbEncodings.CompareImmediate { Rn = lengthRegister, Imm8 = 255u }.ToInstruction());
			LabelReference shortLength = writer.e(BranchEncodings.BranchIfLowUnsigned, "StoreShortLength", 0ul, null);

			if (addToR0)
				writer.t(new ThumbEncodings.AddImmediate8 { Rdn = 0u, Imm8 = 5u }.ToInstruction());
			else
				LoadValue(0, 5u);

			writer.s(BranchEncodings.BranchWithLink, symbols.k.f_2(), 0ul);
			writer.t(new ThumbEncodings.MovImmediate { Rd = 0u, Imm8 = 255u }.ToInstruction());
			writer.t(new ThumbEncodings.StrbImmediate { Rt = 0u, Imm5 = EncodingHelpers.b(outputRegister, 0u, 0) }.ToInstruction());

			if (useThumb2)
			{
				writer.t(new ThumbEncodings.AddImmediate8 { Rdn = outputRegister, Imm8 = 1u }.ToInstruction());
				writer.t(new ThumbEncodings.StrImmediate { Rt = lengthRegister, Imm5 = EncodingHelpers.b(outputRegister, 0u, 0) }.ToInstruction());
				writer.t(new ThumbEncodings.AddImmediate8 { Rdn = outputRegister, Imm8 = 4u }.ToInstruction());
			}
			else
			{
				// Without Thumb-2 the 32-bit length is written one byte at a time, shifting r0
				// right by 8 between stores.
				writer.t(new ThumbEncodings.MovRegister { Rd = 0u, Rm = lengthRegister }.ToInstruction());
				for (uint i = 0u; i < 4u; i++)
				{
					writer.t(new ThumbEncodings.StrbImmediate { Rt = 0u, Imm5 = EncodingHelpers.b(outputRegister, i + 1u, 0) }.ToInstruction());
					if (i < 3u)
						writer.t(new ThumbEncodings.LsrImmediate { Rd = 0u, Rm = 0u, Imm5 = 8u }.ToInstruction());
				}
				writer.t(new ThumbEncodings.AddImmediate8 { Rdn = outputRegister, Imm8 = 5u }.ToInstruction());
			}

			LabelReference lengthStored = writer.e(BranchEncodings.UnconditionalBranch, "LengthStored", 0ul, null);
			writer.l(shortLength, 0);

			if (addToR0)
				writer.t(new ThumbEncodings.AddImmediate8 { Rdn = 0u, Imm8 = 1u }.ToInstruction());
			else
				LoadValue(0, 1u);

			writer.s(BranchEncodings.BranchWithLink, symbols.k.f_2(), 0ul);
			writer.t(new ThumbEncodings.StrbImmediate { Rt = lengthRegister, Imm5 = EncodingHelpers.b(outputRegister, 0u, 0) }.ToInstruction());
			// r2 is the output register that GetAdjustableRegister returns for bytes.
			writer.t(new ThumbEncodings.AddImmediate8 { Rdn = 2u, Imm8 = 1u }.ToInstruction());
			writer.l(lengthStored, 0);
		}

		/// <summary>
		/// Loads the element count from slot 1 + a into r5, scales it by c, clamps it to b, and
		/// forms the byte size in r6. r0 gets d.b for symbols.i. On a zero result the
		/// invalid-memory marker is written and its end label is returned for EndRepeat to bind;
		/// otherwise the count's length header is written.
		/// </summary>
		private LabelReference EmitRangeCheck(ChainNode.ValueRange range)
		{
			writer.t(new ThumbEncodings.LdrSpImmediate { Rt = 5u, Imm8 = 1u + range.a }.ToInstruction());
			EmitMultiply(5u, 5u, range.c, 6u);
			EmitClamp(5u, range.b, 6u);
			EmitMultiply(6u, 5u, range.f, uint.MaxValue);

			// Adds the difference between f and d.c to the size in r6 when it is positive.
			uint extra = (uint)((long)range.f - range.d.c);
			if (extra > 0u)
			{
				if (extra <= 255u)
				{
					writer.t(new ThumbEncodings.AddImmediate8 { Rdn = 6u, Imm8 = extra }.ToInstruction());
				}
				else
				{
					LoadValue(0, extra);
					writer.t(new ThumbEncodings.AddRegister { Rd = 6u, Rm = 6u, Rn = 0u }.ToInstruction());
				}
			}

			LoadValue(0, (uint)range.d.b);
			writer.s(BranchEncodings.BranchWithLink, symbols.i.f_2(), 0ul);
			writer.t(new ThumbEncodings.Test { Rm = 0u, Rn = 0u }.ToInstruction());
			LabelReference validated = writer.e(BranchEncodings.BranchIfNotEqual, "MemoryValidated", 0ul, null);
			LabelReference end = EmitInvalidMemoryMarker();
			writer.l(validated, 0);
			EmitLength(5u, false);
			return end;
		}

		/// <summary>
		/// Factors 0 and 1 become a move, or nothing when the registers match; powers of two become
		/// a shift. Example: factor 12 with destination and source both r5 and temp r6 loads 12
		/// into r6 and multiplies. Passing uint.MaxValue as temp is valid only when no temporary is
		/// needed.
		/// </summary>
		private void EmitMultiply(uint destination, uint source, uint factor, uint tempRegister)
		{
			if (factor > 1u)
			{
				uint shift;
				if (TryGetPowerOfTwo(factor, out shift))
				{
					writer.t(new ThumbEncodings.LslImmediate { Rd = destination, Rm = source, Imm5 = shift }.ToInstruction());
					return;
				}

				if (source == destination)
				{
					if (tempRegister > 7u)
						throw new Exception("Invalid temporary register: " + tempRegister.ToString());

					LoadValue((int)tempRegister, factor);
					writer.t(new ThumbEncodings.Multiply2 { Rdn = destination, Rm = tempRegister }.ToInstruction());
					return;
				}

				LoadValue((int)destination, factor);
				writer.t(new ThumbEncodings.Multiply2 { Rdn = destination, Rm = source }.ToInstruction());
				return;
			}

			if (destination != source)
				writer.t(new ThumbEncodings.MovRegister { Rd = destination, Rm = source }.ToInstruction());
		}

		/// <summary>
		/// Adds delta to the register with one 8-bit add or subtract when possible. Otherwise it
		/// loads delta into r0 as a two's-complement literal and adds it, which overwrites r0.
		/// </summary>
		private void AdjustRegister(uint register, int delta)
		{
			if (delta < 0)
			{
				if (-delta > 255 || forceLiteral)
				{
					LoadValue(0, (uint)delta);
					writer.t(new ThumbEncodings.AddRegister { Rd = register, Rm = register, Rn = 0u }.ToInstruction());
					return;
				}

				writer.t(new ThumbEncodings.SubImmediate8 { Rdn = register, Imm8 = (uint)(-delta) }.ToInstruction());
				return;
			}

			if (delta > 255 || forceLiteral)
			{
				LoadValue(0, (uint)delta);
				writer.t(new ThumbEncodings.AddRegister { Rd = register, Rm = register, Rn = 0u }.ToInstruction());
				return;
			}

			if (delta != 0)
				writer.t(new ThumbEncodings.AddImmediate8 { Rdn = register, Imm8 = (uint)delta }.ToInstruction());
		}

		private static uint GetRegister(StreamCommand.OperandKind kind)
		{
			switch (kind)
			{
				case StreamCommand.OperandKind.Constant:
					return 0u;
				case StreamCommand.OperandKind.Register:
					return 7u;
				default:
					throw new Exception("Invalid register index: " + kind.ToString());
			}
		}

		/// <summary>
		/// Bytes maps to r2, the output pointer; Words maps to r7, the source base.
		/// </summary>
		private static uint GetAdjustableRegister(StreamCommand.AdvanceUnit unit)
		{
			switch (unit)
			{
				case StreamCommand.AdvanceUnit.Bytes:
					return 2u;
				case StreamCommand.AdvanceUnit.Words:
					return 7u;
				default:
					throw new Exception("Invalid adjustable register index: " + unit.ToString());
			}
		}

		private static uint GetStackRegister(StreamCommand.StackKind kind)
		{
			switch (kind)
			{
				case StreamCommand.StackKind.Default:
					return 7u;
				case StreamCommand.StackKind.Alternate:
					return 5u;
				default:
					throw new Exception("Invalid pushable register index: " + kind.ToString());
			}
		}

		/// <summary>
		/// Moves r2 to the end of the current stretch, so stores made through folded offsets are
		/// followed by a real pointer update.
		/// </summary>
		public void FlushPendingAdjust()
		{
			outputTracker.AdvanceTo(stretchSize, -1, writer);
		}

		/// <summary>
		/// virtualOffset is the logical offset the next access targets; physicalOffset is where the
		/// register actually points. Their difference is folded into instruction immediates until
		/// an explicit add becomes necessary.
		/// </summary>
		private struct RegisterOffsetTracker
		{
			public readonly StreamCommand.AdvanceUnit register;
			private readonly bool isVirtual;
			private int virtualOffset;
			private int physicalOffset;

			/// <summary>
			/// Throws if the register is ahead of the logical offset, because the pending amount is
			/// unsigned.
			/// </summary>
			private uint PendingOffset
			{
				get
				{
					if (physicalOffset > virtualOffset)
						throw new Exception(string.Format("Inconsistent physical/virtual offsets: {0}/{1}", physicalOffset, virtualOffset));
					return (uint)(virtualOffset - physicalOffset);
				}
			}

			public RegisterOffsetTracker(StreamCommand.AdvanceUnit register, bool isVirtual = false)
			{
				virtualOffset = physicalOffset = 0;
				this.register = register;
				this.isVirtual = isVirtual;
			}

			public void Reset(int physical = 0)
			{
				virtualOffset = 0;
				physicalOffset = physical;
			}

			public void EmitStore(InstructionWriter writer, uint valueRegister, uint byteCount)
			{
				int shift = GetSizeShift(byteCount);
				uint baseRegister = GetAdjustableRegister(register);

				// Virtual stores write one byte at a time at increasing offsets and shift the
				// value right by 8 between them, so the value register is consumed. Offsets must
				// stay below 32. Example: 4 bytes at pending 3 go to offsets 3, 4, 5 and 6.
				if (isVirtual)
				{
					for (uint i = 0u; i < byteCount; i++)
					{
						if (i != 0u)
							writer.t(new ThumbEncodings.LsrImmediate { Rd = valueRegister, Rm = valueRegister, Imm5 = 8u }.ToInstruction());

						uint byteOffset = PendingOffset + i;
						if (byteOffset >= 32u)
							throw new Exception(string.Format("strb offset overflow: {0}", byteOffset));

						writer.t(new ThumbEncodings.StrbImmediate { Rt = valueRegister, Imm5 = EncodingHelpers.b(baseRegister, PendingOffset + i, 0) }.ToInstruction());
					}
					return;
				}

				// Non-virtual stores use one sized store, and GetSizeShift scales the offset for
				// halfword and word accesses.
				if (byteCount == 1u)
				{
					writer.t(new ThumbEncodings.StrbImmediate { Rt = valueRegister, Imm5 = EncodingHelpers.b(baseRegister, PendingOffset, shift) }.ToInstruction());
					return;
				}

				if (byteCount == 2u)
				{
					writer.t(new ThumbEncodings.StrhImmediate { Rt = valueRegister, Imm5 = EncodingHelpers.b(baseRegister, PendingOffset, shift) }.ToInstruction());
					return;
				}

				if (byteCount == 4u)
				{
					writer.t(new ThumbEncodings.StrImmediate { Rt = valueRegister, Imm5 = EncodingHelpers.b(baseRegister, PendingOffset, shift) }.ToInstruction());
					return;
				}

				throw new Exception("Invalid byte count: " + byteCount.ToString());
			}

			public void EmitLoad(InstructionWriter writer, uint targetRegister, uint byteCount)
			{
				int shift = GetSizeShift(byteCount);
				uint baseRegister = GetAdjustableRegister(register);

				if (byteCount == 1u)
				{
					writer.t(new ThumbEncodings.LdrbImmediate { Rt = targetRegister, Imm5 = EncodingHelpers.b(baseRegister, PendingOffset, shift) }.ToInstruction());
					return;
				}

				if (byteCount == 2u)
				{
					if (isVirtual)
						throw new NotSupportedException("Virtual byte-level loads are not supported");
					writer.t(new ThumbEncodings.LdrhImmediate { Rt = targetRegister, Imm5 = EncodingHelpers.b(baseRegister, PendingOffset, shift) }.ToInstruction());
					return;
				}

				if (byteCount == 4u)
				{
					if (isVirtual)
						throw new NotSupportedException("Virtual byte-level loads are not supported");
					writer.t(new ThumbEncodings.LdrImmediate { Rt = targetRegister, Imm5 = EncodingHelpers.b(baseRegister, PendingOffset, shift) }.ToInstruction());
					return;
				}

				throw new Exception("Invalid byte count: " + byteCount.ToString());
			}

			/// <summary>
			/// Backward moves are emitted at once. Forward moves stay pending while the next access
			/// can encode them: for virtual trackers its last byte must be within offset 31,
			/// otherwise the offset must be aligned to the access size and below 31 units once
			/// scaled. Example: word access with pending 8 emits nothing, while pending 6 emits an
			/// add of 6. A sizeShift of -1 on a non-virtual tracker always forces the add.
			/// </summary>
			public void AdvanceTo(uint offset, int sizeShift, InstructionWriter writer)
			{
				virtualOffset = (int)offset;
				uint baseRegister = GetAdjustableRegister(register);

				// Moves of 255 or more backwards load the negated distance into r0, which
				// overwrites r0.
				if (virtualOffset < physicalOffset)
				{
					int back = physicalOffset - virtualOffset;
					if (back < 255)
					{
						writer.t(new ThumbEncodings.SubImmediate8 { Rdn = baseRegister, Imm8 = (uint)back }.ToInstruction());
					}
					else
					{
						Relocations.LoadConstant(0, (uint)(-back), writer, false);
						writer.t(new ThumbEncodings.AddRegister { Rd = baseRegister, Rm = baseRegister, Rn = 0u }.ToInstruction());
					}
					physicalOffset = virtualOffset;
					return;
				}

				if (virtualOffset == physicalOffset)
					return;

				uint pending = PendingOffset;
				if (isVirtual)
				{
					if ((uint)((int)pending + (1 << sizeShift) - 1) <= 31u)
						return;
				}
				else if (sizeShift >= 0 && (pending & ((1u << sizeShift) - 1u)) == 0u && pending >> sizeShift < 31u)
					return;

				if (pending <= 255u)
				{
					writer.t(new ThumbEncodings.AddImmediate8 { Rdn = baseRegister, Imm8 = pending }.ToInstruction());
				}
				else
				{
					Relocations.LoadConstant(0, pending, writer, false);
					writer.t(new ThumbEncodings.AddRegister { Rd = baseRegister, Rm = baseRegister, Rn = 0u }.ToInstruction());
				}

				physicalOffset += (int)pending;
			}

			/// <summary>
			/// Changes only the physical offset: a positive amount means the register now sits that
			/// far behind the logical position.
			/// </summary>
			public void Rewind(int amount)
			{
				physicalOffset -= amount;
			}

			/// <summary>
			/// Returns how far this register must move to reach the other snapshot's position plus
			/// extra.
			/// </summary>
			public int DistanceTo(RegisterOffsetTracker other, uint extra)
			{
				return other.physicalOffset + (int)extra - physicalOffset;
			}

			public override string ToString()
			{
				return string.Format("p={0}, v={1}", physicalOffset, virtualOffset);
			}
		}
	}

	private class DwarfRegisterMapper : IAddressMap
	{
		VisualGDB.Backend.TraceablePlatform platform;
		readonly string[] ExpandedDwarfRegisters;

		public DwarfRegisterMapper(VisualGDB.Backend.TraceablePlatform platform)
		{
			this.platform = platform;
			ExpandedDwarfRegisters = VisualGDB.Backend.TraceablePlatform.ExpandRegisterList(this.platform.DWARFRegisters);
		}

		/// <summary>
		/// Maps "rN" with N below 16 to N, and "sN" or "dN" with N below 32 to 16 + N. Example:
		/// "r7" gives 7 and "s3" gives 19. Missing, empty or other names give -1.
		/// </summary>
		public int MapDwarfRegister(int bitness, int dwarfIndex)
		{
			string reg = ExpandedDwarfRegisters.TryGet(dwarfIndex);
			if (string.IsNullOrEmpty(reg))
				return -1;
			int n;
			if (reg[0] == 'r' && int.TryParse(reg.Substring(1), out n) && n < 16)
				return n;
			if ((reg[0] == 's' || reg[0] == 'd') && (int.TryParse(reg.Substring(1), out n) && n < 32))
				return 16 + n;
			return -1;
		}
	}

	private interface ITraceEpilogue
	{
		void WriteEpilogue(InstructionWriter m);
	}

	/// <summary>
	/// Core register numbers; 13, 14 and 15 are SP, LR and PC, matching the raw indices used
	/// throughout this file.
	/// </summary>
	public static class ArmRegisters
	{
		public const int R0 = 0;
		public const int R1 = 1;
		public const int R2 = 2;
		public const int R3 = 3;
		public const int R4 = 4;
		public const int R5 = 5;
		public const int R6 = 6;
		public const int R7 = 7;
		public const int R8 = 8;
		public const int R9 = 9;
		public const int R10 = 10;
		public const int R11 = 11;
		public const int R12 = 12;
		public const int Sp = 13;
		public const int Lr = 14;
		public const int Pc = 15;
	}
}
