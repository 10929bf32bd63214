using System;

/// <summary>
/// Marks a symbol kind that quick-edit templates can be limited to, with the label the template
/// editor shows for it.
/// </summary>
[AttributeUsage(AttributeTargets.Field)]
public class TemplateAttribute : Attribute
{
	public readonly string Label;

	public TemplateAttribute(string label)
	{
		Label = label;
	}
}
