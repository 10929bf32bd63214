using System;

/// <summary>
/// The name and description that a settings editor shows for a field or property. A null
/// DisplayName leaves the name to be derived from the member name.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class FormattingException : Attribute
{
	public readonly string DisplayName;
	public readonly string Description;

	public FormattingException(string displayName, string description)
	{
		DisplayName = displayName;
		Description = description;
	}
}
