using System.Globalization;
using VisualGDBExpressions;

/// <summary>
/// One number read from the target: an integer of a given size and signedness, or a
/// floating-point number. Graphs plot it as a double; exported time series keep its text in the
/// viewer's radix.
/// </summary>
public class ScalarSample
{
	readonly ulong _Bits;
	readonly int _Size;
	readonly bool _IsSigned;
	readonly double? _Floating;

	public ScalarSample(ulong bits, int size, bool isSigned)
	{
		// The integer is held as an ExpressionValue.Integral would hold it: only the bits of its size.
		var integral = new ExpressionValue.Integral(bits, size, isSigned);
		_Bits = integral.Value;
		_Size = size;
		_IsSigned = isSigned;
	}

	public ScalarSample(double value)
	{
		_Floating = value;
	}

	public double ToDouble()
	{
		if (_Floating.HasValue)
			return _Floating.Value;
		if (_IsSigned)
			return new ExpressionValue.Integral(_Bits, _Size, true).SignedValue;
		return _Bits;
	}

	/// <summary>
	/// Integers follow the radix of the options (0x10 in hex); floating-point numbers are written
	/// in the invariant culture, so a CSV column reads the same on every machine.
	/// </summary>
	public string AsTimeSeriesString(ValueFormattingOptions options)
	{
		if (_Floating.HasValue)
			return _Floating.Value.ToString(CultureInfo.InvariantCulture);
		if (options.Radix == 0)
			options = new ValueFormattingOptions(10, options.Unescape8BitChars);
		return new ExpressionValue.Integral(_Bits, _Size, _IsSigned).ToString(options);
	}
}
