/// <summary>
/// One step of a compiled trace chain: the flat list of nodes that says which registers, memory
/// and values make up a traced record. A node that reads at an address opens a block, which an
/// EndNode closes.
/// </summary>
public abstract class ChainNode
{
	/// <summary>
	/// Reads count registers starting at register, size bytes each, into the record at Offset.
	/// </summary>
	public class RegisterTraceNode : ChainNode
	{
		public readonly uint Offset;
		public readonly TraceContext Context;
		public readonly uint Size;
		public readonly uint Register;
		public readonly uint Count;
		public readonly uint Extra;

		public RegisterTraceNode(uint offset, TraceContext context, uint size, uint register, uint count, uint extra)
		{
			Offset = offset;
			Context = context;
			Size = size;
			Register = register;
			Count = count;
			Extra = extra;
		}
	}

	/// <summary>
	/// Reads the pointer at Offset of the enclosing block and opens a block at the address it holds.
	/// </summary>
	public class PointerNode : ChainNode
	{
		public readonly uint Offset;
		public readonly TraceContext Context;

		public PointerNode(uint offset, TraceContext context)
		{
			Offset = offset;
			Context = context;
		}
	}

	/// <summary>
	/// Opens a block at a fixed address, or, as a value, records the address itself.
	/// </summary>
	public class OffsetNode : ChainNode
	{
		public readonly ulong Address;
		public readonly TraceContext Context;
		public readonly bool AsValue;

		public OffsetNode(ulong address, TraceContext context, bool asValue)
		{
			Address = address;
			Context = context;
			AsValue = asValue;
		}
	}

	/// <summary>
	/// Opens a block at the address of a symbol, resolved when the chain is loaded.
	/// </summary>
	public class SymbolNode : ChainNode
	{
		public readonly SymbolInfo2 Symbol;
		public readonly TraceContext Context;

		public SymbolNode(SymbolInfo2 symbol, TraceContext context)
		{
			Symbol = symbol;
			Context = context;
		}
	}

	/// <summary>
	/// Records a constant value.
	/// </summary>
	public class ImmediateNode : ChainNode
	{
		public readonly int Value;

		public ImmediateNode(int value)
		{
			Value = value;
		}
	}

	/// <summary>
	/// Records the value of a context slot (Offset into the context block) plus Addend.
	/// </summary>
	public class ContextNode : ChainNode
	{
		public readonly int Offset;
		public readonly int Addend;

		public ContextNode(int offset, int addend)
		{
			Offset = offset;
			Addend = addend;
		}
	}

	/// <summary>
	/// Reads the pointer in a context slot, adds Addend, and opens a block there, or records the
	/// sum as a value.
	/// </summary>
	public class ContextPointerNode : ChainNode
	{
		public readonly int Offset;
		public readonly int Addend;
		public readonly TraceContext Context;
		public readonly bool AsValue;

		public ContextPointerNode(int offset, int addend, TraceContext context, bool asValue)
		{
			Offset = offset;
			Addend = addend;
			Context = context;
			AsValue = asValue;
		}
	}

	/// <summary>
	/// Records Size bytes at the current offset of the enclosing block and moves past them.
	/// </summary>
	public class CopyNode : ChainNode
	{
		public readonly uint Size;

		public CopyNode(uint size)
		{
			Size = size;
		}
	}

	/// <summary>
	/// Moves the current offset of the enclosing block Size bytes on without recording them.
	/// </summary>
	public class SkipNode : ChainNode
	{
		public readonly uint Size;

		public SkipNode(uint size)
		{
			Size = size;
		}
	}

	/// <summary>
	/// Opens a block for each of Count elements, the first at Offset into the enclosing block and
	/// the others Stride bytes apart; the nodes up to its EndNode are run once per element.
	/// </summary>
	public class RepeatNode : ChainNode
	{
		public readonly uint Stride;
		public readonly uint Offset;
		public readonly int Count;

		public RepeatNode(uint stride, uint offset, int count)
		{
			Stride = stride;
			Offset = offset;
			Count = count;
		}
	}

	/// <summary>
	/// Records the zero-terminated string at Offset into the enclosing block, at most MaxLength
	/// bytes (a negative MaxLength takes ReadSettings.MaxStringLength).
	/// </summary>
	public class StringNode : ChainNode
	{
		public readonly uint Offset;
		public readonly int MaxLength;

		public StringNode(uint offset, int maxLength)
		{
			Offset = offset;
			MaxLength = maxLength;
		}
	}

	/// <summary>
	/// Closes the innermost open block; a Register terminator ends a chain that takes a register
	/// as it is.
	/// </summary>
	public class EndNode : ChainNode
	{
		public enum Terminator
		{
			Block,
			Register,
		}

		public readonly Terminator Kind;

		public EndNode(Terminator kind = Terminator.Block)
		{
			Kind = kind;
		}
	}
}
