/*
 * Converts between uint digit arrays and byte arrays with a raw block copy, so the bytes follow
 * the machine's native byte order.
 */
using System;

[CLSCompliant(false)]
[System.Runtime.InteropServices.ComVisible(true)]
public static class DigitConverter
{
	public static byte[] ToBytes(uint[] digits)
	{
		if (digits == null)
			throw new ArgumentNullException("digits");
		byte[] bytes = new byte[digits.Length * 4];
		Buffer.BlockCopy(digits, 0, bytes, 0, bytes.Length);
		return bytes;
	}

	public static uint[] ToDigits(byte[] bytes)
	{
		if (bytes == null)
			throw new ArgumentNullException("bytes");
		// Each digit takes exactly four bytes, so the byte count must divide by four.
		if (bytes.Length % 4 != 0)
			throw new ArgumentException("math eror", "bytes");
		uint[] digits = new uint[bytes.Length / 4];
		Buffer.BlockCopy(bytes, 0, digits, 0, bytes.Length);
		return digits;
	}
}
