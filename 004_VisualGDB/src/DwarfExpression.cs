/*
 * Decodes the bytes of a DWARF expression into a list of operations and their operands, and
 * formats them for logs. Decode reads one opcode at a time and picks an operand encoding for it.
 * It stops at an unknown opcode or at the end of the data, marking the result truncated. A
 * complete result that only names a base location plus constant offsets becomes a
 * TranslatableExpression. Its Translate feeds that location into a DebugFrame.LocationBuilder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// A decoded DWARF expression (a location description or a frame base). An expression whose
/// operations describe a static location is a TranslatableExpression.
/// </summary>
public class DwarfExpression
{
	/// <summary>
	/// Opcode values from the DWARF standard. The lit, reg and breg constants mark only the first
	/// and last of 32-opcode ranges, and the GNU values are the vendor forms of later standard
	/// operations.
	/// </summary>
	public const byte DW_OP_addr = 0x03, DW_OP_const1u = 0x08, DW_OP_const1s = 0x09, DW_OP_const2u = 0x0a, DW_OP_const2s = 0x0b,
		DW_OP_const4u = 0x0c, DW_OP_const4s = 0x0d, DW_OP_const8u = 0x0e, DW_OP_const8s = 0x0f, DW_OP_constu = 0x10, DW_OP_consts = 0x11,
		DW_OP_pick = 0x15, DW_OP_minus = 0x1c, DW_OP_plus = 0x22, DW_OP_plus_uconst = 0x23, DW_OP_bra = 0x28, DW_OP_skip = 0x2f,
		DW_OP_lit0 = 0x30, DW_OP_lit31 = 0x4f, DW_OP_reg0 = 0x50, DW_OP_reg31 = 0x6f, DW_OP_breg0 = 0x70, DW_OP_breg31 = 0x8f,
		DW_OP_regx = 0x90, DW_OP_fbreg = 0x91, DW_OP_bregx = 0x92, DW_OP_piece = 0x93, DW_OP_deref_size = 0x94, DW_OP_xderef_size = 0x95,
		DW_OP_call2 = 0x98, DW_OP_call4 = 0x99, DW_OP_call_ref = 0x9a, DW_OP_call_frame_cfa = 0x9c, DW_OP_bit_piece = 0x9d,
		DW_OP_implicit_value = 0x9e, DW_OP_stack_value = 0x9f, DW_OP_implicit_pointer = 0xa0, DW_OP_addrx = 0xa1, DW_OP_constx = 0xa2,
		DW_OP_entry_value = 0xa3, DW_OP_const_type = 0xa4, DW_OP_regval_type = 0xa5, DW_OP_deref_type = 0xa6, DW_OP_xderef_type = 0xa7,
		DW_OP_convert = 0xa8, DW_OP_reinterpret = 0xa9, DW_OP_GNU_implicit_pointer = 0xf2, DW_OP_GNU_entry_value = 0xf3,
		DW_OP_GNU_const_type = 0xf4, DW_OP_GNU_regval_type = 0xf5, DW_OP_GNU_deref_type = 0xf6, DW_OP_GNU_convert = 0xf7,
		DW_OP_GNU_reinterpret = 0xf9, DW_OP_GNU_parameter_ref = 0xfa, DW_OP_GNU_addr_index = 0xfb, DW_OP_GNU_const_index = 0xfc;

	/// <summary>
	/// One operation with its operands (a block operand in Block).
	/// </summary>
	public struct Operation
	{
		public byte Opcode;
		/// <summary>
		/// Signed operands are sign-extended to 64 bits before being stored here. For example, a
		/// const1s byte 0xFF becomes -1, is stored as 0xFFFFFFFFFFFFFFFF, and SignedOperand1 gives
		/// -1 again.
		/// </summary>
		public ulong Operand1;
		public ulong Operand2;
		/// <summary>
		/// Set only for operations with a byte-block operand (implicit_value, entry_value and
		/// const_type); null otherwise.
		/// </summary>
		public byte[] Block;

		public long SignedOperand1 => (long)Operand1;
		public long SignedOperand2 => (long)Operand2;

		public override string ToString()
		{
			string name = GetName(Opcode);
			// The signed check must come before the generic case, or a breg offset of -8 would
			// print as a huge unsigned number.
			if (Opcode >= DW_OP_breg0 && Opcode <= DW_OP_breg31 || Opcode == DW_OP_fbreg || Opcode == DW_OP_consts || Opcode == DW_OP_const1s || Opcode == DW_OP_const2s || Opcode == DW_OP_const4s || Opcode == DW_OP_const8s)
				return string.Format("{0} {1}", name, SignedOperand1);
			if (Opcode == DW_OP_bregx)
				return string.Format("{0} r{1} {2}", name, Operand1, SignedOperand2);
			if (Opcode == DW_OP_addr)
				return string.Format("{0} 0x{1:x}", name, Operand1);
			if (Block != null)
				return string.Format("{0} <{1}-byte block>", name, Block.Length);
			// For any other opcode, only Operand1 is printed, and only when HasOperand lists the
			// opcode; other operations print just their name.
			return HasOperand(Opcode) ? string.Format("{0} {1}", name, Operand1) : name;
		}
	}

	public readonly Operation[] Operations;
	/// <summary>
	/// The expression holds an operation that could not be decoded; Operations holds those before it.
	/// </summary>
	public readonly bool IsTruncated;

	protected DwarfExpression(Operation[] operations, bool isTruncated)
	{
		Operations = operations;
		IsTruncated = isTruncated;
	}

	public override string ToString()
	{
		// A trailing ", ..." marks where an undecodable operation stopped the decoding.
		return string.Join(", ", Operations.Select(o => o.ToString())) + (IsTruncated ? ", ..." : "");
	}

	public void Dump(StreamWriter log, string prefix)
	{
		foreach (var op in Operations)
			log.WriteLine(prefix + op);
		if (IsTruncated)
			log.WriteLine(prefix + "(undecodable operation)");
	}

	static bool HasOperand(byte opcode)
	{
		// Opcodes whose Operand1 the generic ToString case prints. The first range covers every
		// fixed-size and LEB128 constant operation.
		return opcode >= DW_OP_const1u && opcode <= DW_OP_consts || opcode == DW_OP_pick || opcode == DW_OP_plus_uconst || opcode == DW_OP_regx
			|| opcode == DW_OP_piece || opcode == DW_OP_deref_size || opcode == DW_OP_xderef_size || opcode == DW_OP_addrx || opcode == DW_OP_constx
			|| opcode == DW_OP_bra || opcode == DW_OP_skip || opcode == DW_OP_call2 || opcode == DW_OP_call4 || opcode == DW_OP_call_ref;
	}

	static string GetName(byte opcode)
	{
		// The range opcodes get numbered names from their distance to the first one, e.g. 0x53
		// gives DW_OP_reg3.
		if (opcode >= DW_OP_lit0 && opcode <= DW_OP_lit31)
			return "DW_OP_lit" + (opcode - DW_OP_lit0);
		if (opcode >= DW_OP_reg0 && opcode <= DW_OP_reg31)
			return "DW_OP_reg" + (opcode - DW_OP_reg0);
		if (opcode >= DW_OP_breg0 && opcode <= DW_OP_breg31)
			return "DW_OP_breg" + (opcode - DW_OP_breg0);
		switch (opcode)
		{
			case DW_OP_addr: return "DW_OP_addr";
			case 0x06: return "DW_OP_deref";
			case DW_OP_constu: return "DW_OP_constu";
			case DW_OP_consts: return "DW_OP_consts";
			case DW_OP_minus: return "DW_OP_minus";
			case DW_OP_plus: return "DW_OP_plus";
			case DW_OP_plus_uconst: return "DW_OP_plus_uconst";
			case DW_OP_regx: return "DW_OP_regx";
			case DW_OP_fbreg: return "DW_OP_fbreg";
			case DW_OP_bregx: return "DW_OP_bregx";
			case DW_OP_piece: return "DW_OP_piece";
			case DW_OP_call_frame_cfa: return "DW_OP_call_frame_cfa";
			case DW_OP_stack_value: return "DW_OP_stack_value";
			case DW_OP_entry_value:
			case DW_OP_GNU_entry_value: return "DW_OP_entry_value";
			// Opcodes without a name here print their hex value, e.g. DW_OP_0x9d.
			default: return string.Format("DW_OP_0x{0:x2}", opcode);
		}
	}

	/// <summary>
	/// Decodes an expression. An operation of an unknown kind ends the decoding.
	/// </summary>
	public static DwarfExpression Decode(byte[] program, int addressSize, bool is64BitFormat, bool bigEndian)
	{
		var ops = new List<Operation>();
		bool truncated = false;
		// A null program decodes as an empty one. That gives zero operations, no truncation and,
		// since CanTranslate refuses an empty list, a plain DwarfExpression.
		var s = new ElfBase.ElfSectionStream(program ?? new byte[0]);
		// A scratch buffer for the fixed-size reads, large enough for the 8-byte constants.
		byte[] b = new byte[8];
		try
		{
			while (!s.IsAtEnd)
			{
				var op = new Operation { Opcode = (byte)s.ReadByte() };
				byte c = op.Opcode;
				if (c >= DW_OP_lit0 && c <= DW_OP_lit31 || c >= DW_OP_reg0 && c <= DW_OP_reg31)
				{
				}
				else if (c >= DW_OP_breg0 && c <= DW_OP_breg31)
					op.Operand1 = (ulong)s.ReadSLEB128();
				else if (c >= 0x06 && c <= 0x07 || c >= 0x12 && c <= 0x14 || c >= 0x16 && c <= 0x27 || c >= 0x29 && c <= 0x2e
					|| c == 0x96 || c == 0x97 || c == 0x9b || c == DW_OP_call_frame_cfa || c == DW_OP_stack_value || c == 0xe0 || c == 0xf0)
				{
					// Operations without operands (stack, arithmetic and comparison operations, nop, ...).
				}
				else
				{
					switch (c)
					{
						case DW_OP_addr: op.Operand1 = DebugInfo.ReadUnsigned(s, b, addressSize, bigEndian, "address"); break;
						case DW_OP_const1u: case DW_OP_pick: case DW_OP_deref_size: case DW_OP_xderef_size: op.Operand1 = (ulong)s.ReadByte(); break;
						case DW_OP_const1s: op.Operand1 = (ulong)(long)(sbyte)s.ReadByte(); break;
						case DW_OP_const2u: case DW_OP_call2: op.Operand1 = DebugInfo.ReadUnsigned(s, b, 2, bigEndian, "operand"); break;
						// The two bytes are read unsigned and then cast to short to sign-extend
						// them, e.g. 0xFFFE becomes -2. The branch and skip offsets are signed in
						// the same way.
						case DW_OP_const2s: case DW_OP_bra: case DW_OP_skip: op.Operand1 = (ulong)(long)(short)DebugInfo.ReadUnsigned(s, b, 2, bigEndian, "operand"); break;
						case DW_OP_const4u: case DW_OP_call4: case DW_OP_GNU_parameter_ref: op.Operand1 = DebugInfo.ReadUnsigned(s, b, 4, bigEndian, "operand"); break;
						case DW_OP_const4s: op.Operand1 = (ulong)(long)(int)DebugInfo.ReadUnsigned(s, b, 4, bigEndian, "operand"); break;
						case DW_OP_const8u: case DW_OP_const8s: op.Operand1 = DebugInfo.ReadUnsigned(s, b, 8, bigEndian, "operand"); break;
						// The width of this offset is 4 or 8 bytes, set by the 32- or 64-bit DWARF
						// format, not by the address size.
						case DW_OP_call_ref: op.Operand1 = DebugInfo.ReadOffset(s, b, is64BitFormat, bigEndian, "operand"); break;
						case DW_OP_constu: case DW_OP_plus_uconst: case DW_OP_regx: case DW_OP_piece: case DW_OP_addrx: case DW_OP_constx:
						case DW_OP_convert: case DW_OP_reinterpret: case DW_OP_GNU_convert: case DW_OP_GNU_reinterpret:
						case DW_OP_GNU_addr_index: case DW_OP_GNU_const_index:
							op.Operand1 = s.ReadULEB128(); break;
						case DW_OP_consts: case DW_OP_fbreg: op.Operand1 = (ulong)s.ReadSLEB128(); break;
						case DW_OP_bregx: op.Operand1 = s.ReadULEB128(); op.Operand2 = (ulong)s.ReadSLEB128(); break;
						case DW_OP_bit_piece: case DW_OP_regval_type: case DW_OP_GNU_regval_type: op.Operand1 = s.ReadULEB128(); op.Operand2 = s.ReadULEB128(); break;
						case DW_OP_deref_type: case DW_OP_xderef_type: case DW_OP_GNU_deref_type: op.Operand1 = (ulong)s.ReadByte(); op.Operand2 = s.ReadULEB128(); break;
						case DW_OP_implicit_pointer: case DW_OP_GNU_implicit_pointer:
							op.Operand1 = DebugInfo.ReadOffset(s, b, is64BitFormat, bigEndian, "operand"); op.Operand2 = (ulong)s.ReadSLEB128(); break;
						case DW_OP_implicit_value: case DW_OP_entry_value: case DW_OP_GNU_entry_value:
							op.Block = ReadBlock(s, (int)s.ReadULEB128()); break;
						case DW_OP_const_type: case DW_OP_GNU_const_type:
							// The const_type block length is a single byte rather than a LEB128
							// value.
							op.Operand1 = s.ReadULEB128(); op.Block = ReadBlock(s, s.ReadByte()); break;
						default:
							// An unknown opcode means its operand length is unknown, so nothing
							// after it can be found.
							truncated = true;
							break;
					}
				}
				// The undecodable operation is not added, so Operations ends just before it.
				if (truncated)
					break;
				ops.Add(op);
			}
		}
		catch (EndOfStreamException)
		{
			// Running out of data inside an operand also marks the expression truncated. The
			// half-read operation is dropped and the operations before it are kept.
			truncated = true;
		}
		catch (IOException)
		{
			truncated = true;
		}

		var result = ops.ToArray();
		// A truncated expression is never made translatable, even if its decoded prefix would pass
		// CanTranslate.
		if (!truncated && TranslatableExpression.CanTranslate(result))
			return new TranslatableExpression(result);
		return new DwarfExpression(result, truncated);
	}

	static byte[] ReadBlock(Stream s, int length)
	{
		byte[] data = new byte[length];
		// A short read is turned into EndOfStreamException, so that Decode treats it like any
		// other end of data.
		if (s.Read(data, 0, length) != length)
			throw new EndOfStreamException("Truncated DWARF expression block");
		return data;
	}

	/// <summary>
	/// An expression that names a static location: one of DW_OP_addr, DW_OP_fbreg,
	/// DW_OP_call_frame_cfa, DW_OP_breg*/bregx or DW_OP_reg*/regx, followed only by constant
	/// offsets (DW_OP_plus_uconst, or a constant with DW_OP_plus or DW_OP_minus).
	/// </summary>
	public class TranslatableExpression : DwarfExpression
	{
		internal TranslatableExpression(Operation[] operations)
			: base(operations, false)
		{
		}

		internal static bool CanTranslate(Operation[] ops)
		{
			// The first operation must name the base location; everything after it must only
			// adjust the offset.
			if (ops.Length == 0 || !IsBase(ops[0].Opcode))
				return false;
			for (int i = 1; i < ops.Length; i++)
			{
				if (ops[i].Opcode == DW_OP_plus_uconst)
					continue;
				// A constant counts only when the next operation is plus or minus, and the pair is
				// consumed together. For example, [breg6 8, lit4, minus] passes, while [breg6 8,
				// lit4] fails at the lone constant.
				if (i + 1 < ops.Length && IsConstant(ops[i].Opcode) && (ops[i + 1].Opcode == DW_OP_plus || ops[i + 1].Opcode == DW_OP_minus))
				{
					i++;
					continue;
				}
				return false;
			}
			return true;
		}

		static bool IsBase(byte c)
		{
			// The range from reg0 to breg31 covers both the reg and breg opcodes.
			return c == DW_OP_addr || c == DW_OP_fbreg || c == DW_OP_call_frame_cfa || c == DW_OP_bregx || c == DW_OP_regx
				|| c >= DW_OP_reg0 && c <= DW_OP_breg31;
		}

		static bool IsConstant(byte c)
		{
			// Covers lit0 to lit31 and every const1u to consts operation, unsigned or signed.
			return c >= DW_OP_lit0 && c <= DW_OP_lit31 || c >= DW_OP_const1u && c <= DW_OP_consts;
		}

		/// <summary>
		/// Adds the location to the builder. A register operation names the register's value as
		/// the location, except when the builder rebases a frame-base-relative location: there it
		/// is the base address.
		/// </summary>
		public bool Translate(DebugFrame.LocationBuilder builder)
		{
			// CanTranslate guaranteed at least one operation, with a base opcode at index 0.
			var first = Operations[0];
			byte c = first.Opcode;
			if (c == DW_OP_addr)
			{
				// An address operation gives an absolute location, so the kind is Complete.
				builder.AddPiece(new DebugFrame.LocationPiece.AddressPiece(first.Operand1));
				builder.SetKind(DebugFrame.LocationBuilder.LocationKind.Complete);
			}
			else if (c == DW_OP_fbreg)
			{
				// For example, fbreg -16 records the offset -16, and the kind tells the builder
				// the frame base still has to be added.
				builder.AddOffset(first.SignedOperand1);
				builder.SetKind(DebugFrame.LocationBuilder.LocationKind.FrameBaseRelative);
			}
			else if (c == DW_OP_call_frame_cfa)
				builder.SetKind(DebugFrame.LocationBuilder.LocationKind.CfaRelative);
			else if (c >= DW_OP_breg0 && c <= DW_OP_breg31 || c == DW_OP_bregx)
			{
				// For bregx, the register is in Operand1 and the offset in Operand2. For breg0 to
				// breg31, the register is in the opcode and the offset in Operand1.
				builder.AddOffset(c == DW_OP_bregx ? first.SignedOperand2 : first.SignedOperand1);
				builder.AddPiece(new DebugFrame.LocationPiece.ExpressionPiece(c == DW_OP_bregx ? (int)first.Operand1 : c - DW_OP_breg0));
				builder.SetKind(DebugFrame.LocationBuilder.LocationKind.Complete);
			}
			else
			{
				// For example, regx 33 names register 33 and reg5 names register 5.
				int register = c == DW_OP_regx ? (int)first.Operand1 : c - DW_OP_reg0;
				if (builder.IsRebasing)
					builder.AddPiece(new DebugFrame.LocationPiece.ExpressionPiece(register));
				else
					builder.AddPiece(new DebugFrame.LocationPiece.RegisterPiece(register));
				builder.SetKind(DebugFrame.LocationBuilder.LocationKind.Complete);
			}

			for (int i = 1; i < Operations.Length; i++)
			{
				var op = Operations[i];
				// Each trailing operation adds to the offset already set by the base operation.
				if (op.Opcode == DW_OP_plus_uconst)
					builder.AddOffset((long)op.Operand1);
				else
				{
					// A literal carries its value in the opcode, e.g. lit4 gives 4; other
					// constants take their signed Operand1.
					long value = op.Opcode >= DW_OP_lit0 && op.Opcode <= DW_OP_lit31 ? op.Opcode - DW_OP_lit0 : op.SignedOperand1;
					// The increment moves past the plus or minus that CanTranslate paired with
					// this constant. For example, breg6 8 followed by lit4 and minus adds 8 and
					// then -4.
					builder.AddOffset(Operations[++i].Opcode == DW_OP_minus ? -value : value);
				}
			}
			// Every translatable expression translates, so the result is always true.
			return true;
		}
	}
}
