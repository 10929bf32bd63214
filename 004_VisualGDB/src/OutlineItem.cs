using System.Collections.ObjectModel;
using ZalmeZa.Editor.Coordinates;

/// <summary>
/// One entry of a file's outline tree (a symbol, a group of methods, an #include or a #define):
/// the range it covers in the file, the label shown for it and the entries nested in it.
/// </summary>
public abstract class OutlineItem
{
	/// <summary>
	/// The entries nested in this one, in the order they are shown.
	/// </summary>
	public class ChildCollection : ObservableCollection<OutlineItem>
	{
	}

	/// <summary>
	/// What a filter of the outline tree decides for one entry.
	/// </summary>
	public enum VisibilityState
	{
		Hidden,
		Visible,
		DependsOnChildren,
		NoMatch,
		Neutral,
		Match,
	}

	public readonly ChildCollection Children = new ChildCollection();

	public abstract SourceRange Range { get; }

	public abstract PreprocessorSyntaxNode.DisplayText GetLabel(CodeOutline.LabelOptions options, string suffix = null);

	/// <summary>
	/// The unqualified name of the symbol the entry stands for; null for entries that are no symbol.
	/// </summary>
	public virtual string LeafName => null;

	/// <summary>
	/// The name that the entries of a group share; null for entries that are no group.
	/// </summary>
	public virtual string GroupName => null;

	/// <summary>
	/// The text shown for the entry: its label with the default options unless the entry spells it out.
	/// </summary>
	public virtual string DisplayText => GetLabel(default(CodeOutline.LabelOptions)).FullText;
}
