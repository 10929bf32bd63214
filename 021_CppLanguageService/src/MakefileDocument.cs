using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

public class MakefileDocument
{
	public readonly string FilePath;
	private const string CommentPrefix = "#";
	private const string NewLine = "\r\n";

	public int LastLineNumber
	{
		get
		{
			// An empty document reports 0, so lines added to it start numbering from 1.
			if (Lines == null || Lines.Count == 0)
				return 0;
			return Lines[Lines.Count - 1].EndLine;
		}
	}

	internal List<MakefileLine> Lines = new List<MakefileLine>();
	private string recipePrefix = "\t";

	/// <summary>
	/// Reads the file and sorts each logical (backslash-joined) line by type. Any read or parse
	/// exception is rethrown.
	/// </summary>
	public MakefileDocument(string filePath)
	{
		FilePath = filePath;
		try
		{
			string[] lines = File.ReadAllLines(filePath);
			bool afterRule = false;
			for (int i = 0; i < lines.Length; i++)
			{
				string text;
				int start = i;
				// i moves to the last physical line joined, so the loop's i++ goes on to the next
				// logical line.
				i = MakefileLine.JoinContinuedLines(start, ref lines, out text);
				if (CommentLine.IsCommentOrBlank(text))
				{
					Lines.Add(new CommentLine(text, start, i));
				}
				else if (DirectiveLine.IsDirective(text))
				{
					Lines.Add(new DirectiveLine(text, start, i));
				}
				else if (!(afterRule && RecipeLine.StartsWithRecipePrefix(text, recipePrefix)) && VariableLine.IsAssignment(text))
				{
					VariableLine variable = new VariableLine(text, start, i);
					Lines.Add(variable);
					afterRule = false;
					// .RECIPEPREFIX changes the character that marks recipe lines for the rest of
					// the file. An empty value goes back to tab.
					if (variable.Name == ".RECIPEPREFIX")
					{
						string value = variable.GetValue().TrimStart();
						recipePrefix = value.Length > 0 ? value[0].ToString() : "\t";
					}
				}
				else if (RuleLine.IsRuleLine(text))
				{
					Lines.Add(new RuleLine(text, start, i));
					afterRule = true;
				}
				else if (afterRule && RecipeLine.StartsWithRecipePrefix(text, recipePrefix))
				{
					Lines.Add(new RecipeLine(text, start, i));
				}
				else
				{
					Lines.Add(new TextLine(text, start, i));
					afterRule = false;
				}
			}
		}
		catch
		{
			throw;
		}
	}

	public MakefileDocument(List<MakefileLine> lines, string filePath)
	{
		Lines = lines;
		FilePath = filePath;
	}

	public override string ToString()
	{
		string result = "";
		foreach (MakefileLine line in Lines)
			result = result + line.ToString() + NewLine;
		return result;
	}

	/// <summary>
	/// Maps a physical line number to an index in Lines. It searches backwards from index = line,
	/// capped at the last entry, which works because each entry covers at least one physical line.
	/// Past the last line it returns Count, which is the append position.
	/// </summary>
	protected int FindLineIndex(int line)
	{
		if (Lines.Count == 0)
			return 0;
		if (line > LastLineNumber)
			return Lines.Count;
		for (int i = Math.Min(line, Lines.Count - 1); i >= 0; i--)
		{
			if (Lines[i].StartLine <= line && Lines[i].EndLine >= line)
				return i;
		}
		return 0;
	}

	public void GetCompilerFlags(out string cFlags, out string asFlags, out string ldFlags)
	{
		cFlags = GetVariableValue("CFLAGS", 0, -1);
		asFlags = GetVariableValue("ASFLAGS", 0, -1);
		// If ASFLAGS is absent, AFLAGS is tried; likewise LFLAGS if LDFLAGS is absent. Each result
		// is null when neither name is found.
		if (asFlags == null)
			asFlags = GetVariableValue("AFLAGS", 0, -1);
		ldFlags = GetVariableValue("LDFLAGS", 0, -1);
		if (ldFlags == null)
			ldFlags = GetVariableValue("LFLAGS", 0, -1);
	}

