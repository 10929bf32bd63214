/*
 * Converts between hex, binary, octal and decimal text and ulong values, and reads or replaces bit
 * fields inside a 64-bit value. The HexTo* readers strip a lowercase "0x" prefix and return the
 * input unchanged when it cannot be parsed. HexToValue, OctalToValue and StringToVal throw
 * instead. ValueToHex and ValueToOctal first cut out a field with GetFieldValue. The string
 * OverrideField parses a hex value and a binary field, then splices the field in through the ulong
 * overload.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;

public class BitOperations {
	/// <summary>
	/// Shifts the field down to bit 0 and masks it to Count bits: Get(0xABCD, 4, 8) gives 0xABC
	/// &amp; 0xFF = 0xBC.
	/// </summary>
	public static ulong Get (ulong Value, int Shift, int Count) => (Value >> Shift) & ((1UL << Count) - 1);
	public static ulong Set (ulong Value, int Shift, int Count, ulong OverrideValue) {
		// The mask covers the target field in place: Shift 4 and Count 4 give 0xF0. Set(0x1234, 4,
		// 4, 0xF) clears to 0x1204 and then ORs in 0xF0, giving 0x12F4. Any OverrideValue bits
		// above Count are dropped by the mask.
		var Mask = ((1UL << Count) - 1) << Shift;
		return (Value & ~Mask) | ((OverrideValue << Shift) & Mask);
	}

	public static string HexToDouble (string HexValue) {
		try {
			string WorkHex = HexValue;
			if (WorkHex.StartsWith ("0x"))
				WorkHex = WorkHex.Substring ("0x".Length);
			if (!ulong.TryParse (WorkHex, NumberStyles.AllowHexSpecifier, null, out var Raw))
				return HexValue;
			// Going through bytes with the same BitConverter keeps the 64-bit pattern unchanged,
			// so the hex text is read as the raw IEEE double bits.
			var Bytes = BitConverter.GetBytes (Raw);
			return BitConverter.ToDouble (Bytes, 0).ToString ();
		} catch {
			return HexValue;
		}
	}

	public static string[] HexToFloats (string HexValue) {
		try {
			string WorkHex = HexValue;
			if (WorkHex.StartsWith ("0x"))
				WorkHex = WorkHex.Substring ("0x".Length);
			if (!ulong.TryParse (WorkHex, NumberStyles.AllowHexSpecifier, null, out var Raw))
				return new[] { HexValue };
			var Bytes = BitConverter.GetBytes (Raw);
			// On a little-endian machine, offset 0 holds the low 32 bits and offset 4 the high 32
			// bits, so A comes from the lower half of the hex value.
			float A = BitConverter.ToSingle (Bytes, 0);
			float B = BitConverter.ToSingle (Bytes, 4);
			return new[] { A.ToString (), B.ToString () };
		} catch {
			return new[] { HexValue };
		}
	}

	public static string HexToFloat (string HexValue) {
		try {
			string WorkHex = HexValue;
			if (WorkHex.StartsWith ("0x"))
				WorkHex = WorkHex.Substring ("0x".Length);
			// Parsing as uint means more than eight significant hex digits fails, and the input is
			// returned unchanged.
			if (!uint.TryParse (WorkHex, NumberStyles.AllowHexSpecifier, null, out var Raw))
				return HexValue;
			var Bytes = BitConverter.GetBytes (Raw);
			return BitConverter.ToSingle (Bytes, 0).ToString ();
		} catch {
			return HexValue;
		}
	}

	public static string HexToDecimal (string HexValue) {
		try {
			string WorkHex = HexValue;
			if (WorkHex.StartsWith ("0x"))
				WorkHex = WorkHex.Substring ("0x".Length);
			if (!ulong.TryParse (WorkHex, NumberStyles.AllowHexSpecifier, null, out var Raw))
				return HexValue;
			return Raw.ToString ();
		} catch {
			return HexValue;
		}
	}

	/// <summary>
	/// On success, length counts the digits after an optional prefix of either case. Null or empty
	/// input gives false with length -1, while "0x" alone gives true with length 0.
	/// </summary>
	public static bool GetHexValueLength (string src, out int length) {
		length = -1;
		if (string.IsNullOrEmpty (src))
			return false;

		if (src.StartsWith ("0x", StringComparison.InvariantCultureIgnoreCase))
			src = src.Substring ("0x".Length);

		for (int i = 0; i < src.Length; i++) {
			switch (src[i]) {
				case '0':
				case '1':
				case '2':
				case '3':
				case '4':
				case '5':
				case '6':
				case '7':
				case '8':
				case '9':
				case 'A':
				case 'B':
				case 'C':
				case 'D':
				case 'E':
				case 'F':
				case 'a':
				case 'b':
				case 'c':
				case 'd':
				case 'e':
				case 'f':
					continue;

				default:
					return false;
			}
		}

		length = src.Length;
		return true;
	}

	public static bool IsValidHexValue (string src) {
		int len;
		return GetHexValueLength (src, out len);
	}

	public static bool IsValidBinaryValue (string Value) {
		if (string.IsNullOrEmpty (Value))
			return false;

		for (int i = 0; i < Value.Length; i++) {
			if (Value[i] != '1' && Value[i] != '0')
				return false;
		}

		return true;
	}

	/// <summary>
	/// Shifts right by startBit, then emits bits NumBits-1 down to 0, most significant first. Value
	/// 0b101100, startBit 2 and NumBits 3 give "011". NumBits is capped at 64, and zero or less
	/// gives an empty string.
	/// </summary>
	public static string ValueToBinaryString (ulong Value, int startBit, int NumBits) {
		string result = "";

		for (int i = Math.Min (NumBits, 64) - 1; i >= 0; i--) {
			if (((Value >> startBit) & (1UL << i)) == (1UL << i))
				result += "1";
			else
				result += "0";
		}

		return result;
	}


	/// <summary>
	/// Despite the name, it turns a string of binary digits into lowercase hex, one digit per four
	/// characters: "10101111" gives "0xaf". Null is returned for empty input or a length that is
	/// not a multiple of four.
	/// </summary>
	public static string HexToBinaryString (string src, bool PrependHex = true) {
		if (string.IsNullOrEmpty (src))
			return null;
		if (src.Length % 4 != 0) {
			return null;
		}

		string result = "";
		if (PrependHex)
			result += "0x";

		for (int i = 0; i <= src.Length - 4; i += 4) {
			var piece = src.Substring (i, 4);
			switch (piece) {
				case "0000":
					result += "0";
					break;
				case "0001":
					result += "1";
					break;
				case "0010":
					result += "2";
					break;
				case "0011":
					result += "3";
					break;
				case "0100":
					result += "4";
					break;
				case "0101":
					result += "5";
					break;
				case "0110":
					result += "6";
					break;
				case "0111":
					result += "7";
					break;
				case "1000":
					result += "8";
					break;
				case "1001":
					result += "9";
					break;
				case "1010":
					result += "a";
					break;
				case "1011":
					result += "b";
					break;
				case "1100":
					result += "c";
					break;
				case "1101":
					result += "d";
					break;
				case "1110":
					result += "e";
					break;
				case "1111":
					result += "f";
					break;
			}
		}

		return result;
	}

	/// <summary>
	/// Builds the value most significant bit first, so "101" gives 5. Any character other than '1'
	/// counts as a zero bit.
	/// </summary>
	public static ulong BinaryStringToValue (string BinaryString) {
		if (string.IsNullOrEmpty (BinaryString))
			return 0;
		ulong result = 0;

		for (int i = 0; i < BinaryString.Length; i++) {
			result <<= 1;
			if (BinaryString[i] == '1')
				result |= 1;
		}

		return result;
	}

	public static string DeprependHex (string source) {
		if (string.IsNullOrEmpty (source))
			return source;
		if (source.StartsWith ("0x", StringComparison.InvariantCultureIgnoreCase))
			return source.Substring (2);
		return source;
	}

	public static ulong HexToValue (string source) {
		source = DeprependHex (source);
		// Throws on non-hex text or on a value that does not fit in 64 bits.
		return ulong.Parse (source, NumberStyles.HexNumber);
	}

	public static string ValueToHex (ulong value, int startBit, int NumBits, bool prependHex = true) {
		value = GetFieldValue (value, startBit, NumBits);
		// NumBits/4 sets a minimum, zero-padded digit count: NumBits 12 and a field of 5 give
		// "0x005".
		return string.Format ((prependHex ? "0x" : "") + "{0:x" + (NumBits / 4).ToString () + "}", value);
	}

	public static string ValueToOctal (ulong value, int startBit, int NumBits) {
		value = GetFieldValue (value, startBit, NumBits);
		return Convert.ToString ((long)value, 8);
	}

	public static ulong OctalToValue (string source) {
		return Convert.ToUInt64 (source, 8);
	}

	public static string HexStringToBinaryString (string HexString, int startBit, int NumBits) {
		return ValueToBinaryString (HexToValue (HexString), startBit, NumBits);
	}

	public static string OverrideField (string HexValue, string NewFieldValue, int startBit, int numBits) {
		ulong value = HexToValue (HexValue);
		ulong NewValue = BinaryStringToValue (NewFieldValue);
		// The result is rendered in decimal, not hex. For "0x00", "11", start bit 2 and width 2,
		// the result is 0b1100, which gives "12".
		return OverrideField (value, NewValue, startBit, numBits).ToString ();
	}

	public static ulong GetFieldValue (ulong Value, int startBit, int NumBits) {
		// Shift binds tighter than &, so this matches Get.
		return Value >> startBit & ((1UL << NumBits) - 1);
	}

	public static ulong OverrideField (ulong Value, ulong NewValue, int startBit, int NumBits) {
		// Same mask arithmetic as Set: field bits are cleared, then the shifted NewValue is masked
		// into place.
		return (Value & ~(((1UL << NumBits) - 1) << startBit)) | ((NewValue << startBit) & ((1UL << NumBits) - 1) << startBit);
	}

	public static ulong StringToVal (string str) {
		// Parses decimal text with the current culture and throws on invalid or out-of-range
		// input.
		return Convert.ToUInt64 (str);
	}
}
