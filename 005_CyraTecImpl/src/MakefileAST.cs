/*
 * Reads a makefile into an ordered list of logical lines and edits that list in place. The
 * constructor joins backslash-continued physical lines and gives each result one of the nested
 * line classes, recording the StartLine and EndLine it covers. Lookup and update methods turn
 * physical line numbers into list index bounds through FindLineIndex and then scan the entries.
 * InsertLine renumbers the entries after anything it adds. Each line class keeps its parsed parts
 * so BuildText can regenerate the line after a change, and ToString joins all lines with CRLF.
 */
using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Results of parsing makefiles
/// </summary>
public class MakefileDocument
{
    public readonly string FilePath;
    private const string CommentPrefix = "#";
    private const string LineSeparator = "\r\n";

    public int LastLineNumber
    {
        get
        {
            if (Lines == null || Lines.Count == 0)
                return 0;
            return Lines[Lines.Count - 1].EndLine;
        }
    }

    /// <summary>
    /// Gets the makefile as a list of lines.
    /// Lines continued with '\' are merged into one line.
    /// </summary>
    internal List<MakefileLine> Lines = new List<MakefileLine>();
    /// <summary>
    /// Replaced during parsing when a .RECIPEPREFIX assignment is read, so it affects only lines
    /// after that assignment.
    /// </summary>
    private string recipePrefix = "\t";

