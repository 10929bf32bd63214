/*
 * Splits the lines of a function definition into declaration lines and rewritten definition lines.
 * BuildEdits tokenizes the lines through EnumerateLines and walks the tokens until the first
 * top-level "{", or ":" when initializers are allowed. On the way it records parenthesis
 * positions, the function-name token and the spans of "virtual"/"static" keywords to delete. The
 * lines before that point become a declaration ending in ";". The remaining lines get the recorded
 * edits, a scope + "::" qualifier before the name, the prefix removed, and parameter-list lines
 * re-indented.
 */
using System.Collections.Generic;

internal static class EditBuilder
{
	/// <summary>
	/// Pending replacement on one line: Length characters from StartColumn give way to InsertText.
	/// A null InsertText concatenates as nothing, so it makes the edit a pure deletion.
	/// </summary>
	private struct EditSpan
	{
		public int StartColumn;
		public int Length;
		public string InsertText;
	}

	/// <summary>
	/// Yields each line with its tokens and zero-based index; mode is passed by ref, so state left
	/// by tokenizing one line carries into the next.
	/// </summary>
	private static IEnumerable<KeyValuePair<Tokenizer.f, CharClassifier.KeywordMatch[]>> EnumerateLines(string[] lines, CharClassifier tokenizer, bool keepWhitespace)
	{
		CharClassifier.KeywordKind mode = CharClassifier.KeywordKind.Normal;
		int index = 0;
		foreach (string line in lines)
		{
			CharClassifier.KeywordMatch[] tokens = tokenizer.d(line, ref mode, keepWhitespace);
			Tokenizer.f lineInfo = new Tokenizer.f();
			lineInfo.a = index++;
			lineInfo.d = line;
			yield return new KeyValuePair<Tokenizer.f, CharClassifier.KeywordMatch[]>(lineInfo, tokens);
		}
	}

