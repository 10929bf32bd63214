/*
 * Builds editor parse contexts for CMake text. Create tokenizes the whole buffer, folds runs of
 * three or more l-kind tokens into "# ..." regions, pairs matching brackets, and passes the tokens
 * and caret offset to CMakeCompletionSource. Goto requests skip this and go to FindDefinition,
 * which takes the word under the caret and asks the project for where it is defined.
 * CMakeCompletionSource splits the tokens into top-level command invocations once, in its
 * constructor. Completion, definition lookup and reference resolution then read that list and the
 * token at the caret. Built-in commands and variables come from an XML file that is deserialized
 * once into a static field.
 */
using Dravidor.LanguageServices.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.VisualStudio.TextManager.Interop;

using CyraTecImpl.CMake;
using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems.Build.CMake;

class CMakeQuickInfoSource : IParseContextFactory
{
	readonly CMakeLanguageService service;
	/// <summary>
	/// One CharClass instance is reused by every Create call; the scan state is passed to it by ref
	/// and starts from default on each call.
	/// </summary>
	CharClass charClass = new CharClass();
	public CMakeQuickInfoSource(CMakeLanguageService service) { this.service = service; }
	public ParseContext Create(IParseRequest request, bool collectBrackets, bool collectRegions)
	{
		if (request.reason == ParseReasonWrapper.Goto)
			return FindDefinition(request);

		string source = request.Source;
		List<TextRange[]> brackets = collectBrackets ? new List<TextRange[]>() : null;
		List<ParseContext.SpanRecord> regions = collectRegions ? new List<ParseContext.SpanRecord>() : null;

		// Because state starts at default, every call scans the buffer from its first character,
		// whatever was scanned before.
		CharClass.TokenKind state = default(CharClass.TokenKind);
		List<CharClass.Token> tokens = new List<CharClass.Token>();
		Stack<int> openBrackets = new Stack<int>();

		// commentStart of -1 means no run is open; commentEnd keeps the a offset of the latest l
		// token so the region can end there.
		int commentStart = -1, commentLines = 0;
		int commentEnd = 0;

		foreach (CharClass.Token token in charClass.f(source, ref state))
		{
			if (token.d == CharClass.TokenKind.l)
			{
				if (commentStart == -1)
					commentStart = token.c;
				commentEnd = token.a;
				commentLines++;
			}
			else
			{
				// A run is closed only by the next non-l token, and only a run of three or more
				// tokens becomes a region. For example, two consecutive lines never fold, but
				// three do, spanning from the first token's c to the last token's a.
				if (commentLines >= 3 && regions != null)
				{
					ParseContext.SpanRecord region = new ParseContext.SpanRecord { span = new TextSpan(), text = "# ..." };
					request.View.GetLineAndColumn(commentStart, out region.span.iStartLine, out region.span.iStartIndex);
					request.View.GetLineAndColumn(commentEnd, out region.span.iEndLine, out region.span.iEndIndex);
					regions.Add(region);
				}
				commentLines = 0;
				commentStart = -1;
			}

			// h, f and j tokens are handed to charClass.a, which appends to tokens in place of the
			// original token. The continue means these tokens never take part in bracket matching.
			if (token.d == CharClass.TokenKind.h || token.d == CharClass.TokenKind.f || token.d == CharClass.TokenKind.j)
			{
				charClass.a(source, token, tokens);
				continue;
			}

			tokens.Add(token);

			if (brackets != null)
			{
				if (token.d == CharClass.TokenKind.k)
				{
					// Openers (CharClass.j true) push their offset. A closer pops only when it
					// matches the top opener's kind, so for "(]" nothing is recorded and the "("
					// stays on the stack. A closer with an empty stack is ignored.
					if (CharClass.j(source[token.c]))
						openBrackets.Push(token.c);
					else if (openBrackets.Count > 0)
					{
						char closing = source[token.c], opening = source[openBrackets.Peek()];
						if ((opening == '(' && closing == ')') || (opening == '[' && closing == ']'))
						{
							TextRange openRange = new TextRange(), closeRange = new TextRange();
							request.View.GetLineAndColumn(openBrackets.Peek(), out openRange.startLine, out openRange.startColumn);
							openRange.SetLength(1);
							request.View.GetLineAndColumn(token.c, out closeRange.startLine, out closeRange.startColumn);
							closeRange.SetLength(1);
							openBrackets.Pop();

							brackets.Add(new TextRange[] { openRange, closeRange });
						}
					}
				}
			}
		}

		int position, virtualSpaces;
		// The caret's line and column become a buffer offset; CMakeCompletionSource uses that
		// offset to find the token at the caret.
		request.View.GetNearestPosition(request.Line, request.Column, out position, out virtualSpaces);
		return new ParseContext(new CMakeCompletionSource(source, tokens.ToArray(), position, request.FilePath, service)) { groups = brackets, records = regions, };
	}


