using System.Linq;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.Suggestions;
using ZalmeZa.ExtensibilityLinkage.Editors;

/// <summary>
/// Commits an entry of the list of overridable methods that completion offers after `override`
/// (ParseRequestHandler's method override list): the `override` keyword and the name typed after
/// it are replaced with the base method's signature, marked override
/// (`override fo` becomes `void foo(int count) override`).
/// </summary>
class OverridableMethodSignatureCodeModelGenerator : CompletionProviderBase, ICompletionInserter
{
	const string OverrideKeyword = "override";

	readonly EditorContext _Editor;
	public readonly SymbolTableData Hierarchy;

	/// <summary>
	/// One overridable method in the list, shown by its name.
	/// </summary>
	public class MethodItem : CompletionItemBase
	{
		public readonly DeclarationInfo Method;

		public MethodItem(DeclarationInfo method) : base(method.Name, SymbolKind.e)
		{
			Method = method;
		}
	}

	public OverridableMethodSignatureCodeModelGenerator(EditorContext editor, SymbolTableData hierarchy)
	{
		_Editor = editor;
		Hierarchy = hierarchy;
	}

	/// <summary>
	/// The declaration of an override of the method: its return type, name and parameters as the
	/// engine gave them, then `override`.
	/// </summary>
	public static string FormatSignature(DeclarationInfo method)
	{
		var parameters = (method.Parameters ?? new DeclarationInfo.MemberInfo[0]).Select(p =>
		{
			string type = string.Join(" ", p.Type ?? new string[0]);
			return string.IsNullOrEmpty(p.Name) ? type : type + " " + p.Name;
		});
		string returnType = string.Join(" ", method.ReturnType ?? new string[0]);
		string signature = method.Name + "(" + string.Join(", ", parameters) + ") " + OverrideKeyword;
		return returnType.Length == 0 ? signature : returnType + " " + signature;
	}

	public bool HandleKey(CompletionSession2 session)
	{
		try
		{
			var item = session.CurrentBlock as MethodItem;
			if (item == null)
				return false;

			var cursor = session.TextBuffer.Coordinates;
			var line = session.TextBuffer.TextInRange(SourceRange.MakeSingleLine(cursor.Line, 0, int.MaxValue), true) ?? "";
			int caret = System.Math.Min(cursor.CharOffset, line.Length);
			// The keyword that opened the list is the last one before the caret; without it there
			// is nothing to replace.
			int start = line.Substring(0, caret).LastIndexOf(OverrideKeyword, System.StringComparison.Ordinal);
			if (start == -1)
				return false;
			// The name typed after the keyword is replaced up to its end, past the caret.
			int end = caret;
			while (end < line.Length && Lexer2.IsIdentifierChar(line[end]))
				end++;

			string text = FormatSignature(item.Method);
			session.TextBuffer.ReplaceTextInRange(SourceRange.MakeSingleLine(cursor.Line, start, end), text);
			session.TextBuffer.Coordinates = new SourceCoordinates(cursor.Line, start + text.Length);
			return true;
		}
		catch (System.Exception ex)
		{
			_Editor.Logger.LogException(ex, "while trying to insert an overridden method", ProbeOptions.None);
			return false;
		}
	}

	public bool? IsCommitChar(string text, int position, char c)
	{
		switch (c)
		{
			case '\t':
			case '\r':
			case '\n':
			case '(':
				return true;
		}
		return null;
	}
}
