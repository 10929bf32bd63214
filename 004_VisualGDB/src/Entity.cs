/// <summary>
/// A symbol that the code-sense engine found in a file, with the range it spans. IsOverride marks
/// a method that overrides a base class method; Declaration names it and gives the text shown
/// when its body is folded.
/// </summary>
public class Entity : SourceRange2
{
	public bool IsOverride;
	public DeclarationInfo Declaration;

	public class DeclarationInfo
	{
		public Localizer Symbol;
		public string FoldedText;
	}
}