	public ParseContext FindDefinition(IParseRequest request)
	{
		try
		{
			// The word lookup runs inside BackgroundTaskQueue.Create, and its result is used
			// directly after the call returns.
			ResolvedVariable variable = BackgroundTaskQueue.Create<ResolvedVariable>(() =>
			{
				ResolvedVariable result = default(ResolvedVariable);
				result.project = service.GetPropertyValue(request.FilePath) as ProjectFile;
				if (result.project != null)
				{
					string line = request.buffer.GetLine(request.Line);
					if (line != null)
					{
						// The column is clamped to the last character, and the word then grows
						// left and right over characters for which CharClass.c holds. On an empty
						// line start becomes -1 and the indexing throws; the catch below then
						// returns an empty context.
						int start = Math.Min(request.Column, line.Length - 1);
						while (start > 0 && CharClass.c(line[start - 1]))
							start--;
						int end;
						for (end = start; end < line.Length; end++)
							if (!CharClass.c(line[end]))
								break;

						result.variableText = line.Substring(start, end - start);
					}
				}
				return result;
			});

			// An empty ParseContext means no definition, both when the file has no ProjectFile and
			// when no word was read.
			if (variable.project == null || variable.variableText == null)
				return default(ParseContext);

			string file;
			int lineNumber;
			// Only when a_4 reports success do its file and line become the resolver's target.
			if (variable.project.a_4(variable.variableText, out file, out lineNumber))
				return new ParseContext { referenceResolver = new VariableSpanProvider(file, lineNumber) };
		}
		catch
		{
		}

		return default(ParseContext);
	}

	/// <summary>
	/// Resolves every request to the same stored file and line, ignoring the trigger kind, view and
	/// caret passed in.
	/// </summary>
	class VariableSpanProvider : ParseContext.IReferenceResolver
	{
		readonly string file;
		readonly int line;
		public VariableSpanProvider(string file, int line) { this.file = file; this.line = line; }

		public ParseContext.FileReference ResolveReference(ParseContext.TriggerKind kind, Microsoft.VisualStudio.TextManager.Interop.IVsTextView view, int lineNumber, int column, ParseContext.IScheduler scheduler) =>
			new ParseContext.FileReference(this.file, new TextRange() { startLine = this.line, endLine = this.line }, null);
	}

	/// <summary>
	/// Carries both lookup results out of the lambda. When no project is found, both fields stay
	/// null.
	/// </summary>
	struct ResolvedVariable
	{
		public string variableText;
		public ProjectFile project;
	}
}

/// <summary>
/// Holds one parsed snapshot of the buffer. The constructor fixes the command list and the caret
/// token, and every later query reads them without re-scanning.
/// </summary>
class CMakeCompletionSource : ParseContext.ICompletionSourceFactory, ParseContext.IDefinitionLookup, ParseContext.IReferenceResolver
{
	/// <summary>
	/// Token indices into the snapshot's token array. Only invocations whose closing ")" was found
	/// are kept, so closeToken is always set for stored commands.
	/// </summary>
	public class CommandInvocation
	{
		public string name;
		public int startToken;
		public override string ToString() => name;
		public int openParenToken = -1, closeToken = -1;
	}

