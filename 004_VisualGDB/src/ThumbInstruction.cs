public abstract partial class ThumbInstruction
{
	/// <summary>
	/// Writes the relocated form of the instruction.
	/// </summary>
	public abstract void Emit(InstructionWriter writer);

	/// <summary>
	/// The length of the original instruction, after which execution resumes; 0 where the
	/// relocated form jumps on by itself.
	/// </summary>
	public abstract uint Size { get; }

	/// <summary>
	/// Copied unchanged as a single 16-bit opcode, hence a size of 2 bytes.
	/// </summary>
	private class GenericThumb1Instruction : ThumbInstruction
	{
		readonly ushort opcode;

		public GenericThumb1Instruction(ushort opcode)
		{
			this.opcode = opcode;
		}

		public override void Emit(InstructionWriter writer)
		{
			writer.EmitOpcode(opcode, "<relocated>", null);
		}

		public override uint Size
		{
			get { return 2u; }
		}

		public override string ToString()
		{
			return "(generic THUMB-1 instruction)";
		}
	}

	private class PcRelativeLoadInstruction : ThumbInstruction
	{
		readonly uint register;
		readonly uint address;
		readonly uint offset;

		public override uint Size
		{
			// The length to skip comes from the caller rather than being fixed.
			get { return offset; }
		}

		public PcRelativeLoadInstruction(uint register, uint address, uint offset)
		{
			this.register = register;
			this.address = address;
			this.offset = offset;
		}

		public override void Emit(InstructionWriter writer)
		{
			ThumbEncodings.LdrImmediate load;
			// Registers r0 to r7 are loaded directly. The address goes into the target register,
			// then a register-based LDR with that same register as Rt reads the value from it.
			if (register < 8u)
			{
				writer.LoadConstant(Relocations.BranchEncodings.LoadLiteral, (int)register, "RecomputedAddr", address);
				load = default(ThumbEncodings.LdrImmediate);
				load.Rt = register;
				load.Imm5 = EncodingHelpers.EncodeOffset(register, 0u, 2);
				writer.Emit(load.ToInstruction());
				return;
			}

			// Higher registers go through r0. It is pushed, loaded with the address and then the
			// value, copied to the target with MOV, and popped so its old value returns.
			uint scratch = 0u;
			writer.EmitOpcode(0xB401u, "push {r0}", null);
			writer.LoadConstant(Relocations.BranchEncodings.LoadLiteral, (int)scratch, "RecomputedAddr", address);
			load = default(ThumbEncodings.LdrImmediate);
			load.Rt = scratch;
			load.Imm5 = EncodingHelpers.EncodeOffset(scratch, 0u, 2);
			writer.Emit(load.ToInstruction());
			ThumbEncodings.MovRegister move = default(ThumbEncodings.MovRegister);
			move.Rd = register;
			move.Rm = scratch;
			writer.Emit(move.ToInstruction());
			writer.EmitOpcode(0xBC01u, "pop {r0}", null);
		}

		public override string ToString()
		{
			return "PC-relative load";
		}
	}

	private class BlxInstruction : ThumbInstruction
	{
		readonly uint register;
		readonly uint newValue;
		readonly uint returnAddress;

		public override uint Size
		{
			get { return 0u; }
		}

		public BlxInstruction(uint register, uint newValue, uint returnAddress)
		{
			this.returnAddress = returnAddress;
			this.newValue = newValue;
			this.register = register;
		}

		public override void Emit(InstructionWriter writer)
		{
			// The return address with bit 0 set is pushed from the target register, which then
			// gets newValue. pop {pc} then jumps to the return address and leaves the register
			// holding newValue.
			if (register < 8u)
			{
				writer.LoadConstant(Relocations.BranchEncodings.LoadLiteral, (int)register, "ReturnValue", returnAddress | 1u);
				// The push register list is a bitmask, so r3 gives 0xB400 | 0x08 = 0xB408.
				writer.EmitOpcode(0xB400u | (1u << (int)register), string.Format("push r{0}", register), null);
				writer.LoadConstant(Relocations.BranchEncodings.LoadLiteral, (int)register, "NewRegisterValue", newValue);
				writer.EmitOpcode(0xBD00u, "pop {pc}", null);
				return;
			}

			// For high registers two slots are pushed. r1 is never changed, so its slot can be
			// overwritten with the return address and popped straight into pc.
			writer.EmitOpcode(0xB403u, "push {r0, r1}", null);
			writer.LoadConstant(Relocations.BranchEncodings.LoadLiteral, 0, "ReturnValue", returnAddress | 1u);
			writer.EmitOpcode(0x9001u, "str r0, [sp, #4]", null);
			writer.LoadConstant(Relocations.BranchEncodings.LoadLiteral, 0, "NewRegisterValue", newValue);
			ThumbEncodings.MovRegister move = default(ThumbEncodings.MovRegister);
			move.Rm = 0u;
			move.Rd = register;
			writer.Emit(move.ToInstruction());
			writer.EmitOpcode(0xBD01u, "pop {r0, pc}", null);
		}

		public override string ToString()
		{
			return string.Format("blx r{0}", register);
		}
	}

	private class ExtendedPcRelativeLoadInstruction : ThumbInstruction
	{
		readonly uint baseAddress;
		readonly uint register;
		readonly ushort[] loads;

		public ExtendedPcRelativeLoadInstruction(uint register, uint pc, uint encodedOffset, params ushort[] loads)
		{
			// The PC is rounded down to a multiple of 4 and 4 is added. For example, pc 0x1002
			// gives 0x1004, plus the decoded offset.
			baseAddress = (pc & 0xFFFFFFFCu) + 4u + EncodingHelpers.DecodeOffset(encodedOffset, false);
			this.register = register;
			this.loads = loads;
		}

		public override uint Size
		{
			get { return 4u; }
		}

		public override void Emit(InstructionWriter writer)
		{
			// When the target is r0, the loads already leave the result there, so r0 is neither
			// saved nor moved.
			if (register != 0u)
				writer.EmitOpcode(0xB401u, "push {r0}", null);

			writer.LoadConstant(Relocations.BranchEncodings.LoadLiteral, 0, "RecomputedBase", baseAddress);
			// Each given load opcode is emitted in order.
			foreach (ushort load in loads)
				writer.EmitOpcode(load, "ldrX r0, [r0, #0]", null);

			if (register != 0u)
			{
				ThumbEncodings.MovRegister move = default(ThumbEncodings.MovRegister);
				move.Rm = 0u;
				move.Rd = register;
				writer.Emit(move.ToInstruction());
				writer.EmitOpcode(0xBC01u, "pop {r0}", null);
			}
		}

		public override string ToString()
		{
			return "Extended PC-relative load";
		}
	}

	private class VldrInstruction : ThumbInstruction
	{
		readonly uint baseAddress;
		readonly uint encoding;

		public VldrInstruction(uint baseAddress, uint encoding)
		{
			this.baseAddress = baseAddress;
			this.encoding = encoding;
		}

		public override uint Size
		{
			get { return 4u; }
		}

		public override void Emit(InstructionWriter writer)
		{
			writer.EmitOpcode(0xB401u, "push {r0}", null);
			writer.LoadConstant(Relocations.BranchEncodings.LoadLiteral, 0, "RecomputedBase", baseAddress);
			// The 32-bit encoding is split into two halfwords, upper first, so 0x12345678 is
			// emitted as 0x1234 then 0x5678.
			writer.EmitOpcode((encoding >> 16) & 0xFFFFu, "<vldr>", null);
			writer.EmitOpcode(encoding & 0xFFFFu, "<vldr>", null);
			writer.EmitOpcode(0xBC01u, "pop {r0}", null);
		}

		public override string ToString()
		{
			return "VLDR";
		}
	}

	private class BccInstruction : ThumbInstruction
	{
		readonly uint condition;
		readonly uint takenAddress;
		readonly uint fallthroughAddress;

		public BccInstruction(uint condition, uint takenAddress, uint fallthroughAddress)
		{
			this.condition = condition;
			this.takenAddress = takenAddress;
			this.fallthroughAddress = fallthroughAddress;
		}

		public override uint Size
		{
			get { return 0u; }
		}

		public override void Emit(InstructionWriter writer)
		{
			// Each path leaves its target address, with bit 0 set, in r0. When the condition
			// holds, the branch skips the fall-through load.
			writer.EmitOpcode(0xB403u, "push {r0, r1}", null);
			writer.LoadConstant(Relocations.BranchEncodings.LoadLiteral, 0, "nextAddress", takenAddress | 1u);
			LabelReference label = writer.EmitBranch(Relocations.BranchEncodings.CreateConditionalBranch(condition), "lblTrue", 0ul, null);
			writer.LoadConstant(Relocations.BranchEncodings.LoadLiteral, 0, "nextAddress", fallthroughAddress | 1u);
			writer.PlaceLabel(label, 0);
			// r0 is stored into r1's saved slot, so pop {r0, pc} restores r0 and jumps to the
			// chosen address. r1 itself is never modified.
			writer.EmitOpcode(0x9001u, "str r0, [sp, #4]", null);
			writer.EmitOpcode(0xBD01u, "pop {r0, pc}", null);
		}

		public override string ToString()
		{
			return "BCC";
		}
	}
}
