using System;
using System.Runtime.CompilerServices;

[CLSCompliant(false)]
[System.Runtime.InteropServices.ComVisible(true)]
public static class BitMath
{
	#region Public Methods

	/// <summary>
	/// Get the number of leading zero bits in a 32-bit value.
	/// </summary>
	/// <param name="value">The value.</param>
	/// <remarks>
	/// Returns 32 for zero.
	/// </remarks>
	public static int CountLeadingZeros(uint value)
	{
		if (value == 0)
			return 32;
		// Binary search over the bits. result starts at 1 and the final top bit takes it back. For
		// 1: 1 + 16 + 8 + 4 + 2 = 31, and the top bit is 0, giving 31.
		int result = 1;
		if (value >> 16 == 0) { result += 16; value <<= 16; }
		if (value >> 24 == 0) { result += 8; value <<= 8; }
		if (value >> 28 == 0) { result += 4; value <<= 4; }
		if (value >> 30 == 0) { result += 2; value <<= 2; }
		return result - (int)(value >> 31);
	}
	
	/// <summary>
	/// Calculate log2 (number) rounded down.
	/// </summary>
	public static int FloorLog2(uint value) //returns floor(Log_2(value)).
	{
		// Gives -1 for zero.
		return 31 - BitMath.CountLeadingZeros(value);
	}
	
	/// <summary>
	/// Calculate log2 (number), rounded up.
	/// </summary>
	public static int CeilLog2(uint value) {
		int result = FloorLog2(value);
		// Rounds up unless the value is an exact power of two. For 5: floor is 2 and 4 != 5,
		// giving 3.
		if (value != 1U << result)
			result++;
		return result;
	}

	#endregion
}