	readonly string source;
	readonly CharClass.Token[] tokens;
	List<CommandInvocation> commands;
	/// <summary>
	/// currentToken is the first token whose a is at or past the caret, or -1 if the caret lies
	/// after every token. currentDepth is the bracket depth just before that token.
	/// </summary>
	readonly int currentToken, caretPosition, currentDepth;
	readonly string filePath;
	readonly CMakeLanguageService service;

	/// <summary>
	/// Any failure while opening or deserializing the file returns null, so every reader of
	/// builtInData checks for null. DTD processing is prohibited and no resolver is set.
	/// </summary>
	static CMakeData LoadBuiltInData()
	{
		try
		{
			XmlSerializer serializer = new XmlSerializer(typeof(CMakeData));
			using (FileStream stream = File.OpenRead(AppEnvironment.a.e()))
			using (XmlReader reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
			{
				return (CMakeData)serializer.Deserialize(reader);
			}
		}
		catch
		{
			return null;
		}
	}

	public static CMakeData builtInData = LoadBuiltInData();

	public CMakeCompletionSource(string source, CharClass.Token[] tokens, int caretPosition, string filePath, CMakeLanguageService service)
	{
		this.service = service;
		this.source = source;
		this.tokens = tokens;
		this.filePath = filePath;
		List<CommandInvocation> commands = new List<CommandInvocation>();
		int depth = 0;
		CommandInvocation current = null;
		int commandDepth = 0;
		currentToken = -1;
		this.caretPosition = caretPosition;
		for (int index = 0; index < this.tokens.Length; index++)
		{
			// Depth is recorded before this token's own bracket is counted. When the caret is on a
			// top-level "(", currentDepth is therefore 0.
			if (currentToken == -1 && this.tokens[index].a >= caretPosition)
			{
				currentToken = index;
				this.currentDepth = depth;
			}

			if (this.tokens[index].d == CharClass.TokenKind.k)
			{
				// Depth never drops below 0, so a stray ")" at top level does not shift later
				// nesting.
				if (CharClass.j(this.source[this.tokens[index].c]))
					depth++;
				else if ((depth = depth - 1) < 0)
					depth = 0;
			}

			// A command starts at a j token at depth 0 whose next token begins with "(". It ends
			// at the ")" that brings depth back to commandDepth - 1. For "set(A (B))", the inner
			// ")" leaves depth at 1 and the outer one closes at 0. A command whose ")" never
			// appears is dropped.
			if (current == null && depth == 0 && this.tokens[index].d == CharClass.TokenKind.j)
			{
				if (index < this.tokens.Length - 1)
				{
					if (this.source[this.tokens[index + 1].c] == '(')
					{
						current = new CommandInvocation { startToken = index, openParenToken = index + 1, name = this.source.Substring(this.tokens[index].c, this.tokens[index].f()), };
						commandDepth = depth + 1;
					}
				}
			}
			else if (current != null && this.source[this.tokens[index].c] == ')' && depth == commandDepth - 1)
			{
				current.closeToken = index;
				commands.Add(current);
				current = null;
			}
		}
		this.commands = commands;
	}

	/// <summary>
	/// Returns null for an out-of-range index or for a token running past the end of the source.
	/// Escaped spaces ("\ ") are unescaped only in j tokens.
	/// </summary>
	string GetTokenText(int index, bool lowerCase = false)
	{
		if (index < 0 || index >= this.tokens.Length)
			return null;
		int start = this.tokens[index].c, end = this.tokens[index].a;
		if (end > source.Length)
			return null;

		string text = source.Substring(start, end - start);
		if (this.tokens[index].d == CharClass.TokenKind.j)
			text = text.Replace("\\ ", " ");
		return lowerCase ? text.ToLower() : text;
	}

	public ICompletionSource CreateCompletionSource(IVsTextView view, int line, int column, ITextBuffer buffer)
	{
		List<CompletionEntry> entries = new List<CompletionEntry>();
		int commandToken = -1;
		if (this.currentToken == -1)
			return new ListCompletionSource2(entries);

		// Finds the command name at the caret. With the caret on "(" at depth 0 it is the previous
		// token. With the caret on the first argument at depth 1 it is two tokens back, as in
		// "target_link_libraries(fo", where it is the name itself.
		if (this.currentDepth == 0 && GetTokenText(currentToken) == "(")
			commandToken = currentToken - 1;
		else if (this.currentDepth == 1 && GetTokenText(currentToken - 1) == "(")
			commandToken = currentToken - 2;


		if (this.tokens[currentToken].d == CharClass.TokenKind.i || this.tokens[currentToken].d == CharClass.TokenKind.d)
		{
			string text = GetTokenText(this.currentToken);
			// offset is how far the caret is into the token. If it is 0 or past the text, there is
			// no character before the caret to look at, so nothing is offered.
			int offset = this.caretPosition - this.tokens[this.currentToken].c;
			if (text == null || offset == 0 || offset > text.Length)
				return new ListCompletionSource2(entries);

			char lastChar = text[offset - 1];
			bool atEnd = offset == text.Length;
			bool suppress = false;
			string prefix = "", suffix = "";
			// A "$" at the token's end wraps entries as "${NAME}", while a "$" in the middle of
			// the token suppresses completion. After "{", a closing "}" is added only if the token
			// lacks one. A caret right after a final "}" suppresses completion.
			if (lastChar == '$')
			{
				if (atEnd)
				{
					prefix = "${";
					suffix = "}";
				}
				else
					suppress = true;
			}
			else if (lastChar == '{')
			{
				if (!text.EndsWith("}"))
					suffix = "}";
			}
			else if (atEnd && lastChar == '}')
				suppress = true;


			if (!suppress)
			{
				// The project's c_2 list is preferred; only without it are set() commands in this
				// file scanned for their first argument. Built-in variables are appended in both
				// cases.
				var setCompletions = (service.GetPropertyValue(filePath) as ProjectFile)?.c_2();
				if (setCompletions != null)
				{
					foreach (var v in setCompletions.c())
						entries.Add(new CompletionEntry { Text = prefix + v.a + suffix, Description = v.a, Title = v.a + " = " + v.b, ImageIndex = 42 });
				}
				else
				{
					foreach (CommandInvocation command in this.commands)
					{
						if (command.name.ToLower() == "set")
						{
							string variable = GetTokenText(command.openParenToken + 1);
							if (variable != null)
								entries.Add(new CompletionEntry { Text = prefix + variable + suffix, Description = variable, ImageIndex = 42 });
						}
					}
				}

				{
					var data = builtInData;
					if (data != null && data.BuiltInVariables != null)
						foreach (var v in data.BuiltInVariables)
							entries.Add(new CompletionEntry { Text = prefix + v.Name + suffix, Description = v.Name, ImageIndex = 42 });
				}
			}
		}
		else
		{
			// Outside variable tokens, the caret at top level with no command offers built-in
			// command names. Inside target_link_libraries it offers the first argument of each
			// add_executable or add_library, that is, the target names.
			if (commandToken == -1)
			{
				if (this.currentDepth == 0)
				{
					var data = builtInData;
					if (data != null && data.Commands != null)
						foreach (var command in data.Commands)
							entries.Add(new CompletionEntry { Text = command.Name, Description = command.Name, ImageIndex = 42 });
				}
			}
			else if (IsTargetLinkCommand(GetTokenText(commandToken, true)))
			{
				foreach (CommandInvocation command in this.commands)
				{
					string commandName = command.name.ToLower();
					if (commandName == "add_executable" || commandName == "add_library")
					{
						string target = GetTokenText(command.openParenToken + 1);
						entries.Add(new CompletionEntry { Text = target, Description = target, ImageIndex = 42 });
					}
				}
			}
		}

		return new ListCompletionSource2(entries);
	}

	/// <summary>
	/// Compares case-insensitively; CMakeTokenScanner uses it too, to mark the "(" after this
	/// command.
	/// </summary>
	public static bool IsTargetLinkCommand(string name) => name != null && name.ToLower() == "target_link_libraries";

	/// <summary>
	/// The result is lowercased, with "$", "{" and "}" trimmed from both ends, so "${Foo}" gives
	/// "foo".
	/// </summary>
	string GetVariableName()
	{
		if (currentToken != -1)
		{
			var token = tokens[currentToken];
			if (token.d == CharClass.TokenKind.i || token.d == CharClass.TokenKind.d)
			{
				string text = GetTokenText(currentToken, true);
				if (text != null)
					return text.Trim('$', '{', '}');
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the earliest set() whose first argument matches case-insensitively; later
	/// redefinitions are never chosen.
	/// </summary>
	CommandInvocation FindSetCommand()
	{
		string name = GetVariableName();
	    if (name != null)
	    {
	        foreach (CommandInvocation command in this.commands)
	        {
	            if (command.name.ToLower() != "set")
	                continue;

	            string variable = GetTokenText(command.openParenToken + 1, true);
	            if (variable == name)
	                return command;
	        }
	    }
	    return null;
	}

	public ParseContext.FileReference ResolveReference(ParseContext.TriggerKind kind, IVsTextView view, int line, int column, ParseContext.IScheduler scheduler)
	{
	    CommandInvocation command = FindSetCommand();
	    if (command != null)
	    {
	        TextRange range = new TextRange();
	        // The reference points at the first argument of the matched set(), that is, the
	        // variable name.
	        view.GetLineAndColumn(this.tokens[command.openParenToken + 1].c, out range.startLine, out range.startColumn);
	        range.SetLength(this.tokens[command.openParenToken + 1].f());
	        return new ParseContext.FileReference(filePath, range, null);
	    }
	    return default(ParseContext.FileReference);
	}

	/// <summary>
	/// Project variables come first and yield "NAME = value", or "(undefined)" when there is no
	/// value. Otherwise the text of the whole matching set() is used, from the name before "("
	/// through ")", for example "set(FOO bar)". Both results are anchored on the token at the
	/// caret.
	/// </summary>
	public KeyValuePair<string, TextRange> FindDefinition(IVsTextView view, int line, int column)
	{
	    var variables = (service.GetPropertyValue(filePath) as ProjectFile)?.c_2();
	    if (variables != null)
	    {
	        string name = GetVariableName()?.ToLower();
	        if (name != null)
	        {
	            // A null a on the result is taken as no match.
	            VariableEntry variable = variables.c().FirstOrDefault(v => v.a?.ToLower() == name);

	            if (variable.a != null)
	            {
	                TextRange range = new TextRange();
	                view.GetLineAndColumn(this.tokens[currentToken].c, out range.startLine, out range.startColumn);
	                range.SetLength(this.tokens[currentToken].f());

	                string value = variable.b ?? "(undefined)";
	                return new KeyValuePair<string, TextRange>(variable.a + " = " + value, range);
	            }
	        }
	    }

		var command = FindSetCommand();
	    if (command != null)
	    {
	        TextRange range = new TextRange();
	        view.GetLineAndColumn(this.tokens[this.currentToken].c, out range.startLine, out range.startColumn);
	        range.SetLength(this.tokens[this.currentToken].f());

	        int start = this.tokens[command.openParenToken - 1].c, end = this.tokens[command.closeToken].a;
	        return new KeyValuePair<string, TextRange>(source.Substring(start, end - start), range);
	    }

	    return default(KeyValuePair<string, TextRange>);
	}
}
