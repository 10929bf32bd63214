/*
 * Turns scalar debugger values into text. One formatter reads the low 32 bits of a value as a
 * dotted IPv4 address, lowest byte first. The other lists each run of set bits in a bit-field
 * value as a bit index or a range of bit indices.
 */
using System.Collections.Generic;

public class IPv4ValueFormatter : IValueFormatter
{
    public string FormatIPv4Address(DataValue expression)
    {
        string formattedValue;

        // If the expression is not a ScalarValue, or no scalar comes back, val is null and the
        // method returns null.
        ulong? val = (expression as ScalarValue)?.GetScalarValue(out formattedValue)?.GetUInt64Value();
        if (val != null)
            unchecked {
                return string.Format("{0}.{1}.{2}.{3}", val & 0xFF, (val >> 8) & 0xFF, (val >> 16) & 0xFF, (val >> 24) & 0xFF);
            }

        return null;
    }
}

public class BitRangeFormatter : IValueFormatter
{
    public string FormatBitRanges(DataValue expression)
    {
        string formattedValue;

        var sval = (expression as ScalarValue)?.GetScalarValue(out formattedValue) as ScalarSample.BitFieldValue;
        // Anything that is not a bit-field gives an empty string, not null.
        if (sval == null)
            return string.Empty;

        ulong value = sval.Value;
	    int bitCount = sval.NumBits;
	    var tokens = new List<string>();

	    // Scans from the top bit down, and the inner loop takes in a whole run of adjacent set
	    // bits. Example: value 0b1101 with 4 bits gives "[3..2] | [0]".
	    for (var i = bitCount - 1; i >= 0; i--) {
		    ulong mask = 1UL << i;

		    if ((value & mask) != 0) {
			    int upperBit = i;
			    int lowerBit = i;

			    while (i > 0 && (value & (1UL << (i - 1))) != 0) {
				    i--;
				    lowerBit = i;
			    }

			    if (upperBit == lowerBit) {
				    tokens.Add(string.Format("[{0}]", upperBit));
			    } else {
				    tokens.Add(string.Format("[{0}..{1}]", upperBit, lowerBit));
			    }
		    }
	    }

        // With no set bits the result is an empty string.
        return string.Join(" | ", tokens.ToArray());
    }
}
