using System;

/// <summary>
/// The text shown for an enum member (or a field) in place of its name.
/// </summary>
[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public class DisplayTextAttribute : Attribute
{
	public readonly string DisplayName;

	public DisplayTextAttribute(string displayName)
	{
		DisplayName = displayName;
	}
}
