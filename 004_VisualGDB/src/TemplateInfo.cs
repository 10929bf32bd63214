using ZalmeZa.Tools;

/// <summary>
/// One kind of symbol that a quick-edit template can apply to: the IndexableNameSubtype field's
/// name, the label its TemplateAttribute gives, and the generalized symbol type that picks its
/// icon.
/// </summary>
public class TemplateInfo
{
	public readonly string Name;
	public readonly string Label;
	public readonly GeneralizedSymbolType Type;

	public TemplateInfo(string name, string label, GeneralizedSymbolType type)
	{
		Name = name;
		Label = label;
		Type = type;
	}

	public string Description => Label;

	public object Icon => Type;
}
