using System;
using System.Collections.Generic;

/// <summary>
/// Writes Thumb code into a shard: plain instructions, instructions that refer to labels
/// (written by an IBranchEncoder once the label is placed), and 32-bit constants that are loaded
/// PC-relative from a literal pool placed after the code.
/// </summary>
public class InstructionWriter
{
	private class Item
	{
		public int Offset;
		public byte[] Bytes;
		public IBranchEncoder Encoder;
		public EncodingContext Context;
		public string Comment;
	}

	private class Literal
	{
		public LabelReference Label;
		public uint Value;
	}

	private readonly Shard shard;
	private readonly List<Item> items = new List<Item>();
	private readonly List<Literal> literals = new List<Literal>();
	private int offset;

	public InstructionWriter(Shard shard)
	{
		this.shard = shard;
	}

	/// <summary>
	/// The offset from the start of the shard at which the next instruction is written.
	/// </summary>
	public int Offset
	{
		get { return offset; }
	}

	private void Add(Item item, int size)
	{
		item.Offset = offset;
		items.Add(item);
		offset += size;
	}

	public void EmitOpcode(uint opcode, string comment, object tag)
	{
		Add(new Item { Bytes = BitConverter.GetBytes((ushort)opcode), Comment = comment }, 2);
	}

	public void Emit(IEncodable instruction)
	{
		byte[] bytes = new byte[instruction.Size];
		instruction.Emit(bytes, 0);
		Add(new Item { Bytes = bytes, Comment = instruction.ToString() }, bytes.Length);
	}

	/// <summary>
	/// Writes an instruction that refers to label, placed now or later.
	/// </summary>
	public void EmitReference(IBranchEncoder encoder, LabelReference label, ulong argument)
	{
		EncodingContext context = new EncodingContext(label, argument);
		Add(new Item { Encoder = encoder, Context = context }, encoder.GetSize(context));
	}

	/// <summary>
	/// Writes a branch to a new label, to be placed with PlaceLabel, and returns the label.
	/// </summary>
	public LabelReference EmitBranch(IBranchEncoder encoder, string name, ulong argument, object tag)
	{
		LabelReference label = new LabelReference(name);
		EmitReference(encoder, label, argument);
		return label;
	}

	/// <summary>
	/// Puts value into the literal pool and writes encoder (a PC-relative load into register) to
	/// read it; returns the label of the pool slot, so the value can be patched later.
	/// </summary>
	public LabelReference LoadConstant(IBranchEncoder encoder, int register, string name, uint value)
	{
		LabelReference label = new LabelReference(name);
		literals.Add(new Literal { Label = label, Value = value });
		EmitReference(encoder, label, (ulong)register);
		return label;
	}

	/// <summary>
	/// Places label at the current offset, first padding with NOPs to a multiple of alignment.
	/// </summary>
	public void PlaceLabel(LabelReference label, int alignment)
	{
		while (alignment > 1 && offset % alignment != 0)
			EmitOpcode(0xBF00u, "nop", null);
		label.BaseShard = shard;
		label.Offset = (ulong)offset;
	}

	/// <summary>
	/// Places the pending constants here, word-aligned.
	/// </summary>
	public void FlushLiterals()
	{
		if (literals.Count == 0)
			return;
		if (offset % 4 != 0)
			EmitOpcode(0xBF00u, "nop", null);
		foreach (Literal literal in literals)
		{
			PlaceLabel(literal.Label, 4);
			Add(new Item { Bytes = BitConverter.GetBytes(literal.Value), Comment = ".word " + literal.Label.Name }, 4);
		}
		literals.Clear();
	}

	/// <summary>
	/// Places the remaining constants and returns the code, with every reference written for the
	/// address of the shard.
	/// </summary>
	public byte[] GetCode()
	{
		FlushLiterals();
		byte[] code = new byte[offset];
		ulong address = shard.GetBaseLocation();
		foreach (Item item in items)
		{
			if (item.Encoder == null)
			{
				item.Bytes.CopyTo(code, item.Offset);
				continue;
			}
			if (!((LabelReference)item.Context.Target).IsPlaced)
				throw new Exception("Label was never placed: " + item.Context.Target);
			item.Encoder.Emit(item.Context, code, address, (uint)item.Offset);
		}
		return code;
	}
}
