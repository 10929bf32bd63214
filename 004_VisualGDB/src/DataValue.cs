using VisualGDBExpressions;

/// <summary>
/// The value of a <see cref="DataNode"/>: its state flags and its text, formatted with the
/// viewer's options. A value with <see cref="DebugOptions.HasError"/> formats as its error.
/// </summary>
public abstract class DataValue
{
	public readonly DebugOptions Flags;

	protected DataValue(DebugOptions flags)
	{
		Flags = flags;
	}

	public abstract string Format(ValueFormattingOptions options);
}