	public void AppendVariable(string name, string value)
	{
		SetVariable(name, value, AssignmentOperator.Append);
	}

	protected void AppendVariableList(string name, string[] values, string separator = " ")
	{
		if (values == null)
			return;
		string value = string.Join(separator, values);
		AppendVariable(name, value);
	}

	protected bool IsBuildTarget(string value)
	{
		return value == "$(BUILD_SHARED_LIBRARY)" || value == "$(BUILD_STATIC_LIBRARY)" || value == "$(PREBUILT_SHARED_LIBRARY)" || value == "$(PREBUILT_STATIC_LIBRARY)" || value == "$(BUILD_EXECUTABLE)";
	}

	protected void AddVariableIfMissing(string name, string value)
	{
		if (value == null)
			return;
		if (!SetVariableValue(name, value, 0, -1))
			InsertLine(new VariableLine(name, value, AssignmentOperator.Simple, 0, 0), Lines.Count == 0 ? 0 : LastLineNumber + 1);
	}

	public string[] GetValues(string name, string separator = " ", int startLine = 0, int endLine = -1)
	{
		string value = GetVariableValue(name, startLine, endLine);
		if (value == null)
			return null;
		return value.Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries);
	}

	/// <summary>
	/// Returns the first matching assignment in [startLine, endLine), or null. The end index comes
	/// from FindLineIndex, so the line holding endLine is excluded.
	/// </summary>
	public string GetVariableValue(string name, int startLine = 0, int endLine = -1)
	{
		int first = 0;
		if (startLine > 0)
			first = FindLineIndex(startLine);
		int last = Lines.Count;
		if (endLine >= 0)
			last = FindLineIndex(endLine);
		for (int i = first; i < last; i++)
		{
			VariableLine variable = Lines[i] as VariableLine;
			if (variable != null && variable.Name == name)
				return variable.GetValue();
		}
		return null;
	}

	public bool SetVariableList(string name, string[] values, string separator = " ", int startLine = 0, int endLine = -1)
	{
		if (values == null)
			return false;
		string value = string.Join(separator, values);
		return SetVariableValue(name, value, startLine, endLine);
	}

	public bool AppendWithSeparator(string name, string value, int startLine = 0, int endLine = -1, string separator = " ")
	{
		int first = 0;
		if (startLine > 0)
			first = FindLineIndex(startLine);
		int last = Lines.Count;
		if (endLine >= 0)
			last = FindLineIndex(endLine);
		for (int i = first; i < last; i++)
		{
			VariableLine variable = Lines[i] as VariableLine;
			// The name is trimmed before comparing. Stored names are already trimmed by the
			// VariableLine constructors.
			if (variable != null && variable.Name == name.Trim())
			{
				variable.SetValue(variable.GetValue() + separator + value);
				return true;
			}
		}
		return false;
	}

	public bool SetVariableValue(string name, string value, int startLine = 0, int endLine = -1)
	{
		int first = 0;
		if (startLine > 0)
			first = FindLineIndex(startLine);
		int last = Lines.Count;
		if (endLine >= 0)
			last = FindLineIndex(endLine);
		for (int i = first; i < last; i++)
		{
			VariableLine variable = Lines[i] as VariableLine;
			if (variable != null && variable.Name == name.Trim())
			{
				variable.SetValue(value);
				return true;
			}
		}
		return false;
	}

	public void SetVariable(string name, string value, AssignmentOperator op)
	{
		if (value == null || name == null)
			return;
		// An existing assignment keeps its own operator and only its value is replaced. op is used
		// only when a new line is appended.
		if (!SetVariableValue(name, value, 0, -1))
			InsertLine(new VariableLine(name, value, op, 0, 0), Lines.Count == 0 ? 0 : LastLineNumber + 1);
	}

	protected void AddLine(MakefileLine line)
	{
		InsertLine(line, LastLineNumber + 1);
	}

	protected void InsertLine(MakefileLine line, int lineNumber)
	{
		int index = FindLineIndex(lineNumber);
		// An empty document first gets a header comment at line 0, and the new line is shifted to
		// come after it.
		if (index == 0 && Lines.Count == 0)
		{
			Lines.Insert(0, new CommentLine("# Generated by VisualGDB", 0, 0));
			index++;
			lineNumber++;
		}
		line.StartLine = lineNumber;
		line.EndLine = lineNumber;
		Lines.Insert(index, line);
		// All later entries move down by one physical line to keep StartLine and EndLine numbering
		// in step.
		for (int i = index + 1; i < Lines.Count; i++)
		{
			Lines[i].StartLine++;
			Lines[i].EndLine++;
		}
	}

	/// <summary>
	/// Searches backwards from startLine and returns the StartLine of the nearest line whose text
	/// begins with prefix, or -1.
	/// </summary>
	public int FindLineNumber(string prefix, int startLine = 0)
	{
		startLine = FindLineIndex(startLine);
		for (int i = Math.Min(startLine, Lines.Count - 1); i >= 0; i--)
		{
			if (Lines[i].ToString().StartsWith(prefix))
				return Lines[i].StartLine;
		}
		return -1;
	}

	public static string GetOperatorText(AssignmentOperator op)
	{
		switch (op)
		{
			case AssignmentOperator.Recursive:
				return "=";
			case AssignmentOperator.Simple:
				return ":=";
			case AssignmentOperator.Append:
				return "+=";
			case AssignmentOperator.Conditional:
				return "?=";
			default:
				return "=";
		}
	}

	public static string GetDirectiveKeyword(DirectiveKind kind)
	{
		switch (kind)
		{
			case DirectiveKind.IfEq:
				return "ifeq";
			case DirectiveKind.IfNeq:
				return "ifneq";
			case DirectiveKind.IfDef:
				return "ifdef";
			case DirectiveKind.IfNdef:
				return "ifndef";
			case DirectiveKind.Else:
				return "else";
			case DirectiveKind.EndIf:
				return "endif";
			case DirectiveKind.Define:
				return "define";
			case DirectiveKind.Undefine:
				return "undefine";
			case DirectiveKind.EndDef:
				return "endef";
			case DirectiveKind.Include:
				return "include";
			case DirectiveKind.IncludeOptional:
				return "-include";
			case DirectiveKind.SInclude:
				return "sinclude";
			case DirectiveKind.Override:
				return "override";
			case DirectiveKind.Export:
				return "export";
			case DirectiveKind.Unexport:
				return "unexport";
			default:
				return "";
		}
	}

	public static bool DirectiveTakesArguments(DirectiveKind kind)
	{
		switch (kind)
		{
			case DirectiveKind.EndIf:
			case DirectiveKind.EndDef:
				return false;
		}
		// Only else, endif and endef are recognised without a following argument.
		return kind != DirectiveKind.Else;
	}

	/// <summary>
	/// Parent class of all parts of makefile: statement, assignment etc.
	/// </summary>
	public abstract class MakefileLine
	{
		protected string rawText;
		public string code;
		public string comment;
		public int StartLine;
		public int EndLine;

		public string Text
		{
			get { return rawText; }
			set
			{
				// Setting Text splits it again into indent, code and the comment after an
				// unescaped '#'. A null value is stored as "".
				rawText = value != null ? value : "";
				this.indent = SplitIndent(rawText, out this.code);
				comment = SplitComment(this.code, out this.code);
			}
		}

		public string indent = "";

		public MakefileLine(string text, int start, int end)
		{
			StartLine = start;
			EndLine = end;
			Text = text;
		}

		public MakefileLine(int start, int end)
		{
			StartLine = start;
			EndLine = end;
		}

		public string GetTextAt(int line)
		{
			if (line < 0 || line < StartLine || line > EndLine || rawText == null)
				return null;
			if (StartLine == EndLine) return rawText;
			// Continued lines are joined with "\r\n", so splitting on it gives the physical line
			// at offset line - StartLine.
			var lines = rawText.Split(new[] { NewLine }, StringSplitOptions.None);
			if (line - StartLine >= lines.Length) return null;
			return lines[line - StartLine];
		}

		public bool StartsWithText(string target)
		{
			return ToString().StartsWith(target);
		}

		protected virtual string BuildText()
		{
			return indent + code + GetCommentSuffix();
		}

		/// <summary>
		/// Получить первое сочетание символов пробелов в начале строки
		/// </summary>
		/// <param name="s">строка</param>
		/// <param name="txt">Строка без пробелов Source</param>
		/// <returns>Символ(ы) пробела, левый конец пробелов</returns>
		public static string SplitIndent(string s, out string txt)
		{
			string result = "";
			txt = s;
			if (string.IsNullOrEmpty(s))
				return result;
			txt = s.TrimStart();
			if (txt.Length == 0)
			{
				result = s;
			}
			else if (txt.Length < s.Length && s.IndexOf(txt) >= 0)
			{
				// For "  x", the indent is the first 2 characters. A string of only whitespace is
				// all indent.
				result = s.Substring(0, s.Length - txt.Length);
			}
			return result;
		}
		/// <summary>
		/// Получить первое сочетание символов пробелов в конце строки
		/// </summary>
		/// <param name="s">строка</param>
		/// <param name="txt">Строка без пробелов Source</param>
		/// <returns>Символ(ы) пробела, правый конец пробелов</returns>
		public static string SplitTrailingSpace(string s, out string txt)
		{
			string result = "";
			txt = s;

			if (string.IsNullOrEmpty(s))
				return result;
			txt = s.TrimEnd();
			if (txt.Length == 0)
			{
				result = s;
			}
			else if (txt.Length < s.Length)
			{
				result = s.Substring(txt.Length);
			}
			return result;
		}

		public static bool IsRecipeLine(string s)
		{
			return false;
		}

		/// <summary>
		/// Проверка на перенос строки на строке
		/// </summary>
		/// <param name="t">Строка для проверки</param>
		/// <returns>Есть перенос на следующую строку?</returns>
		protected static bool EndsWithContinuation(string t)
		{
			return t.TrimEnd().EndsWith("\\");
		}
		/// <summary>
		/// Называем "линией" все строки, перенесённые с последующей
		/// символом переноса строки "\". Эти строки объединяются в одну.
		/// </summary>
		/// <param name="startindex">Индекс начальной строки</param>
		/// <param name="context">Строки документа</param>
		/// <param name="text">Конечная строка, строка или куча строк, объединённых в одну символом переноса</param>
		/// <param name="start">Первый индекс строки в линии</param>
		/// <returns>Последний индекс строки в линии</returns>
		public static int ReadLogicalLine(int startindex, ITextBuffer2 context, ref string text, out int start)
		{
			int end = startindex;
			start = startindex;
			int lng = context.LineCount;
			int lineLength;
			string lineTrim = text;
			string origLineTrim = text;
			bool flag = false;

			// Ищем самую первую строку в "линии"
			while ((startindex - 1) >= 0)
			{
				lineLength = context.GetLineLength(startindex - 1);
				if (!context.GetRangeText(ZalmeZa.Editor.Coordinates.SourceRange.MakeSingleLine(startindex - 1, 0, lineLength)).EndsWith("\\"))
					break;
				flag = true;
				startindex--;
			}
			if (flag)
			{
				start = startindex;
				startindex--;

				lineLength = context.GetLineLength(start);

				lineTrim = context.GetRangeText(ZalmeZa.Editor.Coordinates.SourceRange.MakeSingleLine(start, 0, lineLength));

				end = start;
			}

			// проверяем на перенос строки, и объединяем
			while ((end + 1) < lng && lineTrim.EndsWith("\\"))
			{
				// The branches choose between the original text and the fetched text, depending on
				// whether the start line moved and whether this is the first line joined.
				if (startindex == end && start == startindex)
				{
					text = origLineTrim;
				}
				else if (startindex == end)
				{
					text = text + NewLine + origLineTrim;
				}
				else if (start == end)
				{
					text = lineTrim;
				}
				else
				{
					text = text + NewLine + lineTrim;
				}
				end++;

				lineLength = context.GetLineLength(end);
				lineTrim = context.GetRangeText(ZalmeZa.Editor.Coordinates.SourceRange.MakeSingleLine(end, 0, lineLength));
			}

			if (text.EndsWith("\\") && !lineTrim.EndsWith("\\"))
			{
				text = text + NewLine + lineTrim;
			}
			return end;
		}
		public static int JoinContinuedLines(int lineIndex, ref string[] lines, out string target)
		{
			target = lines[lineIndex];
			int curIdx = lineIndex;
			// The check is for a trailing backslash with no whitespace after it.
			// EndsWithContinuation, by contrast, allows trailing spaces.
			while (curIdx + 1 < lines.Length && lines[curIdx].EndsWith("\\"))
			{
				curIdx++;
				target = target + NewLine + lines[curIdx];
			}
			return curIdx;
		}

		/// <summary>
		/// Текст комментария.
		/// </summary>
		/// <returns></returns>
		protected string GetCommentSuffix()
		{
			if (comment == null)
				return "";

			return CommentPrefix + comment;
		}
		/// <summary>
		/// Попытаться получить комментарий из строки.
		/// </summary>
		/// <param name="t">Строка, относящяяся к текущему блоку</param>
		/// <param name="orig">Строка без комментария.</param>
		protected static string SplitComment(string t, out string orig)
		{
			string del = null;

			int indx = t.IndexOf(CommentPrefix);
			// A '#' at index 0 is taken as a comment at once. Later '#' characters go through the
			// backslash-count check.
			if (indx > 0)
			{
				int count = 0;
				for (int x = indx; x >= 0 && x < t.Length;)
				{
					// Counts the backslashes just before '#'. An odd count means the '#' is
					// escaped, so the search moves on to the next '#'.
					if (x > 0 && t[x - 1] == '\\')
					{
						count++; x--;
						continue;
					}

					if ((count % 2) == 0)
						break;

					// идём дальше по строке (игнорим решётки перед \ + \)
					indx = x = t.IndexOf(CommentPrefix, indx + 1);
					count = 0;
				}
			}

			if (indx >= 0)
			{
				orig = t.Substring(0, indx);
				// The comment excludes the '#' itself; a bare trailing '#' gives an empty comment
				// rather than null.
				if ((indx + 1) < t.Length) del = t.Substring(indx + 1);
				else del = "";
			}
			else
			{
				orig = t;
			}
			return del;
		}
		/// <summary>
		/// Метод преобразует элемент в читабельную строку.
		/// </summary>
		/// <returns>Текстовый эквивалент</returns>
		public override string ToString()
		{
			if (Text == null)
				return BuildText();

			return Text;
		}
	}

	/// <summary>
	/// Выражение, являющееся присвоением переменной.
	/// </summary>
	internal class VariableLine : MakefileLine
	{
		public readonly AssignmentOperator Operator;
		public readonly string Name = "";
		private readonly string _Separator1 = "";
		private readonly string _Separator2 = "";
		private readonly string _ValWs = "";
		private string _Value = "";

		/// <summary>
		/// Конструктор. Создаёт элемент листинга из исходной строки.
		/// </summary>
		/// <param name="p">Строка исходная.</param>
		public VariableLine(string p, int start, int end)
			: base(p, start, end)
		{
			string text = code;
			int pos = text.IndexOf('=');
			string ls = null;
			if (pos >= 0)
			{
				if (pos > 0)
				{
					bool found = false;
					// A ':', '?' or '+' just before '=' sets the operator and is not part of the
					// name. For example, "A += b" gives the name "A" and the Append operator.
					foreach (KeyValuePair<char, AssignmentOperator> p1 in OperatorChars)
					{
						if (text[pos - 1] == p1.Key)
						{
							ls = text.Substring(0, pos - 1);
							Operator = p1.Value;
							found = true;
							break;
						}
					}
					if (!found)
					{
						Operator = AssignmentOperator.Recursive;
						ls = text.Substring(0, pos);
					}
				}

				this.Name = ls.Trim();
				if (ls.Length > Name.Length)
					this._Separator1 = ls.Substring(Name.Length);
				else
					_Separator1 = "";

				string rs = Regex.Replace(text.Substring(pos + 1), @"[ \t]*\\\r\n[ \t]*", " ");
				this._Value = rs.Trim();
				// The whitespace around the value is kept in _Separator2 and _ValWs, so BuildText
				// gives back the original spacing.
				int v = rs.IndexOf(_Value);
				if (v != 0)
					this._Separator2 = rs.Substring(0, v);
				else
					this._Separator2 = "";

				if ((v + _Value.Length) < rs.Length)
					this._ValWs = rs.Substring(v + _Value.Length);
				else
					this._ValWs = "";
			}
		}
		/// <summary>
		/// Конструктор. Создаёт элемент листинга - присвоение.
		/// </summary>
		/// <param name="v">Имя переменной</param>
		/// <param name="val">Значение</param>
		public VariableLine(string v, string val, AssignmentOperator a, int start, int end)
			: base(start, end)
		{

			string text = v;
			this.Name = text.Trim();
			if (text.Length > Name.Length)
				this._Separator1 = text.Substring(Name.Length);
			else
				_Separator1 = " ";

			string t = val;
			this._Value = t.Trim();
			int v1 = t.IndexOf(_Value);
			if (v1 != 0)
				this._Separator2 = t.Substring(0, v1);
			else
				this._Separator2 = " ";

			if ((v1 + _Value.Length) < t.Length)
				this._ValWs = t.Substring(v1 + _Value.Length);
			else
				this._ValWs = "";

			this.Operator = a;
		}

		/// <summary>
		/// Заменить значение выражения присвоения списком значений
		/// </summary>
		/// <param name="s"></param>
		public void SetValueList(List<string> s)
		{
			if (s == null || s.Count == 0)
			{
				SetValue(null);
				return;
			}

			var v = String.Join(" ", s.ToArray());
			SetValue(v);
		}
		/// <summary>
		/// Заменить значение выражения присвоения массивом значений
		/// </summary>
		/// <param name="s"></param>
		public void SetValueWords(string[] s)
		{
			if (s == null || s.Length == 0)
			{
				SetValue(null);
				return;
			}

			var v = String.Join(" ", s);
			SetValue(v);
		}
		/// <summary>
		/// Указать значение выражению присвоения, удалияя при этом старое содержимое.
		/// </summary>
		/// <param name="v">Значение</param>
		public void SetValue(string v)
		{
			if (v == null)
				v = "";
			_Value = v.Trim();
			Text = BuildText();
		}
		/// <summary>
		/// Получить список значений выражения/назначения
		/// </summary>
		public List<string> GetValueList()
		{
			// This uses the word-splitting GetCommentSuffix that hides the base one, not the
			// comment text.
			return new List<string>(this.GetCommentSuffix());
		}
		/// <summary>
		/// Получить массив значений выражения/назначения
		/// </summary>
		public new string[] GetCommentSuffix()
		{
			if (string.IsNullOrEmpty(_Value))
				return new string[0];
			string[] ret = _Value.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			return ret;
		}

		/// <summary>
		/// Значение выражения/назначения. При отсутствии значений вернет null, 
		/// </summary>
		/// <returns>Значения</returns>
		public string GetValue()
		{
			if (_Value == null)
				return null;

			return _Value;
		}

		protected override string BuildText()
		{
			// base.GetCommentSuffix is called explicitly so the comment is kept and not the value
			// words.
			return indent + this.Name + _Separator1 + GetOperatorText(this.Operator) + _Separator2 + _Value + _ValWs + base.GetCommentSuffix();
		}
		/// <summary>
		/// Может ли выражение быть переменной (т.е. 
		/// определяет, содержит ли текст выражение присвоения).
		/// </summary>
		/// <param name="t">Входная строка</param>
		/// <returns>boolean</returns>
		public static bool IsAssignment(string t)
		{
			if (string.IsNullOrEmpty(t))
				return false;

			int pos = t.IndexOf("=");
			bool flag = false;
			if (pos > 0)
			{
				foreach (var s in OperatorChars)
				{
					if (t[pos - 1] == s.Key)
					{
						pos--;
						break;
					}
				}

				// Any space in the name part, such as "a b = c", rules out an assignment.
				flag = t.Substring(0, pos).Trim().IndexOf(" ") >= 0;
			}

			if (pos > 0 && t.Substring(0, pos).Trim().Length > 0 && !flag && !t.TrimStart().StartsWith("$") && !t.TrimStart().StartsWith("\"") && !t.TrimStart().StartsWith("'"))
			{
				return true;
			}
			else
				return false;
		}

		private static readonly Dictionary<char, AssignmentOperator> OperatorChars = new Dictionary<char, AssignmentOperator>
		{
			{ ':', AssignmentOperator.Simple },
			{ '?', AssignmentOperator.Conditional },
			{ '+', AssignmentOperator.Append }
		};
	}

	/// <summary>
	/// В makfile правило состоит из целей и приставок.
	/// </summary>
	internal class RuleLine : MakefileLine
	{
		/// <summary>
		/// Получить цели
		/// </summary>
		public string Targets
		{
			get { return targetText; }
		}
		/// <summary>
		/// Получить приставки (prerequisites)
		/// </summary>
		public string Prerequisites
		{
			get { return prerequisiteText; }
		}

		protected string targetText = "";
		protected string prerequisiteText = "";

		/// <summary>
		/// Конструктор. Создаёт объект правила.
		/// </summary>
		/// <param name="p">Исходная строка</param>
		public RuleLine(string p, int start, int end)
			: base(p, start, end)
		{
			string text = code;
			int pos = text.IndexOf(':');
			if (pos >= 0)
			{
				targetText = text.Substring(0, pos);
				if ((pos + 1) < text.Length)
				{
					this.prerequisiteText = text.Substring(pos + 1);
				}
			}
		}

		protected override string BuildText()
		{
			return indent + targetText + ":" + prerequisiteText + GetCommentSuffix();
		}
		/// <summary>
		/// Определить, является ли строка правилом.
		/// </summary>
		/// <param name="t">Строка</param>
		/// <returns>Да/нет</returns>
		public static bool IsRuleLine(string t)
		{
			if (string.IsNullOrEmpty(t))
				return false;
			if ((t.StartsWith("\t")))
				return false;
			int st1 = t.IndexOf(':');
			int st2 = t.IndexOf('=');
			// A ':' that comes after '=' is part of a value, and a ':' followed by '=' is the ':='
			// operator. Neither makes a rule.
			if (st2 >= 0 && st2 < st1)
				return false;
			if (st1 >= 0)
			{
				if (st1 + 1 == t.Length || t[st1 + 1] != '=')
					return true;
			}

			return false;
		}
	}

	/// <summary>
	/// Класс, представляющий команду ("рецепт")
	/// </summary>
	internal class RecipeLine : MakefileLine
	{
		/// <summary>
		/// Конструктор. Пока что конструктор MakefileLine.
		/// </summary>
		/// <param name="text">текст</param>
		public RecipeLine(string text, int start, int end)
			: base(text, start, end)
		{
		}
		/// <summary>
		/// Это ли команда? (т.е. начинается ли она с префикса рецепта или нет)
		/// </summary>
		/// <param name="text">Входная строка</param>
		/// <returns>Да/нет</returns>
		public static bool StartsWithRecipePrefix(string text, string recipePrefix = "\t")
		{
			if (string.IsNullOrEmpty(text))
				return false;
			return (text.StartsWith(recipePrefix));
		}
	}
	/// <summary>
	/// Представляет строку комментария или пустую строку
	/// </summary>
	internal class CommentLine : MakefileLine
	{
		public CommentLine(string text, int start, int end)
			: base(text, start, end)
		{
		}

		protected override string BuildText()
		{
			return indent + GetCommentSuffix();
		}

		public static bool IsCommentOrBlank(string t)
		{
			if (t == null)
				return false;
			if (t.Trim() == "")
				return true;
			return t.TrimStart().StartsWith(CommentPrefix);
		}
	}

	/// <summary>
	/// Строка с директивой:
	///  ifeq, ifneq, ifdef, ifndef, else, endif, define, undefine, endef,
	///  include, -include, sinclude, override, export, unexport
	/// </summary>
	internal class DirectiveLine : MakefileLine
	{
		protected DirectiveKind kind;

		private readonly string _Whitespace = "";
		private readonly string _TrailingWhitespace = "";
		protected string argument = "";

		public DirectiveLine(string p, int start, int end)
			: base(p, start, end)
		{
			foreach (DirectiveKind s in Enum.GetValues(typeof(DirectiveKind)))
			{
				if (s == DirectiveKind.None) continue;

				var directive = GetDirectiveKeyword(s);
				// All keywords are tried. A later match replaces an earlier one, so the enum order
				// decides between overlapping prefixes such as "include" and "-include".
				if (code.StartsWith(directive))
				{
					kind = s;
					argument = code.Substring(directive.Length);
				}
			}

			// обработка пробелов и текста между
			this._Whitespace = SplitIndent(argument, out this.argument);
			// A missing space after the keyword becomes one space when the text is rebuilt.
			if (string.IsNullOrEmpty(_Whitespace))
				_Whitespace = " ";

			this._TrailingWhitespace = SplitTrailingSpace(argument, out argument);

			if (_TrailingWhitespace == null)
				_TrailingWhitespace = "";
		}

		public string GetArgument()
		{
			return argument;
		}
		public DirectiveKind GetKind()
		{
			return kind;
		}

		protected override string BuildText()
		{
			return indent + GetDirectiveKeyword(kind) + _Whitespace + argument + _TrailingWhitespace + GetCommentSuffix();
		}

		public static bool IsDirective(string text)
		{
			DirectiveKind i;
			return TryParseDirective(text, out i);
		}

		public static bool TryParseDirective(string text, out DirectiveKind c)
		{
			c = DirectiveKind.None;

			if (string.IsNullOrEmpty(text))
				return false;

			var t = text.TrimStart();
			foreach (DirectiveKind s in Enum.GetValues(typeof(DirectiveKind)))
			{
				if (s == DirectiveKind.None) continue;

				if (DirectiveTakesArguments(s))
				{
					// A directive that takes arguments must be followed by a space. "ifeq(" alone
					// is not recognised.
					if (t.StartsWith(GetDirectiveKeyword(s) + " "))
					{
						c = s;
						return true;
					}
				}
				else
				{
					// For else, endif and endef, the text after the keyword can only be empty or a
					// comment.
					if (GetDirectiveKeyword(s).Length <= t.Length)
					{
						var p = t.Substring(GetDirectiveKeyword(s).Length).Trim();
						if (t.StartsWith(GetDirectiveKeyword(s)))
						{
							if (p == "" || p.StartsWith(CommentPrefix))
							{
								c = s;
								return true;
							}
						}
					}
				}
			}

			return false;
		}
	}

	/// <summary>
	/// Неизвестная не обработанная строка, классификация которой не обнаружена.
	/// </summary>
	internal class TextLine : MakefileLine
	{
		public TextLine(string text, int start, int end)
			: base(text, start, end)
		{
		}

		/// <summary>
		/// Всегда возвращает true.
		/// </summary>
		/// <param name="t">Строка</param>
		/// <returns>Да/нет</returns>
		public static bool IsAnyLine(string t)
		{
			return true;
		}
	}

	/// <summary>
	/// Operator of assignment
	/// </summary>
	public enum AssignmentOperator
	{
		/// <summary>
		/// Recursive assignment: =
		/// </summary>
		Recursive = 0,
		/// <summary>
		/// Appending assignment: +=
		/// </summary>
		Append = 1,
		/// <summary>
		/// Conditional assignment: ?=
		/// </summary>
		Conditional = 2,
		/// <summary>
		/// Immediate assignment: :=
		/// </summary>
		Simple = 3
	}

	/// <summary>
	/// Directives: ifeq, ifneq, ifdef, ifndef, else, endif, undefine, define, endef, -include, sinclude, include, override, export, unexport
	/// </summary>
	public enum DirectiveKind
	{
		None = 0,
		IfEq = 1,
		IfNeq = 2,
		IfDef = 3,
		IfNdef = 4,
		Else = 5,
		EndIf = 6,
		Undefine = 7,
		Define = 8,
		EndDef = 9,
		IncludeOptional = 10,
		SInclude = 11,
		Include = 12,
		Override = 13,
		Export = 14,
		Unexport = 15
	}
}
