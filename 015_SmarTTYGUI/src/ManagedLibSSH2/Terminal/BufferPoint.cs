using System;

namespace ManagedLibSSH2.Terminal
{
	/// <summary>
	/// A position in a text buffer (zero-based line and column); a negative line means no position.
	/// </summary>
	public struct BufferPoint : IComparable<BufferPoint>
	{
		public readonly int Line, Column;

		public BufferPoint(int line, int column)
		{
			Line = line;
			Column = column;
		}

		public static readonly BufferPoint None = new BufferPoint(-1, -1);

		public bool IsValid => Line >= 0 && Column >= 0;

		public int CompareTo(BufferPoint other) => Line != other.Line ? Line.CompareTo(other.Line) : Column.CompareTo(other.Column);

		public static bool operator <(BufferPoint a, BufferPoint b) => a.CompareTo(b) < 0;
		public static bool operator >(BufferPoint a, BufferPoint b) => a.CompareTo(b) > 0;
		public static bool operator <=(BufferPoint a, BufferPoint b) => a.CompareTo(b) <= 0;
		public static bool operator >=(BufferPoint a, BufferPoint b) => a.CompareTo(b) >= 0;
		public static bool operator ==(BufferPoint a, BufferPoint b) => a.CompareTo(b) == 0;
		public static bool operator !=(BufferPoint a, BufferPoint b) => a.CompareTo(b) != 0;

		public override bool Equals(object obj) => obj is BufferPoint p && p == this;
		public override int GetHashCode() => Line * 65537 + Column;
		public override string ToString() => $"{Line}:{Column}";
	}

	/// <summary>
	/// The range of a scrollbar; CurrentValue is the size of the visible part.
	/// </summary>
	public struct RangeInformation
	{
		public int AbsoluteMin, AbsoluteMax, CurrentValue;

		public int EffectiveMax => Math.Max(AbsoluteMax - AbsoluteMin, 0);
	}

	/// <summary>
	/// A scrollbar outside the control that the control keeps in step with its buffer.
	/// </summary>
	public interface IBufferBoundWinFormsControl
	{
		bool Visible { get; set; }
		int GetAbsoluteMax();
		int GetActualCurrentValue();
		void SetCurrentValue(int value);
		int GetSmallChange();
		int GetLargeChange();
		RangeInformation Limits { get; set; }
		void AddValueChangedHandler(EventHandler value);
		void RemoveValueChangedHandler(EventHandler value);
	}

	/// <summary>
	/// What the user typed in a terminal: keys, or a pasted text.
	/// </summary>
	public enum TerminalInputType
	{
		Keyboard,
		Paste,
	}
}
