using VisualGDBExpressions;

/// <summary>
/// The value of one expression node (a watch, a local, a child of either) as the debugger's value
/// previews show it. RawValue is what the string viewer copies: the string's text without quotes
/// and escapes where the node has one, else the value itself.
/// </summary>
public class DebuggerValueNode
{
	public readonly IExpression Expression;

	public DebuggerValueNode(IExpression expression)
	{
		Expression = expression;
	}

	public string Name => Expression.ShortName;

	public object RawValue
	{
		get
		{
			var value = Expression.Value;
			if (Expression.HasRawStringValue)
				return Expression.GetRawStringValue(value);
			return value;
		}
	}

	public override string ToString() => Expression.Value?.ToString();
}
