using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Reads the entries of .debug_frame (CIEs and FDEs) and runs their call-frame instructions to
/// find how the canonical frame address (CFA) is computed at a given address.
/// </summary>
public class CallFrameReader
{
	readonly LocationReaderFactory _Factory;
	readonly ElfBase.ElfSectionStream _Stream;
	readonly int _AddressSize;
	readonly bool _BigEndian;
	readonly byte[] _Buffer = new byte[8];

	public CallFrameReader(LocationReaderFactory factory, ElfBase.ElfSectionStream stream, int addressSize, bool bigEndian)
	{
		_Factory = factory;
		_Stream = stream;
		_AddressSize = addressSize;
		_BigEndian = bigEndian;
	}

	public bool IsAtEnd => _Stream.IsAtEnd;

	/// <summary>
	/// What CIEs and FDEs have in common: where they are and their instructions.
	/// </summary>
	public abstract class FdeDetails
	{
		/// <summary>
		/// Offset of the entry's length field in the section.
		/// </summary>
		public long Offset;
		public bool Is64BitFormat;
		public int AddressSize;
		/// <summary>
		/// The call-frame instructions; null when they were not read.
		/// </summary>
		public byte[] Instructions;

		public virtual void Dump(StreamWriter log, string prefix)
		{
			log.WriteLine(string.Format("{0}{1} instruction bytes", prefix, Instructions?.Length ?? 0));
		}
	}

	public class CieRecord : FdeDetails
	{
		public byte Version;
		public string Augmentation;
		public ulong CodeAlignment;
		public long DataAlignment;
		public ulong ReturnAddressRegister;

		public override void Dump(StreamWriter log, string prefix)
		{
			log.WriteLine(string.Format("{0}CIE at {1}: version {2}, augmentation \"{3}\", code alignment {4}, data alignment {5}, return address in r{6}", prefix, Offset, Version, Augmentation, CodeAlignment, DataAlignment, ReturnAddressRegister));
			base.Dump(log, prefix);
		}
	}

	public class FdeRecord : FdeDetails
	{
		/// <summary>
		/// Offset of the FDE's CIE in the section.
		/// </summary>
		public long CieOffset;
		public ulong StartAddress;
		public ulong EndAddress;

		public override void Dump(StreamWriter log, string prefix)
		{
			log.WriteLine(string.Format("{0}FDE at {1}: 0x{2:x8}-0x{3:x8}, CIE at {4}", prefix, Offset, StartAddress, EndAddress, CieOffset));
			base.Dump(log, prefix);
		}
	}

	/// <summary>
	/// How the CFA is computed: the value of a register plus an offset.
	/// </summary>
	public class CfaRule
	{
		public readonly int Register;
		public readonly long Offset;

		public CfaRule(int register, long offset)
		{
			Register = register;
			Offset = offset;
		}

		public override string ToString() => string.Format("r{0}{1:+#;-#;+0}", Register, Offset);
	}

	/// <summary>
	/// The state of the call-frame table at one address. Cfa is null when the CFA is given by an
	/// expression or not at all.
	/// </summary>
	public class CfiRow
	{
		public CfaRule Cfa;
		public ulong Address;

		public override string ToString() => string.Format("0x{0:x8}: CFA = {1}", Address, Cfa?.ToString() ?? "(expression)");
	}

	/// <summary>
	/// Reads the entry at the stream's position; null at the end of the section. Without
	/// withInstructions the instructions are passed over.
	/// </summary>
	public FdeDetails ReadNext(bool withInstructions)
	{
		if (_Stream.Length - _Stream.Position < 4)
		{
			_Stream.Position = _Stream.Length;
			return null;
		}

		long offset = _Stream.Position;
		ulong length = DebugInfo.ReadUnsigned(_Stream, _Buffer, 4, _BigEndian, "frame entry length");
		bool is64 = length == 0xffffffff;
		if (is64)
			length = DebugInfo.ReadUnsigned(_Stream, _Buffer, 8, _BigEndian, "frame entry length");
		long end = _Stream.Position + (long)length;
		if (end > _Stream.Length)
			throw new IOException(string.Format("Frame entry at {0} runs past the end of .debug_frame", offset));
		if (length == 0)
			return ReadNext(withInstructions);

		ulong id = DebugInfo.ReadOffset(_Stream, _Buffer, is64, _BigEndian, "CIE pointer");
		FdeDetails result;
		if (id == (is64 ? ulong.MaxValue : 0xffffffffUL))
		{
			var cie = new CieRecord();
			cie.Version = (byte)_Stream.ReadByte();
			cie.Augmentation = _Stream.ReadNullTerminatedString();
			if (cie.Version >= 4)
				_Stream.Position += 2;  // address size and segment selector size
			cie.CodeAlignment = _Stream.ReadULEB128();
			cie.DataAlignment = _Stream.ReadSLEB128();
			cie.ReturnAddressRegister = cie.Version == 1 ? (ulong)_Stream.ReadByte() : _Stream.ReadULEB128();
			if (cie.Augmentation.StartsWith("z"))
				_Stream.Position += _Stream.ReadULEB128();
			result = cie;
		}
		else
		{
			var fde = new FdeRecord { CieOffset = (long)id };
			fde.StartAddress = DebugInfo.ReadUnsigned(_Stream, _Buffer, _AddressSize, _BigEndian, "FDE start");
			fde.EndAddress = fde.StartAddress + DebugInfo.ReadUnsigned(_Stream, _Buffer, _AddressSize, _BigEndian, "FDE range");
			result = fde;
		}

		result.Offset = offset;
		result.Is64BitFormat = is64;
		result.AddressSize = _AddressSize;
		if (withInstructions)
		{
			result.Instructions = new byte[end - _Stream.Position];
			_Stream.Read(result.Instructions, 0, result.Instructions.Length);
		}
		_Stream.Position = end;
		return result;
	}

