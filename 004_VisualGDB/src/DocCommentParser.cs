/// <summary>
/// Reads the comment that documents a declaration (the argument hints of ParseRequestHandler): as
/// XML documentation when it holds XML tags (summary, param, returns), else as a Doxygen comment.
/// </summary>
static class DocCommentParser
{
	/// <summary>
	/// Null for a declaration without a comment.
	/// </summary>
	public static DocComment Parse(LineBuffer[] comment)
	{
		if (comment == null || comment.Length == 0)
			return null;
		return XmlCommentParser.ParseXmlComment(comment) ?? DoxygenCommentParser.BuildComment(comment);
	}
}
