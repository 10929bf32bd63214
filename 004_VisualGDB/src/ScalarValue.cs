using VisualGDBExpressions;

/// <summary>
/// A value that is one number (an integer, a floating-point number or a bit field): the number as
/// a <see cref="ScalarSample"/>, and its text.
/// </summary>
public class ScalarValue : DataValue
{
	readonly ScalarSample _Sample;
	readonly string _Text;

	public ScalarValue(ScalarSample sample, string text, DebugOptions flags = DebugOptions.None)
		: base(flags)
	{
		_Sample = sample;
		_Text = text;
	}

	/// <summary>
	/// Returns the number, or null when the value has none (it could not be read); formattedValue
	/// is the value's text in either case.
	/// </summary>
	public ScalarSample GetScalarValue(out string formattedValue)
	{
		formattedValue = _Text;
		return _Sample;
	}

	public override string Format(ValueFormattingOptions options)
	{
		return _Sample?.AsTimeSeriesString(options) ?? _Text;
	}
}