	/// <summary>
	/// Reads the entry at the given offset, with its instructions.
	/// </summary>
	public FdeDetails ReadAt(long offset)
	{
		if (offset < 0 || offset >= _Stream.Length)
			return null;
		_Stream.Position = offset;
		return ReadNext(true);
	}

	/// <summary>
	/// Runs the CIE's initial instructions and then the FDE's up to the given address, and returns
	/// the row that applies there.
	/// </summary>
	public static CfiRow ComputeRow(LocationReaderFactory factory, CieRecord cie, FdeRecord fde, bool bigEndian, ulong pc)
	{
		var row = new CfiRow { Address = fde.StartAddress };
		var initial = new CfiRow();
		var saved = new Stack<CfaRule>();
		try
		{
			Run(cie, cie.Instructions, initial, null, saved, bigEndian, ulong.MaxValue, 0);
			row.Cfa = initial.Cfa;
			Run(cie, fde.Instructions, row, initial, saved, bigEndian, pc, fde.StartAddress);
		}
		catch (Exception ex)
		{
			factory?.ReportError(ex, string.Format("Failed to run the call frame instructions of the FDE at {0}", fde.Offset));
			return new CfiRow { Address = pc };
		}
		return row;
	}

	static void Run(CieRecord cie, byte[] instructions, CfiRow row, CfiRow initial, Stack<CfaRule> saved, bool bigEndian, ulong pc, ulong location)
	{
		if (instructions == null)
			return;
		var s = new ElfBase.ElfSectionStream(instructions);
		byte[] b = new byte[8];
		while (!s.IsAtEnd)
		{
			byte op = (byte)s.ReadByte();
			ulong advance = 0;
			switch (op >> 6)
			{
				case 1:     // DW_CFA_advance_loc
					advance = (ulong)(op & 0x3f) * cie.CodeAlignment;
					break;
				case 2:     // DW_CFA_offset
					s.ReadULEB128();
					break;
				case 3:     // DW_CFA_restore
					break;
				default:
					switch (op)
					{
						case 0x00:  // DW_CFA_nop
							break;
						case 0x0a:  // DW_CFA_remember_state
							saved.Push(row.Cfa);
							break;
						case 0x0b:  // DW_CFA_restore_state
							row.Cfa = saved.Count > 0 ? saved.Pop() : initial?.Cfa;
							break;
						case 0x01:  // DW_CFA_set_loc
							ulong target = DebugInfo.ReadUnsigned(s, b, cie.AddressSize, bigEndian, "location");
							if (target > pc)
								return;
							location = target;
							row.Address = location;
							continue;
						case 0x02: advance = (ulong)s.ReadByte() * cie.CodeAlignment; break;
						case 0x03: advance = DebugInfo.ReadUnsigned(s, b, 2, bigEndian, "advance") * cie.CodeAlignment; break;
						case 0x04: advance = DebugInfo.ReadUnsigned(s, b, 4, bigEndian, "advance") * cie.CodeAlignment; break;
						case 0x05:  // DW_CFA_offset_extended
						case 0x09:  // DW_CFA_register
						case 0x14:  // DW_CFA_val_offset
						case 0x2f:  // DW_CFA_GNU_negative_offset_extended
							s.ReadULEB128();
							s.ReadULEB128();
							break;
						case 0x11:  // DW_CFA_offset_extended_sf
						case 0x15:  // DW_CFA_val_offset_sf
							s.ReadULEB128();
							s.ReadSLEB128();
							break;
						case 0x06:  // DW_CFA_restore_extended
						case 0x07:  // DW_CFA_undefined
						case 0x08:  // DW_CFA_same_value
						case 0x2e:  // DW_CFA_GNU_args_size
							s.ReadULEB128();
							break;
						case 0x0c:  // DW_CFA_def_cfa
							{
								int register = (int)s.ReadULEB128();
								row.Cfa = new CfaRule(register, s.ReadULEB128());
							}
							break;
						case 0x12:  // DW_CFA_def_cfa_sf
							{
								int register = (int)s.ReadULEB128();
								row.Cfa = new CfaRule(register, s.ReadSLEB128() * cie.DataAlignment);
							}
							break;
						case 0x0d:  // DW_CFA_def_cfa_register
							row.Cfa = new CfaRule((int)s.ReadULEB128(), row.Cfa?.Offset ?? 0);
							break;
						case 0x0e:  // DW_CFA_def_cfa_offset
							{
								long offset = s.ReadULEB128();
								row.Cfa = row.Cfa == null ? null : new CfaRule(row.Cfa.Register, offset);
							}
							break;
						case 0x13:  // DW_CFA_def_cfa_offset_sf
							{
								long offset = s.ReadSLEB128() * cie.DataAlignment;
								row.Cfa = row.Cfa == null ? null : new CfaRule(row.Cfa.Register, offset);
							}
							break;
						case 0x0f:  // DW_CFA_def_cfa_expression
							s.Position += s.ReadULEB128();
							row.Cfa = null;
							break;
						case 0x10:  // DW_CFA_expression
						case 0x16:  // DW_CFA_val_expression
							s.ReadULEB128();
							s.Position += s.ReadULEB128();
							break;
						default:
							throw new Exception(string.Format("Unknown call frame instruction 0x{0:x2}", op));
					}
					break;
			}

			if (advance != 0)
			{
				if (location + advance > pc)
					return;
				location += advance;
				row.Address = location;
			}
		}
	}
}
