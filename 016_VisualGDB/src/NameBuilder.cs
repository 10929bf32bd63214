using VisualGDBExpressions;

/// <summary>
/// The expression of a child node that cannot name its own (the IDE's "add watch" and full-name
/// requests), built from its parent's expression.
/// </summary>
public static class NameBuilder
{
	/// <summary>
	/// An array element ("[3]") follows its parent's expression; a member of what the parent
	/// points to is reached with "->", any other member with "."; a node without a parent
	/// expression is its short name alone.
	/// </summary>
	public static string BuildFullName(string parentFullName, string name, IExpression parent)
	{
		if (string.IsNullOrEmpty(parentFullName) || string.IsNullOrEmpty(name))
			return name;
		if (name.StartsWith("["))
			return parentFullName + name;
		if (parent != null && parent.IsPointer)
			return "(" + parentFullName + ")->" + name;
		return "(" + parentFullName + ")." + name;
	}
}
