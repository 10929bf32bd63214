using System.Collections.Generic;
using System.Linq;

/// <summary>
/// A static location of a variable: the sum of its pieces (a register's value, an address) and an
/// offset; or the register that holds the value itself.
/// </summary>
public class DebugFrame
{
	public readonly LocationPiece[] Pieces;
	public readonly long Offset;
	/// <summary>
	/// The location was found through the function's frame base.
	/// </summary>
	public bool IsFrameRelative;

	public DebugFrame(LocationPiece[] pieces, long offset)
	{
		Pieces = pieces;
		Offset = offset;
	}

	public override string ToString()
	{
		string text = string.Join(" + ", Pieces.Select(p => p.ToString()));
		if (Offset != 0)
			text += Offset > 0 ? " + " + Offset : " - " + (-Offset);
		return text;
	}

	public abstract class LocationPiece
	{
		/// <summary>
		/// The value of a register, used as an address.
		/// </summary>
		public class ExpressionPiece : LocationPiece
		{
			public readonly int Register;

			public ExpressionPiece(int register)
			{
				Register = register;
			}

			public override string ToString() => "[r" + Register + "]";
		}

		/// <summary>
		/// The variable lives in a register.
		/// </summary>
		public class RegisterPiece : LocationPiece
		{
			public readonly int Register;

			public RegisterPiece(int register)
			{
				Register = register;
			}

			public override string ToString() => "r" + Register;
		}

		public class AddressPiece : LocationPiece
		{
			public readonly ulong Address;

			public AddressPiece(ulong address)
			{
				Address = address;
			}

			public override string ToString() => string.Format("0x{0:x}", Address);
		}
	}

	/// <summary>
	/// Collects a location while the expressions that give it are translated. Until it is
	/// Complete, the offset is relative to the frame base or to the canonical frame address.
	/// </summary>
	public class LocationBuilder
	{
		public enum LocationKind
		{
			None,
			CfaRelative,
			FrameBaseRelative,
			Complete,
		}

		readonly List<LocationPiece> _Pieces = new List<LocationPiece>();
		long _Offset;

		public LocationKind Kind { get; private set; }

		/// <summary>
		/// A frame-base-relative location is being rebased onto the frame base's own expression.
		/// </summary>
		public bool IsRebasing { get; private set; }

		public void SetKind(LocationKind kind)
		{
			if (Kind == LocationKind.FrameBaseRelative && kind != LocationKind.FrameBaseRelative)
				IsRebasing = true;
			Kind = kind;
		}

		public void AddOffset(long offset)
		{
			_Offset += offset;
		}

		public void AddPiece(LocationPiece piece)
		{
			_Pieces.Add(piece);
		}

		/// <summary>
		/// The location; null unless it is complete.
		/// </summary>
		public DebugFrame Build()
		{
			if (Kind != LocationKind.Complete || _Pieces.Count == 0)
				return null;
			return new DebugFrame(_Pieces.ToArray(), _Offset);
		}

		public override string ToString()
		{
			return string.Format("{0}: {1} {2:+#;-#;+0}", Kind, string.Join(" + ", _Pieces.Select(p => p.ToString())), _Offset);
		}
	}
}
