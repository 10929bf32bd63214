/// <summary>
/// How a block of comment lines was written in the source.
/// </summary>
public enum CommentLineKind
{
	//Plain comment forms: "//!" and "/*! ... */" lines, and "///" lines
	DoxygenLine,
	DoxygenBlock,
	TripleSlash,
	//Brief and detailed descriptions, written as single lines, as blocks or after the declaration
	BriefLine,
	BriefBlock,
	DetailLine,
	DetailBlock,
	DetailTrailing,
}
