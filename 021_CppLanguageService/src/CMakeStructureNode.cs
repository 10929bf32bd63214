/*
 * Builds a model of a CMake buffer from scanner tokens and answers editor queries against it:
 * completion lists, hover text and go-to-definition for variables. The constructor walks the
 * tokens once and tracks bracket nesting. It finds the token under the caret and records each
 * top-level command with the token range of its arguments. GetCompletions, GetHoverText and
 * GetDefinition then read those recorded commands and the caret fields. Variable data comes from
 * the host project through the language service when one is found; set() commands in the buffer
 * serve as a fallback for completion and hover, and built-in CMake data is always added to
 * completions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZalmeZa.Editor.Coordinates;
using VisualGDB.WPF.CMake;
using CyraTecImpl.CMake;

internal class CMakeStructureNode : CompletionList, DataTipInfo, GoToTarget
{
	readonly string text;
	readonly CMakeScanner.ScanToken[] tokens;
	/// <summary>
	/// Top-level commands in the order their closing ')' was seen. A command whose ')' never
	/// appears is not added, so every stored entry has a valid argumentEnd.
	/// </summary>
	List<CommandInfo> commands;
	/// <summary>
	/// Index of the first token whose End reaches the caret offset, or -1 when the caret lies after
	/// every token.
	/// </summary>
	readonly int caretTokenIndex;
	readonly int caretOffset;
	/// <summary>
	/// Bracket depth in effect just before the caret token's own bracket, if it has one, is
	/// counted.
	/// </summary>
	readonly int caretBalance;
	readonly string fullPath;
	readonly CMakeLanguageService m_Service;

	public CMakeStructureNode(string line, CMakeScanner.ScanToken[] tokens, int caretOffset, string fullPath, CMakeLanguageService service)
	{
		m_Service = service;
		this.text = line;
		this.tokens = tokens;
		this.fullPath = fullPath;
		var foundCommands = new List<CommandInfo>();
		int balance = 0;
		CommandInfo currentCommand = null;
		int commandBalance = 0;
		caretTokenIndex = -1;
		this.caretOffset = caretOffset;

		for (int i = 0; i < this.tokens.Length; i++)
		{
			// The test is End >= caretOffset, so a caret sitting right after a token selects that
			// token. For example, with "set" at [0,3) and "(" at [3,4), caret 3 selects "set" and
			// caret 4 selects "(".
			if (caretTokenIndex == -1 && this.tokens[i].End >= caretOffset)
			{
				caretTokenIndex = i;
				caretBalance = balance;
			}

			// Openers raise the depth. Closers lower it, but it is clamped at 0 so a stray ')'
			// cannot drive the depth negative and hide later commands.
			if (this.tokens[i].Token == CMakeScanner.ScannerTokenKind.Bracket)
			{
				if (CMakeScanner.IsBrace(text[this.tokens[i].Start]))
					balance++;
				else if (--balance < 0)
					balance = 0;
			}

			// A command starts only at depth 0 with no open command, on an identifier whose next
			// token starts with '('. argumentStart points at that '(' token, so the first real
			// argument is argumentStart + 1.
			if (currentCommand == null && balance == 0 && this.tokens[i].Token == CMakeScanner.ScannerTokenKind.Identifier)
			{
				if (i < this.tokens.Length - 1 && text[this.tokens[i + 1].Start] == '(')
				{
					currentCommand = new CommandInfo
					{
						tokenIndex = i,
						argumentStart = i + 1,
						name = text.Substring(this.tokens[i].Start, this.tokens[i].GetLength()),
					};
					// This is the depth once the '(' is counted on the next iteration, normally 1.
					commandBalance = balance + 1;
				}
			}
			else if (currentCommand != null && text[this.tokens[i].Start] == ')' && balance == commandBalance - 1)
			{
				// The balance has already been decremented for this ')', so only the ')' that
				// returns depth to the command's starting level closes it. Nested ')' tokens at
				// deeper levels do not match.
				currentCommand.argumentEnd = i;
				foundCommands.Add(currentCommand);
				currentCommand = null;
			}
		}

		commands = foundCommands;
	}

	/// <summary>
	/// Returns null for an index outside the array or a token running past the text. Identifiers
	/// have escaped spaces ("\ ") turned into plain spaces. Callers use the lowercase option to
	/// compare names without regard to case.
	/// </summary>
	string GetTokenText(int tokenIndex, bool toLower = false)
	{
		if (tokenIndex < 0 || tokenIndex >= tokens.Length)
			return null;
		int start = tokens[tokenIndex].Start;
		int end = tokens[tokenIndex].End;
		if (end > text.Length)
			return null;
		string result = text.Substring(start, end - start);
		if (tokens[tokenIndex].Token == CMakeScanner.ScannerTokenKind.Identifier)
			result = result.Replace("\\ ", " ");
		if (toLower)
			result = result.ToLower();
		return result;
	}

	/// <summary>
	/// Chooses one of three cases: the caret is on a variable token, the caret is outside any
	/// command, or the caret is on the first argument of target_link_libraries.
	/// </summary>
	public CompletionResult GetCompletions(ICompletionContext context, SourceCoordinates position)
	{
		var completions = new List<ICompletionItem>();
		int commandIndex = -1;
		if (caretTokenIndex == -1)
			return default(CompletionResult);

		var image = new CompletionOptions(ImageGroup.Variable, ImageAccess.Public);
		// commandIndex locates the command name when the caret is on its '(' at depth 0 or on the
		// token after it at depth 1. For "target_link_libraries(app" with the caret at the end,
		// the caret token is "app" (index 2), caretBalance is 1 and token 1 is "(", so
		// commandIndex is 0.
		if (caretBalance == 0 && GetTokenText(caretTokenIndex) == "(")
			commandIndex = caretTokenIndex - 1;
		else if (caretBalance == 1 && GetTokenText(caretTokenIndex - 1) == "(")
			commandIndex = caretTokenIndex - 2;

		if (tokens[caretTokenIndex].Token == CMakeScanner.ScannerTokenKind.Variable || tokens[caretTokenIndex].Token == CMakeScanner.ScannerTokenKind.VariableInString)
		{
			string tokenText = GetTokenText(caretTokenIndex);
			// An offset of 0 means the caret is before the variable token, so no completion is
			// offered.
			int offsetInToken = caretOffset - tokens[caretTokenIndex].Start;
			if (tokenText == null || offsetInToken == 0 || offsetInToken > tokenText.Length)
				return default(CompletionResult);

			char lastChar = tokenText[offsetInToken - 1];
			bool atEnd = offsetInToken == tokenText.Length;
			bool skip = false;
			string prefix = "";
			string suffix = "";

			// The character before the caret decides how names are wrapped. A bare '$' at the
			// token end yields "${NAME}", and a '$' mid-token yields nothing. After '{', a '}' is
			// appended unless the token already ends with one; for token "${" the item becomes
			// "NAME}". A caret just after a final '}' yields nothing.
			if (lastChar == '$')
			{
				if (atEnd)
				{
					prefix = "${";
					suffix = "}";
				}
				else
					skip = true;
			}
			else if (lastChar == '{')
			{
				if (!tokenText.EndsWith("}"))
					suffix = "}";
			}
			else if (atEnd && lastChar == '}')
				skip = true;

			if (!skip)
			{
				// The host project supplies the variable set. If no project is found or it is not
				// an IExtendedProject, names come from set() commands in this buffer instead.
				var variables = (m_Service.TryGetProjectForCMakeFile(fullPath) as IExtendedProject)?.GetVariableSet();
				if (variables != null)
				{
					foreach (var variable in variables.GetVariables())
					{
						var item = new CompletionItem(prefix + variable.Name + suffix, image);
						item.SetMatchText(variable.Name);
						item.SetDescription(variable.Name + " = " + variable.Value);
						completions.Add(item);
					}
				}
				else
				{
					foreach (var command in commands)
					{
						if (command.name.ToLower() == "set")
						{
							// In set(NAME ...) the name is the token right after '('. Duplicate
							// set() calls produce duplicate items.
							string variableName = GetTokenText(command.argumentStart + 1);
							if (variableName != null)
							{
								var item = new CompletionItem(prefix + variableName + suffix, image);
								item.SetMatchText(variableName);
								completions.Add(item);
							}
						}
					}
				}

				// Built-in variables are appended whichever source supplied the project variables.
				CMakeData data = CMakeDataProvider.Instance.GetData();
				if (data != null && data.BuiltInVariables != null)
				{
					foreach (CMakeData.Variable variable in data.BuiltInVariables)
					{
						var item = new CompletionItem(prefix + variable.Name + suffix, image);
						item.SetMatchText(variable.Name);
						completions.Add(item);
					}
				}
			}
		}
		else if (commandIndex == -1)
		{
			// Command names are offered only at depth 0, where a new command can begin.
			if (caretBalance == 0)
			{
				CMakeData data = CMakeDataProvider.Instance.GetData();
				if (data != null && data.Commands != null)
				{
					foreach (CMakeData.Command command in data.Commands)
					{
						var item = new CompletionItem(command.Name, image);
						item.SetMatchText(command.Name);
						completions.Add(item);
					}
				}
			}
		}
		else if (IsTargetLinkCommand(GetTokenText(commandIndex, true)))
		{
			// Offers every target declared by add_executable or add_library anywhere in the
			// buffer, using the first argument of each.
			foreach (var command in commands)
			{
				string commandName = command.name.ToLower();
				if (commandName == "add_executable" || commandName == "add_library")
				{
					string targetName = GetTokenText(command.argumentStart + 1);
					var item = new CompletionItem(targetName, image);
					item.SetMatchText(targetName);
					completions.Add(item);
				}
			}
		}

		return new CompletionResult(new CompletionItemCollection(completions), position, null, null, null, default(CompletionBehavior));
	}

	/// <summary>
	/// Case-insensitive. CMakeTokenizer also uses it to put a completion trigger on the '(' that
	/// follows this command.
	/// </summary>
	public static bool IsTargetLinkCommand(string command)
	{
		return command != null && command.ToLower() == "target_link_libraries";
	}

	/// <summary>
	/// Returns the lowercased variable name under the caret with '$', '{' and '}' trimmed from both
	/// ends, so "${Foo}" becomes "foo". Returns null when the caret is not on a variable token.
	/// </summary>
	string GetVariableName()
	{
		if (caretTokenIndex != -1)
		{
			if (tokens[caretTokenIndex].Token == CMakeScanner.ScannerTokenKind.Variable || tokens[caretTokenIndex].Token == CMakeScanner.ScannerTokenKind.VariableInString)
			{
				string tokenText = GetTokenText(caretTokenIndex, true);
				if (tokenText != null)
					return tokenText.Trim('$', '{', '}');
			}
		}
		return null;
	}

	/// <summary>
	/// Returns the first set() whose first argument matches the name without regard to case. Later
	/// set() calls for the same name are ignored.
	/// </summary>
	CommandInfo FindSetCommand()
	{
		string variableName = GetVariableName();
		if (variableName != null)
		{
			foreach (var command in commands)
			{
				if (command.name.ToLower() == "set" && GetTokenText(command.argumentStart + 1, true) == variableName)
					return command;
			}
		}
		return null;
	}

	public DefinitionLocation GetDefinition(IQuickInfoContext context)
	{
		var command = FindSetCommand();
		if (command != null)
		{
			// The definition range covers just the variable-name token inside that set() call.
			SourceCoordinates start = context.ConvertOffset(tokens[command.argumentStart + 1].Start);
			return new DefinitionLocation(fullPath, start.ToRange(tokens[command.argumentStart + 1].GetLength()), null);
		}
		return default(DefinitionLocation);
	}

	public KeyValuePair<string, TextSpan2> GetHoverText(IDataTipContext context)
	{
		var variables = (m_Service.TryGetProjectForCMakeFile(fullPath) as IExtendedProject)?.GetVariableSet();
		if (variables != null)
		{
			string name = GetVariableName()?.ToLower();
			if (name != null)
			{
				// FirstOrDefault returns a default element whose Name is null when nothing
				// matches, which the next check relies on.
				var variable = variables.GetVariables().FirstOrDefault(v => v.Name?.ToLower() == name);
				if (variable.Name != null)
				{
					SourceCoordinates start = context.ConvertOffset(tokens[caretTokenIndex].Start);
					// A project variable with a null value is shown as "(undefined)".
					string value = variable.Value ?? "(undefined)";
					return new KeyValuePair<string, TextSpan2>(variable.Name + " = " + value, start.ToRange(tokens[caretTokenIndex].GetLength()));
				}
			}
		}

		var command = FindSetCommand();
		if (command != null)
		{
			TextSpan2 range = context.ConvertOffset(tokens[caretTokenIndex].Start).ToRange(tokens[caretTokenIndex].GetLength());
			// The hover shows the whole command text, from the name token (just before '(') to the
			// closing ')', for example "set(FOO bar)".
			int start = tokens[command.argumentStart - 1].Start;
			int end = tokens[command.argumentEnd].End;
			return new KeyValuePair<string, TextSpan2>(text.Substring(start, end - start), range);
		}
		return default(KeyValuePair<string, TextSpan2>);
	}

	/// <summary>
	/// Token indices into the owning node's tokens array. argumentStart is the '(' token and
	/// argumentEnd is the matching ')' token.
	/// </summary>
	public class CommandInfo
	{
		public string name;
		public int tokenIndex;
		public int argumentStart = -1;
		public int argumentEnd = -1;

		public override string ToString()
		{
			return name;
		}
	}
}
