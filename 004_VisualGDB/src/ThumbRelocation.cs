public abstract partial class ThumbRelocation
{
	/// <summary>
	/// Copies a 32-bit Thumb-2 instruction unchanged as two halfwords, first half first.
	/// </summary>
	class Thumb2GenericRelocation : ThumbRelocation
	{
		readonly ushort FirstHalf;
		readonly ushort SecondHalf;

		public Thumb2GenericRelocation(ushort i1, ushort i2)
		{
			FirstHalf = i1;
			SecondHalf = i2;
		}

		public override void Emit(MovConstantState baseState)
		{
			baseState.AddWord(FirstHalf, "<relocated 1/2>", null);
			baseState.AddWord(SecondHalf, "<relocated 2/2>", null);

		}

		public override uint Size => 4;

		public override string ToString() => "(generic THUMB-2 instruction)";
	}

	class PcRelativeLoadRelocation : ThumbRelocation
	{
		readonly uint TargetReg;
		readonly uint BaseAddress;
		readonly uint Length;

		public override uint Size => Length;

		public PcRelativeLoadRelocation(uint targetReg, uint baseAddress, uint length)
		{
			TargetReg = targetReg;
			BaseAddress = baseAddress;
			Length = length;
		}

		public override void Emit(MovConstantState baseState)
		{
			if (TargetReg < 8)
			{
				baseState.SendComment(ThumbOperands.Operand.Register, (int)TargetReg, "RecomputedAddr", BaseAddress);
				baseState.AddThumb2Instruction(new Thumb2Instructions.MovImmediate { Register = TargetReg, Immediate = Thumb2Encoding.EncodeImmediate(TargetReg, 0, 2) }.Encode());
			}
			else
			{
				//We must use a different scratch register and move the value to the target one
				uint scratchReg = 0;

				baseState.AddWord(0xB401, "push {r0}", null);
				baseState.SendComment(ThumbOperands.Operand.Register, (int)scratchReg, "RecomputedAddr", BaseAddress);
				var instr    = new Thumb2Instructions.MovImmediate { Register = scratchReg, Immediate = Thumb2Encoding.EncodeImmediate(scratchReg, 0, 2) };
				baseState.AddThumb2Instruction(instr.Encode());
				baseState.AddThumb2Instruction(new Thumb2Instructions.MovRegister { Destination = TargetReg, Source = scratchReg }.Encode());
				baseState.AddWord(0xBC01, "pop {r0}", null);
			}
		}

		public override string ToString() => "PC-relative load";
	}

	class BranchExchangeRelocation : ThumbRelocation
	{
		readonly uint OriginalPC;
		readonly uint TargetRegisterIdx;

		public BranchExchangeRelocation(uint origPC, uint reg)
		{
			OriginalPC        = origPC;
			TargetRegisterIdx = reg;
		}

		public override uint Size => 0;

		/// <summary>
		/// Example: OriginalPC 0x08000100 gives (0x08000100 + 2) | 1 = 0x08000103, since + binds
		/// tighter than |. The value is built in r0, copied to lr, and r0 is restored before the
		/// branch-exchange through the target register.
		/// </summary>
		public override void Emit(MovConstantState baseState)
		{
			baseState.AddWord(0xB401, "push {r0}", null);
			baseState.SendComment(ThumbOperands.Operand.Register, 0, "RecomputedLR", OriginalPC + 2 | 1);
			baseState.AddWord(0x4686, "mov lr, r0", null);
			baseState.AddWord(0xBC01, "pop {r0}", null);

			var opcode = new Thumb2Instructions.BranchExchange { Register = TargetRegisterIdx };
			baseState.AddThumb2Instruction(opcode.Encode());
		}

		public override string ToString() => $"blx r{TargetRegisterIdx}";
	}

	class ExtendedPcRelativeRelocation : ThumbRelocation
	{
		readonly uint BaseAddress;
		readonly uint UsedRegisterIndex;
		readonly ushort[] ExecutedInstructions;

		public override uint Size => 4;

		public ExtendedPcRelativeRelocation(uint targetRegister, uint baseAddress, uint tOffset, params ushort[] instructions)
		{
			// The PC base is word-aligned and then 4 is added before the sign-extended offset.
			// Example: 0x1002 & ~3 = 0x1000, plus 4 gives 0x1004.
			BaseAddress         = (baseAddress & ~0x03u) + 4 + Thumb2Encoding.SignExtend(tOffset, false);
			UsedRegisterIndex = targetRegister;
			ExecutedInstructions = instructions;
		}

		public override void Emit(MovConstantState baseState)
		{
			// The sequence works in r0, so r0 is saved only when the result belongs in another
			// register. Each given halfword is emitted as-is after the base value is set up.
			if (UsedRegisterIndex != 0)
				baseState.AddWord(0xB401, "push {r0}", null);

			baseState.SendComment(ThumbOperands.Operand.Register, 0, "RecomputedBase", BaseAddress);
			foreach (var instr in ExecutedInstructions)
			{
				baseState.AddWord(instr, "ldrX r0, [r0, #0]", null);
			}

			if (UsedRegisterIndex != 0)
			{
				baseState.AddThumb2Instruction(new Thumb2Instructions.MovRegister { Source = 0, Destination = UsedRegisterIndex }.Encode());
				baseState.AddWord(0xBC01, "pop {r0}", null);
			}
		}

		public override string ToString() => "Extended PC-relative load";

	}

	class ConditionalBranchRelocation : ThumbRelocation
	{
		readonly uint Condition;
		readonly uint TakenAddress;
		readonly uint NotTakenAddress;

		public ConditionalBranchRelocation(uint condition, uint takenAddress, uint notTakenAddress)
		{
			Condition       = condition;
			TakenAddress   = takenAddress;
			NotTakenAddress = notTakenAddress;
		}

		public override uint Size => 0;

		public override void Emit(MovConstantState baseState)
		{
			// push {r0, r1} puts r0 at [sp] and r1 at [sp+4]. The str at the label overwrites the
			// r1 slot with r0. pop {r0, pc} then restores r0 and loads pc from that slot, jumping
			// to the address r0 held.
			baseState.AddWord(0xB403, "push {r0, r1}", null);

			baseState.SendComment(ThumbOperands.Operand.Register, 0, "nextAddress", TakenAddress | 1);
			var lblTrue = baseState.CreateLabel(ThumbOperands.Operand.ForCondition(Condition), "lblTrue", 0, null);

			baseState.SendComment(ThumbOperands.Operand.Register, 0, "nextAddress", NotTakenAddress | 1);

			baseState.EmitBranchTarget(lblTrue, 0);
			baseState.AddWord(0x9001, "str r0, [sp, #4]", null);
			
			baseState.AddWord(0xBD01, "pop {r0, pc}", null);
		}


		public override string ToString() => "BCC";
	}
}