	public static KeyValuePair<string[], string[]> BuildEdits(string[] lines, string name, string scope, string prefix, ClangIntelliSenseService service, bool allowInitializers)
	{
		Tokenizer tokenizer = new Tokenizer((string)null, false);
		Tokenizer.g bodyStart = default(Tokenizer.g);
		Tokenizer.g nameToken = default(Tokenizer.g);
		Tokenizer.g firstIdentifier = default(Tokenizer.g);
		Tokenizer.g lastSemicolon = default(Tokenizer.g);
		Tokenizer.g previous = default(Tokenizer.g);
		Tokenizer.g openParenthesis = default(Tokenizer.g);
		Tokenizer.g closeParenthesis = default(Tokenizer.g);
		// One edit list per line, created on first use; null means no edits for that line.
		List<EditSpan>[] edits = new List<EditSpan>[lines.Length];
		// Parenthesis nesting level; only tokens at depth 0 are treated as part of the signature
		// outside parameter lists.
		int depth = 0;

		foreach (Tokenizer.g token in tokenizer.d(EnumerateLines(lines, tokenizer.c(), true), false, false))
		{
			if (token.e == "(")
			{
				if (depth == 0)
					openParenthesis = token;
				// Only a top-level "(" seen before the name is fixed can set the name. The token
				// before it is the name if its text equals name; the first identifier before any
				// top-level "(" is kept as a fallback.
				if (depth == 0 && nameToken.e == null)
				{
					if (previous.e == name)
						nameToken = previous;
					if (firstIdentifier.e == null && previous.c.b == CharClassifier.KeywordKind.Identifier)
						firstIdentifier = previous;
				}
				depth++;
			}
			else if (token.e == ")")
			{
				depth--;
				// closeParenthesis ends at the last ")" that brings depth back to 0, just as
				// openParenthesis keeps the last top-level "(".
				if (depth == 0)
					closeParenthesis = token;
			}
			else if (depth == 0)
			{
				// The last top-level ";" before the body later limits where the body output
				// begins.
				if (token.e == ";")
					lastSemicolon = token;
				// The scan stops at the first top-level "{", or at ":" when allowInitializers is
				// set, so a constructor initializer list also starts the body.
				if (token.e == "{" || allowInitializers && token.e == ":")
				{
					bodyStart = token;
					break;
				}
				// Deletes a "virtual" or "static" keyword. If the next token is on the same line,
				// the span runs up to it, taking the whitespace too ("virtual void" at columns 0
				// and 8 removes 8 characters). Otherwise the length comes from previous.c.d().
				if (previous.e == "virtual" || previous.e == "static")
				{
					int length;
					if (ReferenceEquals(previous.b, token.b))
						length = token.c.e - previous.c.e;
					else
						length = previous.c.d();

					if (edits[previous.b.a] == null)
						edits[previous.b.a] = new List<EditSpan>();
					edits[previous.b.a].Add(new EditSpan { StartColumn = previous.c.e, Length = length });
				}
			}
			previous = token;
		}

		// Falls back to firstIdentifier when nameToken.f() is false; if that is also unset, no
		// qualifier is inserted.
		if (!nameToken.f())
			nameToken = firstIdentifier;
		if (nameToken.f())
		{
			if (edits[nameToken.b.a] == null)
				edits[nameToken.b.a] = new List<EditSpan>();
			// Zero-length insertion before the name, so "int Get()" with scope "Foo" becomes "int
			// Foo::Get()".
			edits[nameToken.b.a].Add(new EditSpan { StartColumn = nameToken.c.e, Length = 0, InsertText = scope + "::" });
		}

		// Without a body start, the lines come back unedited as the first element, with an empty
		// second array.
		if (!bodyStart.f())
			return new KeyValuePair<string[], string[]>(lines, new string[0]);

		int lastDeclarationLine = bodyStart.b.a;
		// When only whitespace precedes the body-start token, as with a brace on its own line, the
		// declaration ends on the line before.
		if (lines[lastDeclarationLine].Substring(0, bodyStart.c.e).Trim() == "")
			lastDeclarationLine--;

		string[] declaration = new string[lastDeclarationLine + 1];
		for (int i = 0; i <= lastDeclarationLine; i++)
			declaration[i] = lines[i];
		// The declaration's last line is cut before the "{" or ":", trimmed, and given ";", so
		// "void f() {" becomes "void f();".
		if (lastDeclarationLine == bodyStart.b.a)
			declaration[lastDeclarationLine] = declaration[lastDeclarationLine].Substring(0, bodyStart.c.e);
		declaration[lastDeclarationLine] = declaration[lastDeclarationLine].TrimEnd() + ";";

		int firstBodyLine = 0;
		// With initializers allowed, lines up to the last top-level ";" are left out, plus
		// following blank lines; the skip never moves past the last line.
		if (allowInitializers && lastSemicolon.f())
		{
			firstBodyLine = lastSemicolon.b.a + 1;
			while (firstBodyLine < lines.Length - 1 && string.IsNullOrEmpty(lines[firstBodyLine].Trim()))
				firstBodyLine++;
		}

		string[] body = new string[lines.Length - firstBodyLine];
		// Columns by which the edits moved text on the opening-parenthesis line, used to re-align
		// the parameter-list lines that follow.
		int shift = 0;
		bool parenthesisBasedIndentation = service.Settings.Formatting.Indentation.EnableParenthesisBasedIndentation;
		for (int line = firstBodyLine; line < lines.Length; line++)
		{
			bool isParenthesisLine = openParenthesis.b != null && openParenthesis.b.a == line;
			if (isParenthesisLine)
				shift = 0;

			string text = lines[line];
			if (edits[line] != null)
			{
				// Edits run right to left, so each replacement leaves the columns of the remaining
				// ones valid.
				edits[line].Sort((x, y) => y.StartColumn.CompareTo(x.StartColumn));
				foreach (EditSpan edit in edits[line])
				{
					text = text.Substring(0, edit.StartColumn) + edit.InsertText + text.Substring(edit.StartColumn + edit.Length);
					// Only edits on the parenthesis line count, and only when parenthesis-based
					// indentation is on; inserting "Foo::" (5) and deleting "static " (7) gives
					// shift -2.
					if (isParenthesisLine && parenthesisBasedIndentation)
						shift += (edit.InsertText == null ? 0 : edit.InsertText.Length) - edit.Length;
				}
			}

			if (text.StartsWith(prefix))
				text = text.Substring(prefix.Length);

			// Lines after the parenthesis line, through the closing-parenthesis line, have their
			// leading indentation from y7.b widened or narrowed by shift.
			if (parenthesisBasedIndentation && shift != 0 && !isParenthesisLine)
			{
				string indentation = y7.b(text);
				int indentationLength = indentation.Length;
				if (shift > 0)
					indentation += new string(' ', shift);
				else
				{
					// For a negative shift, the last run of -shift spaces is cut; 8 spaces with
					// shift -2 keep 6. Indentation without such a run stays as is.
					int pos = indentation.LastIndexOf(new string(' ', -shift));
					if (pos != -1)
						indentation = indentation.Substring(0, pos) + indentation.Substring(pos - shift);
				}
				text = indentation + text.Substring(indentationLength);
			}

			// Resetting after the closing-parenthesis line leaves later body lines un-shifted.
			if (closeParenthesis.b != null && closeParenthesis.b.a == line)
				shift = 0;

			body[line - firstBodyLine] = text;
		}

		return new KeyValuePair<string[], string[]>(declaration, body);
	}
}