    /// <summary>
    /// Initializes a new instance of the makefile document
    /// by reading the specified makefile
    /// </summary>
    /// <param name="filePath">Path to the makefile</param>
    public MakefileDocument(string filePath)
    {
        FilePath = filePath;
        try
        {
            string[] lines = File.ReadAllLines(filePath);
            // Set by a rule line and cleared by a variable or plain line. Comment, directive and
            // recipe lines leave it unchanged, so recipes after a blank or comment line still
            // belong to the rule.
            bool prevLineIsRule = false;
            for (int lineIndex = 0; lineIndex < lines.Length; ++lineIndex)
            {
                int prevLineIndex = lineIndex;
                string line;
                lineIndex = MakefileLine.ReadContinuedLine(prevLineIndex, ref lines, out line);

                // Classification order matters: comments and blank lines first, then directives,
                // variables (but not a recipe line after a rule), rules, recipes. A line such as
                // "export X = 1" is taken as a directive, not a variable, because the directive
                // test runs first.
                if (CommentLine.IsCommentLine(line))
                {
                    Lines.Add(new CommentLine(line, prevLineIndex, lineIndex));
                }
                else if (DirectiveLine.IsDirectiveLine(line))
                {
                    Lines.Add(new DirectiveLine(line, prevLineIndex, lineIndex));
                }
                else if (!(prevLineIsRule && RecipeLine.IsRecipeLine(line, recipePrefix)) && VariableLine.IsVariableLine(line))
                {
                    VariableLine varLine = new VariableLine(line, prevLineIndex, lineIndex);
                    Lines.Add(varLine);
                    prevLineIsRule = false;

                    // The first non-blank character of the value becomes the prefix, and an empty
                    // value restores a tab. For example, ".RECIPEPREFIX = >" makes later lines
                    // starting with '>' recipes.
                    if (varLine.VariableName == ".RECIPEPREFIX")
                    {
                        string prefix = varLine.GetValue().TrimStart();
                        recipePrefix = prefix.Length > 0 ? prefix[0].ToString() : "\t";
                    }
                }
                else if (RuleLine.IsRuleLine(line))
                {
                    Lines.Add(new RuleLine(line, prevLineIndex, lineIndex));
                    prevLineIsRule = true;
                }
                else if (prevLineIsRule && RecipeLine.IsRecipeLine(line, recipePrefix))
                {
                    // A prefixed line is taken as a recipe only while prevLineIsRule holds.
                    // Anywhere else it falls through to PlainLine.
                    Lines.Add(new RecipeLine(line, prevLineIndex, lineIndex));
                }
                else
                {
                    Lines.Add(new PlainLine(line, prevLineIndex, lineIndex));
                    prevLineIsRule = false;
                }
            }
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Keeps the caller's list object, so later edits through this document change that list. Its
    /// line numbers are taken as given.
    /// </summary>
    public MakefileDocument(List<MakefileLine> lines, string filePath)
    {
        Lines = lines;
        FilePath = filePath;
    }

    /// <summary>
    /// Every line, including the last, is followed by CRLF.
    /// </summary>
    public override string ToString()
    {
        string result = "";
        foreach (MakefileLine line in Lines)
            result = result + line.ToString() + LineSeparator;
        return result;
    }

    /// <summary>
    /// Maps a physical line number to an index in Lines. The search starts at index lineNumber,
    /// capped at the last entry, because each logical line covers at least one physical line, so the entry holding that
    /// number can never sit at a higher index. Returns Lines.Count (append position) when
    /// lineNumber is past the last line, and 0 when nothing matches.
    /// </summary>
    protected int FindLineIndex(int lineNumber)
    {
        if (Lines.Count == 0)
            return 0;
        if (lineNumber > LastLineNumber)
            return Lines.Count;

        // For example, with entries covering 0, 1 to 2, and 3, lineNumber 2 starts at index 2.
        // StartLine 3 fails there, and index 1 then matches because 1 <= 2 <= 2.
        for (int i = Math.Min(lineNumber, Lines.Count - 1); i >= 0; i--)
        {
            if (Lines[i].StartLine <= lineNumber && Lines[i].EndLine >= lineNumber)
                return i;
        }
        return 0;
    }

    public void GetCompilerFlags(out string cFlags, out string asFlags, out string ldFlags)
    {
        // Each value comes from the first assignment of that name in the whole document. ASFLAGS
        // falls back to AFLAGS and LDFLAGS to LFLAGS, and a value stays null when neither name is
        // assigned.
        cFlags = GetVariableValue("CFLAGS", 0, -1);
        asFlags = GetVariableValue("ASFLAGS", 0, -1);
        if (asFlags == null)
            asFlags = GetVariableValue("AFLAGS", 0, -1);
        ldFlags = GetVariableValue("LDFLAGS", 0, -1);
        if (ldFlags == null)
            ldFlags = GetVariableValue("LFLAGS", 0, -1);
    }

    public void AppendVariable(string name, string value)
    {
        SetOrAddVariable(name, value, AssignmentKind.Append);
    }

    protected void AppendJoinedVariable(string name, string[] value, string separator = " ")
    {
        if (value == null)
            return;

        string s = string.Join(separator, value);
        AppendVariable(name, s);
    }

    /// <summary>
    /// Exact comparison with no trimming against five variable references.
    /// </summary>
    protected bool IsBuildTarget(string target)
    {
        return target == "$(BUILD_SHARED_LIBRARY)" ||
               target == "$(BUILD_STATIC_LIBRARY)" ||
               target == "$(PREBUILT_SHARED_LIBRARY)" ||
               target == "$(PREBUILT_STATIC_LIBRARY)" ||
               target == "$(BUILD_EXECUTABLE)";
    }

    protected void EnsureVariable(string name, string value)
    {
        if (value == null)
            return;

        if (!UpdateVariable(name, value, 0, -1))
            InsertLine(new VariableLine(name, value, AssignmentKind.Simple, 0, 0), Lines.Count == 0 ? 0 : LastLineNumber + 1);
    }

    /// <summary>
    /// Returns null for a missing variable but an empty array for an empty value. Empty pieces
    /// between repeated separators are dropped.
    /// </summary>
    public string[] GetWords(string name, string separator = " ", int beginLine = 0, int endLine = -1)
    {
        string value = GetVariableValue(name, beginLine, endLine);
        if (value == null)
            return null;
        return value.Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Scans from the entry holding beginLine up to, but not including, the entry holding endLine,
    /// and endLine -1 means to the end. The first match wins, so "X = a" followed by "X += b"
    /// yields "a". The name is compared exactly.
    /// </summary>
    public string GetVariableValue(string name, int beginLine = 0, int endLine = -1)
    {
        int first = 0;
        if (beginLine > 0)
            first = FindLineIndex(beginLine);

        int last = Lines.Count;
        if (endLine >= 0)
            last = FindLineIndex(endLine);

        for (int i = first; i < last; i++)
        {
            MakefileLine l = Lines[i];
            if (l is VariableLine && ((VariableLine)l).VariableName == name)
                return ((VariableLine)l).GetValue();
        }
        return null;
    }

    /// <summary>
    /// A null array returns false and changes nothing. Otherwise the joined words go to
    /// UpdateVariable, which changes only an existing assignment.
    /// </summary>
    public bool SetVariableWords(string name, string[] value, string separator = " ", int beginLine = 0, int endLine = -1)
    {
        if (value == null)
            return false;

        string s = string.Join(separator, value);
        return UpdateVariable(name, s, beginLine, endLine);
    }

    /// <summary>
    /// Extends the first matching assignment in range and keeps its operator. For example, "CFLAGS
    /// = -O2" with value "-g" becomes "CFLAGS = -O2 -g". If nothing in range matches, it returns
    /// false and adds no line.
    /// </summary>
    public bool AppendToVariable(string name, string value, int beginLine = 0, int endLine = -1, string valueSeparator = " ")
    {
        int first = 0;
        if (beginLine > 0)
            first = FindLineIndex(beginLine);

        int last = Lines.Count;
        if (endLine >= 0)
            last = FindLineIndex(endLine);

        for (int i = first; i < last; i++)
        {
            MakefileLine l = Lines[i];
            if (l is VariableLine && ((VariableLine)l).VariableName == name.Trim())
            {
                ((VariableLine)l).StartsWithText(((VariableLine)l).GetValue() + valueSeparator + value);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Replaces only the value of the first matching assignment, keeping name, operator, spacing
    /// and comment. The requested name is trimmed before comparing.
    /// </summary>
    public bool UpdateVariable(string name, string value, int beginLine = 0, int endLine = -1)
    {
        int first = 0;
        if (beginLine > 0)
            first = FindLineIndex(beginLine);

        int last = Lines.Count;
        if (endLine >= 0)
            last = FindLineIndex(endLine);

        for (int i = first; i < last; i++)
        {
            MakefileLine l = Lines[i];
            if (l is VariableLine && ((VariableLine)l).VariableName == name.Trim())
            {
                ((VariableLine)l).StartsWithText(value);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A null name or value does nothing. If the name is already assigned, its first line gets the
    /// value and keeps its own operator, and assignment applies only to a newly appended line.
    /// </summary>
    public void SetOrAddVariable(string name, string value, AssignmentKind assignment)
    {
        if (value == null || name == null)
            return;

        if (!UpdateVariable(name, value, 0, -1))
            InsertLine(new VariableLine(name, value, assignment, 0, 0), Lines.Count == 0 ? 0 : LastLineNumber + 1);
    }

    protected void AddLineAfterLast(MakefileLine line)
    {
        InsertLine(line, LastLineNumber + 1);
    }

    /// <summary>
    /// The new entry always covers one physical line. A lineNumber past the end gives index
    /// Lines.Count, so the line is appended.
    /// </summary>
    protected void InsertLine(MakefileLine line, int lineNumber)
    {
        int index = FindLineIndex(lineNumber);
        if (index == 0 && Lines.Count == 0)
        {
            Lines.Insert(0, new CommentLine("# Generated by ObraVik", 0, 0));
            index++;
            lineNumber++;
        }

        line.StartLine = lineNumber;
        line.EndLine = lineNumber;
        Lines.Insert(index, line);

        // Only entries after the insertion point move down by one line.
        for (int i = index + 1; i < Lines.Count; i++)
        {
            Lines[i].StartLine++;
            Lines[i].EndLine++;
        }
    }

    /// <summary>
    /// Starts at the entry holding lineNumber and walks toward the top. It returns the StartLine of
    /// the nearest entry whose text begins with prefix, or -1. On an empty list the start index is
    /// -1, so the loop never runs.
    /// </summary>
    public int FindLineStartingWith(string prefix, int lineNumber = 0)
    {
        lineNumber = Math.Min(FindLineIndex(lineNumber), Lines.Count - 1);
        for (int i = lineNumber; i >= 0; i--)
        {
            if (Lines[i].ToString().StartsWith(prefix))
                return Lines[i].StartLine;
        }
        return -1;
    }

    /// <summary>
    /// Any value not listed maps to the recursive '='.
    /// </summary>
    public static string GetAssignmentText(AssignmentKind assignment)
    {
        switch (assignment)
        {
            case AssignmentKind.Recursive:
                return "=";
            case AssignmentKind.Simple:
                return ":=";
            case AssignmentKind.Append:
                return "+=";
            case AssignmentKind.Conditional:
                return "?=";
            default:
                return "=";
        }
    }

    /// <summary>
    /// DirectiveLine and TryParseDirective both match against these strings, so changing one alters
    /// both parsing and output. None and unknown values give an empty string.
    /// </summary>
    public static string GetDirectiveText(DirectiveKind type)
    {
        switch (type)
        {
            case DirectiveKind.IfEqual:
                return "ifeq";
            case DirectiveKind.IfNotEqual:
                return "ifneq";
            case DirectiveKind.IfDefined:
                return "ifdef";
            case DirectiveKind.IfNotDefined:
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
            case DirectiveKind.SoftInclude:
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

    /// <summary>
    /// Only else, endif and endef stand alone. TryParseDirective requires every other keyword to be
    /// followed by a space.
    /// </summary>
    public static bool DirectiveTakesArgument(DirectiveKind type)
    {
        switch (type)
        {
            case DirectiveKind.EndIf:
            case DirectiveKind.EndDef:
                return false;
            case DirectiveKind.Else:
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// Base class for all line types
    /// </summary>
    public abstract class MakefileLine
    {
        /// <summary>
        /// Holds the line as read, with continued lines joined by CRLF. It is null for lines built
        /// from parts until they are first rebuilt.
        /// </summary>
        protected string rawText;
        public string content;
        /// <summary>
        /// Holds the text after '#', without the '#'. It is null when the line has no comment.
        /// </summary>
        public string comment;
        public int StartLine;
        public int EndLine;

        public string Text
        {
            get
            {
                return rawText;
            }
            set
            {
                // Splits in order: leading whitespace into indent, then the comment off the
                // remainder, with content holding what is left. A null value is stored as an empty
                // string.
                rawText = value != null ? value : "";
                indent = SplitIndent(rawText, out content);
                comment = SplitComment(content, out content);
            }
        }

        public string indent = "";

        public MakefileLine(string text, int startLine, int endLine)
        {
            StartLine = startLine;
            EndLine = endLine;
            Text = text;
        }

        public MakefileLine(int startLine, int endLine)
        {
            StartLine = startLine;
            EndLine = endLine;
        }

        /// <summary>
        /// Splits a joined entry on CRLF and returns the piece for lineNumber. For example, an
        /// entry covering 4 to 5 returns its second piece for 5. It returns null outside
        /// StartLine..EndLine or when there is no raw text.
        /// </summary>
        public string GetLine(int lineNumber)
        {
            if (lineNumber < 0 || lineNumber < StartLine || lineNumber > EndLine || rawText == null)
                return null;
            if (StartLine == EndLine)
                return rawText;

            string[] parts = rawText.Split(new string[] { LineSeparator }, StringSplitOptions.None);
            if (lineNumber - StartLine >= parts.Length)
                return null;
            return parts[lineNumber - StartLine];
        }

        public bool StartsWithText(string prefix)
        {
            return ToString().StartsWith(prefix);
        }

        protected virtual string BuildText()
        {
            return indent + content + GetCommentText();
        }

        /// <summary>
        /// Returns the leading whitespace and outputs the rest. An all-whitespace line is returned
        /// whole with an empty remainder, so a tab and two spaces before "x = 1" yield that
        /// whitespace and "x = 1".
        /// </summary>
        public static string SplitIndent(string line, out string trimmed)
        {
            string result = "";
            trimmed = line;
            if (string.IsNullOrEmpty(line))
                return result;

            trimmed = line.TrimStart();

            if (trimmed.Length == 0)
                result = line;
            else if (trimmed.Length < line.Length && line.IndexOf(trimmed) >= 0)
                result = line.Substring(0, line.Length - trimmed.Length);
            return result;
        }

        /// <summary>
        /// Works like SplitIndent for the end of the line: it returns the trailing whitespace and
        /// outputs the text before it.
        /// </summary>
        public static string SplitTrailingSpace(string line, out string trimmed)
        {
            string result = "";
            trimmed = line;
            if (string.IsNullOrEmpty(line))
                return result;

            trimmed = line.TrimEnd();

            if (trimmed.Length == 0)
                result = line;
            else if (trimmed.Length < line.Length)
                result = line.Substring(trimmed.Length);
            return result;
        }

        public static bool IsContinuationLine(string line)
        {
            return false;
        }

        protected static bool EndsWithBackslash(string line)
        {
            return line.TrimEnd().EndsWith("\\");
        }

        /// <summary>
        /// Finds the logical line around one editor line. It first walks back while the preceding
        /// line ends with a backslash, which gives firstLine. It then walks forward while the
        /// current line ends with one, appending lines to text with CRLF. It returns the last line
        /// index reached, and GetItem supplies each range's end column.
        /// </summary>
        public static int JoinContinuedLines(int lineNumber, ISymbolSource source, ref string text, out int firstLine)
        {
            int lastLine = lineNumber;
            firstLine = lineNumber;
            int lineCount = source.Count;
            string current = text;
            string original = text;
            bool movedBack = false;
            int length;

            while (lineNumber - 1 >= 0)
            {
                length = source.GetItem(lineNumber - 1);
                if (!source.GetDescription(SourceRange.Create(lineNumber - 1, 0, lineNumber - 1, length)).EndsWith("\\"))
                    break;
                movedBack = true;
                lineNumber--;
            }

            // After moving back, reading restarts at firstLine, and lineNumber is set below it so
            // that neither of the first two branches in the loop below can match.
            if (movedBack)
            {
                firstLine = lineNumber;
                lineNumber--;
                length = source.GetItem(firstLine);
                current = source.GetDescription(SourceRange.Create(firstLine, 0, firstLine, length));
                lastLine = firstLine;
            }

            // The first pass seeds text, either with the caller's text or with the first line
            // read. Later passes append the current line. The loop stops at the buffer's last
            // line.
            while (lastLine + 1 < lineCount && current.EndsWith("\\"))
            {
                if (lineNumber == lastLine && lineNumber == firstLine)
                    text = original;
                else if (lineNumber == lastLine)
                    text = text + LineSeparator + original;
                else if (firstLine == lastLine)
                    text = current;
                else
                    text = text + LineSeparator + current;

                lastLine++;
                length = source.GetItem(lastLine);
                current = source.GetDescription(SourceRange.Create(lastLine, 0, lastLine, length));
            }

            // Adds the line that ends the continuation. The loop reads that line but stops before
            // appending it.
            if (text.EndsWith("\\") && !current.EndsWith("\\"))
                text = text + LineSeparator + current;
            return lastLine;
        }

        /// <summary>
        /// Gets complete line. Checks line for continuation symbol '\'.
        /// If line has a continuation, uses the following lines to build a
        /// complete line.
        /// </summary>
        /// <param name="i">Start line index</param>
        /// <param name="lines">Array of strings</param>
        /// <param name="line"></param>
        /// <returns>An index of the last used line</returns>
        public static int ReadContinuedLine(int i, ref string[] lines, out string line)
        {
            // Tests EndsWith on the untrimmed line, so spaces after a backslash end the
            // continuation. The backslashes stay in the joined text.
            line = lines[i];
            while (i + 1 < lines.Length && lines[i].EndsWith("\\"))
            {
                ++i;
                line += LineSeparator + lines[i];
            }
            return i;
        }

        /// <summary>
        /// Restores the '#' removed by SplitComment, so an empty comment still renders as '#'.
        /// </summary>
        protected string GetCommentText()
        {
            if (comment == null)
                return "";
            return CommentPrefix + comment;
        }

        /// <summary>
        /// Splits at the first '#' not preceded by an odd run of backslashes, and a '#' at column 0
        /// is taken at once. For example, "a\#b # c" skips the escaped '#' and returns " c",
        /// leaving "a\#b ". It returns an empty string when '#' ends the line and null when there
        /// is no '#'.
        /// </summary>
        protected static string SplitComment(string line, out string withoutComment)
        {
            string result = null;
            int hashIndex = line.IndexOf(CommentPrefix);
            if (hashIndex > 0)
            {
                int index = hashIndex;
                while (index >= 0 && index < line.Length)
                {
                    int backSlashes = 0;
                    while (index > 0 && line[index - 1] == '\\')
                    {
                        index--;
                        backSlashes++;
                    }

                    if (backSlashes % 2 == 0)
                        break;

                    hashIndex = index = line.IndexOf(CommentPrefix, hashIndex + 1);
                }
            }

            if (hashIndex >= 0)
            {
                withoutComment = line.Substring(0, hashIndex);
                if (hashIndex + 1 < line.Length)
                    result = line.Substring(hashIndex + 1);
                else
                    result = "";
            }
            else
                withoutComment = line;
            return result;
        }

        public override string ToString()
        {
            // Entries with raw text print it unchanged, keeping the original spacing. Only entries
            // without raw text use BuildText.
            if (Text == null)
                return BuildText();
            return Text;
        }
    }

    /// <summary>
    /// Represents a variable
    /// </summary>
    internal class VariableLine : MakefileLine
    {
        public readonly AssignmentKind Operator;
        public readonly string VariableName = "";
        /// <summary>
        /// These spacing fields let BuildText reproduce the line around a changed value.
        /// </summary>
        private readonly string spaceBeforeOperator = "";
        private readonly string spaceAfterOperator = "";
        private readonly string trailingSpace = "";
        private string value = "";

        /// <summary>
        /// Splits content at the first '='. A ':', '?' or '+' just before it sets the operator and
        /// is left out of the name; otherwise the operator is recursive. '=' must lie past column
        /// 0, as IsVariableLine ensures in the document constructor. For example, "CFLAGS  += -O2 #
        /// opt" gives name CFLAGS, two spaces before "+=", value "-O2", one space on each side of
        /// the value and comment " opt".
        /// </summary>
        public VariableLine(string text, int startLine, int endLine)
            : base(text, startLine, endLine)
        {
            string line = content;
            int splitIndex = line.IndexOf('=');
            string name = null;
            if (splitIndex >= 0)
            {
                if (splitIndex > 0)
                {
                    bool found = false;
                    //Strip any special characters
                    foreach (KeyValuePair<char, AssignmentKind> so in AssignmentOperators)
                    {
                        if (line[splitIndex - 1] == so.Key)
                        {
                            name = line.Substring(0, splitIndex - 1);
                            Operator = so.Value;
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        Operator = AssignmentKind.Recursive;
                        name = line.Substring(0, splitIndex);
                    }
                }

                VariableName = name.Trim();
                if (name.Length > VariableName.Length)
                    spaceBeforeOperator = name.Substring(VariableName.Length);
                else
                    spaceBeforeOperator = "";

                string afterAssignment = line.Substring(splitIndex + 1);
                value = afterAssignment.Trim();
                // IndexOf on an empty value returns 0. A blank right-hand side therefore gets no
                // space after the operator, and all of its whitespace goes to trailingSpace.
                int valueIndex = afterAssignment.IndexOf(value);
                if (valueIndex != 0)
                    spaceAfterOperator = afterAssignment.Substring(0, valueIndex);
                else
                    spaceAfterOperator = "";

                if (valueIndex + value.Length < afterAssignment.Length)
                    trailingSpace = afterAssignment.Substring(valueIndex + value.Length);
                else
                    trailingSpace = "";
            }
        }

        /// <summary>
        /// Builds a line with no raw text, using one space on each side of the operator when the
        /// inputs carry none. For example, ("CC", "gcc", Simple) renders as "CC := gcc".
        /// </summary>
        public VariableLine(string name, string value, AssignmentKind assignment, int startLine, int endLine)
            : base(startLine, endLine)
        {
            VariableName = name.Trim();
            if (name.Length > VariableName.Length)
                spaceBeforeOperator = name.Substring(VariableName.Length);
            else
                spaceBeforeOperator = " ";

            this.value = value.Trim();
            int valueIndex = value.IndexOf(this.value);
            if (valueIndex != 0)
                spaceAfterOperator = value.Substring(0, valueIndex);
            else
                spaceAfterOperator = " ";

            if (valueIndex + this.value.Length < value.Length)
                trailingSpace = value.Substring(valueIndex + this.value.Length);
            else
                trailingSpace = "";

            Operator = assignment;
        }

        /// <summary>
        /// Like SetValueWords, clears the value for null or empty input and otherwise joins the
        /// items with single spaces.
        /// </summary>
        public void SetValueList(List<string> values)
        {
            if (values == null || values.Count == 0)
            {
                StartsWithText(null);
                return;
            }

            string s = string.Join(" ", values.ToArray());
            StartsWithText(s);
        }

        public void SetValueWords(string[] values)
        {
            if (values == null || values.Length == 0)
            {
                StartsWithText(null);
                return;
            }

            string s = string.Join(" ", values);
            StartsWithText(s);
        }

        /// <summary>
        /// Hides the base StartsWithText. It stores the trimmed value, with null becoming empty,
        /// and rebuilds Text, which re-splits indent and comment from the rebuilt line.
        /// </summary>
        public new void StartsWithText(string value)
        {
            if (value == null)
                value = "";
            this.value = value.Trim();
            Text = BuildText();
        }

        public List<string> GetValueList()
        {
            return new List<string>(GetValueWords());
        }

        public string[] GetValueWords()
        {
            if (string.IsNullOrEmpty(value))
                return new string[0];
            return value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string GetValue()
        {
            if (value == null)
                return null;
            return value;
        }

        protected override string BuildText()
        {
            return indent + VariableName + spaceBeforeOperator + GetAssignmentText(Operator) + spaceAfterOperator + value + trailingSpace + GetCommentText();
        }

        /// <summary>
        /// For example, "CC ?= gcc" passes because the step back over '?' leaves the name "CC". "a
        /// b = c" fails.
        /// </summary>
        public static bool IsVariableLine(string line)
        {
            if (string.IsNullOrEmpty(line))
                return false;
            int index = line.IndexOf("=");

            bool isSimpleOperator = false;
            if (index > 0)
            {
                //Strip any special characters
                foreach (var so in AssignmentOperators)
                {
                    if (line[index - 1] == so.Key)
                    {
                        index--;
                        break;
                    }
                }

                // isSimpleOperator is set when the name part holds an inner space, which rejects
                // the line.
                isSimpleOperator = (line.Substring(0, index).Trim().IndexOf(' ') >= 0);
            }
            //Makefile variable names cannot contain spaces
            if (index > 0 && line.Substring(0, index).Trim().Length > 0 && !isSimpleOperator && !line.TrimStart().StartsWith("$") && !line.TrimStart().StartsWith("\"") && !line.TrimStart().StartsWith("'"))
                //First char cannot be '$' because these are expansions
                return true;
            return false;
        }

        /// <summary>
        /// Only the single character just before '=' is compared against these keys.
        /// </summary>
        private static readonly Dictionary<char, AssignmentKind> AssignmentOperators = new Dictionary<char, AssignmentKind>()
        {
            {':', AssignmentKind.Simple},
            {'?', AssignmentKind.Conditional},
            {'+', AssignmentKind.Append},
        };
    }

    /// <summary>
    /// Rule. Can be target rule or implicit rule
    /// </summary>
    internal class RuleLine : MakefileLine
    {
        /// <summary>
        /// Target file
        /// </summary>
        public string Targets
        {
            get { return targetText; }
        }

        /// <summary>
        /// Filenames, target depends on
        /// </summary>
        public string Prerequisites
        {
            get { return prerequisiteText; }
        }

        protected string targetText = "";
        protected string prerequisiteText = "";

        /// <summary>
        /// Splits at the first colon of content, which no longer holds the comment. Both parts are
        /// left untrimmed so BuildText restores the spacing. For example, "all: main.o" gives "all"
        /// and " main.o".
        /// </summary>
        public RuleLine(string text, int startLine, int endLine)
            : base(text, startLine, endLine)
        {
            string line = content;
            int colonIndex = line.IndexOf(':');
            if (colonIndex >= 0)
            {
                targetText = line.Substring(0, colonIndex);
                if (colonIndex + 1 < line.Length)
                    prerequisiteText = line.Substring(colonIndex + 1);
            }
        }

        protected override string BuildText()
        {
            return indent + targetText + ":" + prerequisiteText + GetCommentText();
        }

        /// <summary>
        /// Checks whether the specified line may be rule declaration
        /// </summary>
        /// <param name="Line"></param>
        /// <returns></returns>
        public static bool IsRuleLine(string Line)
        {
            if (string.IsNullOrEmpty(Line))
                return false;

            // First char cannot be tab: line is read as command
            if (Line.StartsWith("\t"))
                return false;
            //Check if there is a colon, but not an assignment operator
            int colonPos = Line.IndexOf(':');
            // For example, "all: x" is a rule. "x := y" is not, because ':' is followed by '='. "a
            // = b:c" is not, because '=' comes first.
            int equalsPos = Line.IndexOf('=');
            if (equalsPos >= 0 && equalsPos < colonPos)
                return false;

            if (colonPos >= 0)
            {
                if (colonPos + 1 == Line.Length || Line[colonPos + 1] != '=')
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Command
    /// </summary>
    internal class RecipeLine : MakefileLine
    {
        public RecipeLine(string text, int startLine, int endLine)
            : base(text, startLine, endLine)
        {
        }

        /// <summary>
        /// Checks whether command starts with the recipe prefix
        /// </summary>
        /// <param name="command"></param>
        /// <param name="prefix"></param>
        /// <returns></returns>
        public static bool IsRecipeLine(string command, string prefix = "\t")
        {
            if (string.IsNullOrEmpty(command))
                return false;
            // Compares the untrimmed line, so the prefix must be its very first character.
            return command.StartsWith(prefix);
        }
    }

    /// <summary>
    /// Represents comment line
    /// </summary>
    internal class CommentLine : MakefileLine
    {
        public CommentLine(string text, int startLine, int endLine)
            : base(text, startLine, endLine)
        {
        }

        protected override string BuildText()
        {
            return indent + GetCommentText();
        }

        public static bool IsCommentLine(string line)
        {
            if (line == null)
                return false;
            // Empty and whitespace-only lines count too, so blank lines are stored as CommentLine
            // entries.
            if (line.Trim() == "")
                return true;
            return line.TrimStart().StartsWith(CommentPrefix);
        }
    }

    /// <summary>
    /// Directive
    /// </summary>
    internal class DirectiveLine : MakefileLine
    {
        protected DirectiveKind kind;
        private readonly string separator = "";
        private readonly string trailingSpace = "";
        protected string argument = "";

        public DirectiveLine(string text, int startLine, int endLine)
            : base(text, startLine, endLine)
        {
            // When several keywords are prefixes of content, the last one in enum order wins, and
            // no match leaves kind as None. The remainder is split so BuildText can rebuild it,
            // and a missing separator becomes one space.
            foreach (DirectiveKind dirType in Enum.GetValues(typeof(DirectiveKind)))
            {
                if (dirType != DirectiveKind.None)
                {
                    string name = GetDirectiveText(dirType);
                    if (content.StartsWith(name))
                    {
                        kind = dirType;
                        argument = content.Substring(name.Length);
                    }
                }
            }

            separator = SplitIndent(argument, out argument);
            if (string.IsNullOrEmpty(separator))
                separator = " ";
            trailingSpace = SplitTrailingSpace(argument, out argument);
            if (trailingSpace == null)
                trailingSpace = "";
        }

        /// <summary>
        /// Gets directive argument
        /// </summary>
        public string GetArgument()
        {
            return argument;
        }

        /// <summary>
        /// Gets a kind of directive
        /// </summary>
        public DirectiveKind GetDirective()
        {
            return kind;
        }

        protected override string BuildText()
        {
            return indent + GetDirectiveText(kind) + separator + argument + trailingSpace + GetCommentText();
        }

        public static bool IsDirectiveLine(string line)
        {
            DirectiveKind type;
            return TryParseDirective(line, out type);
        }

        /// <summary>
        /// Checks whether the specified line declares directive
        /// </summary>
        /// <param name="line"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        public static bool TryParseDirective(string line, out DirectiveKind type)
        {
            // Leading whitespace is ignored. For example, "endif # x" is EndIf. "ifdef" alone is
            // not a directive, because keywords that take an argument must be followed by a space.
            type = DirectiveKind.None;
            if (string.IsNullOrEmpty(line))
                return false;
            string s = line.TrimStart();
            foreach (DirectiveKind dirType in Enum.GetValues(typeof(DirectiveKind)))
            {
                if (dirType == DirectiveKind.None)
                    continue;

                if (DirectiveTakesArgument(dirType))
                {
                    if (!s.StartsWith(GetDirectiveText(dirType) + ' '))
                        continue;
                    else
                    {
                        type = dirType;
                        return true;
                    }
                }

                string typeName = GetDirectiveText(dirType);

                if (typeName.Length <= s.Length)
                {
                    string rest = s.Substring(typeName.Length).Trim();
                    if (s.StartsWith(typeName) && (rest == "" || rest.StartsWith(CommentPrefix)))
                    {
                        type = dirType;
                        return true;
                    }
                }
            }
            return false;
        }
    }

    internal class PlainLine : MakefileLine
    {
        public PlainLine(string text, int startLine, int endLine)
            : base(text, startLine, endLine)
        {
        }

        public static bool IsPlainLine(string line)
        {
            return true;
        }
    }

    public enum AssignmentKind
    {
        Recursive = 0,
        Append = 1,
        Conditional = 2,
        Simple = 3,
    }

    /// <summary>
    /// Defines kinds of directives
    /// </summary>
    public enum DirectiveKind
    {
        /// <summary>
        /// Both directive matchers skip None and try the keywords in the order declared here.
        /// </summary>
        None = 0,
        IfEqual = 1,
        IfNotEqual = 2,
        IfDefined = 3,
        IfNotDefined = 4,
        Else = 5,
        EndIf = 6,
        Undefine = 7,
        Define = 8,
        EndDef = 9,
        IncludeOptional = 10,
        SoftInclude = 11,
        Include = 12,
        Override = 13,
        Export = 14,
        Unexport = 15,
    }
}

public class CMakeVariableNames
{
    /// <summary>
    /// Public static fields, not constants, so any code can reassign these names at run time.
    /// </summary>
    public static string TargetNameVariable = "TARGETNAME";
    public static string BinaryDirVariable = "BINARYDIR";
}

public class InstallVariableNames
{
    public static string TargetVariable = "TARGET";
    public static string DestDirVariable = "DESTDIR";
}
