/*
 * Parses a makefile into a list of typed line entries, each remembering the physical line range it
 * came from. Callers can read, replace, append or insert variable assignments, then write the text
 * back with ToString. The constructor joins backslash-continued lines and classifies each logical
 * line in a fixed order, tracking whether a rule came last so that prefixed lines are taken as its
 * recipe. Each entry splits its text into indent, body and comment, so an edit rebuilds the line
 * while keeping the original spacing. Line numbers map to list positions through FindLineIndex,
 * and InsertLine renumbers later entries after each insertion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

public class MakefileDocument
{
    public readonly string FilePath;
    public int LastLine => (Lines == null || Lines.Count == 0) ? 0 : Lines[Lines.Count - 1].EndLine;

    /// <summary>
    /// Entries in file order, each covering StartLine through EndLine inclusive. A
    /// backslash-continued block is a single entry spanning several lines.
    /// </summary>
    internal List<MakefileLine> Lines = new List<MakefileLine>();

    /// <summary>
    /// The recipe prefix in force while parsing. It starts as a tab and is replaced whenever a
    /// .RECIPEPREFIX assignment is read.
    /// </summary>
    string currentRecipePrefix = "\t";

    public MakefileDocument(string _fileName)
    {
        FilePath = _fileName;
        try
        {
            var content = File.ReadAllLines(_fileName);
            // Set after a rule. Comment, directive and recipe lines leave it set; an assignment or
            // plain line clears it.
            bool lastWasAction = false;
            for (int i = 0; i < content.Length; i++)
            {
                string itemText;
                int curLineStart = i;
                i = MakefileLine.ReadContinuedLine(curLineStart, ref content, out itemText);

                // Blank lines and comments are tested first, then directives, so a line such as
                // 'ifeq (a,b)' is never read as an assignment or a rule.
                if (CommentLine.IsBlankOrComment(itemText))
                    Lines.Add(new CommentLine(itemText, curLineStart, i));
                else if (DirectiveLine.IsDirective(itemText))
                    Lines.Add(new DirectiveLine(itemText, curLineStart, i));
                else if (!(lastWasAction && RecipeLine.IsRecipeLine(itemText, currentRecipePrefix)) && VariableLine.IsAssignment(itemText))
                {
                    var
                    newItem = new VariableLine(itemText, curLineStart, i);
                    Lines.Add(newItem);
                    lastWasAction = false;

                    // Uses the first character of the value, so '.RECIPEPREFIX = >' makes '>' the
                    // prefix for the lines that follow. An empty value restores the tab.
                    if (newItem.Name == ".RECIPEPREFIX")
                    {
                        var prefix = newItem.GetValue().TrimStart();
                        currentRecipePrefix = prefix.Length > 0 ? prefix[0].ToString() : "\t";
                    }
                }
                else if (RuleLine.IsRuleLine(itemText))
                {
                    Lines.Add(new RuleLine(itemText, curLineStart, i));
                    lastWasAction = true;
                }
                else if (lastWasAction && RecipeLine.IsRecipeLine(itemText, currentRecipePrefix))
                    Lines.Add(new RecipeLine(itemText, curLineStart, i));
                else
                {
                    // Anything not matched above is kept verbatim and also ends a rule's recipe.
                    Lines.Add(new PlainLine(itemText, curLineStart, i));
                    lastWasAction = false;
                }
            }
        }
        catch
        {
            throw;
        }
    }

    /// <summary>
    /// Uses the given list object itself as Lines and does not read the file.
    /// </summary>
    public MakefileDocument(List<MakefileLine> _items, string _fileName)
    {
        Lines = _items;
        FilePath = _fileName;
    }

    /// <summary>
    /// Adds CRLF after each entry. Continued entries already contain their inner CRLFs, so the
    /// original physical lines come out again.
    /// </summary>
    public override string ToString()
    {
        string rv = "";
        foreach (var item in Lines)
            rv += item.ToString() + "\r\n";
        return rv;
    }

    protected int FindLineIndex(int startLine)
    {
        if (Lines.Count == 0)
            return 0;
        // Past the last covered line the result is the list count, which callers use as an exclusive
        // upper bound or as an append position.
        if (startLine > LastLine)
            return Lines.Count;
        else
        {
            for (int i = Math.Min(startLine, Lines.Count - 1); i >= 0; --i)
            {
                if (Lines[i].StartLine <= startLine && Lines[i].EndLine >= startLine)
                    return i;
            }
            return 0;
        }
    }

    /// <summary>
    /// Each output is null when its variable is absent. ASFLAGS falls back to AFLAGS and LDFLAGS to
    /// LFLAGS only when the first name is missing, not when its value is empty.
    /// </summary>
    public void GetBuildFlags(out string cFlags, out string asFlags, out string ldFlags)
    {
        cFlags = GetValue("CFLAGS");
        asFlags = GetValue("ASFLAGS");
        if (asFlags == null)
            asFlags = GetValue("AFLAGS");
        ldFlags = GetValue("LDFLAGS");
        if (ldFlags == null)
            ldFlags = GetValue("LFLAGS");
    }

    /// <summary>
    /// An existing definition has its value replaced through TryUpdateVariable and keeps its own
    /// operator. Only when none exists is a new '+=' line appended.
    /// </summary>
    public void AddVariable(string name, string value)
    {
        SetVariable(name, value, AssignmentOperator.Append);
    }

    /// <summary>
    /// A null array does nothing. Otherwise the values are joined, so {"-g","-O2"} becomes "-g
    /// -O2".
    /// </summary>
    protected void AddVariableValues(string name, string[] value, string separator = " ")
    {
        if (value == null)
            return;
        string valueString = String.Join(separator, value);
        AddVariable(name, valueString);
    }

    /// <summary>
    /// True only for the five exact macro references listed; spacing or case variants do not match.
    /// </summary>
    protected bool IsBuildTarget(string nm)
    {
        return nm == "$(BUILD_SHARED_LIBRARY)" || nm == "$(BUILD_STATIC_LIBRARY)" || nm == "$(PREBUILT_SHARED_LIBRARY)" || nm == "$(PREBUILT_STATIC_LIBRARY)" || nm == "$(BUILD_EXECUTABLE)";
    }

    /// <summary>
    /// Same path as SetVariable but always with ':=' for a new line. A null value leaves the
    /// document unchanged.
    /// </summary>
    protected void SetSimpleVariable(string name, string value)
    {
        if (value == null)
        {
            return;
        }

        if (TryUpdateVariable(name, value) == false)
        {
            this.InsertLine(new VariableLine(name, value, AssignmentOperator.Simple, 0, 0), this.Lines.Count == 0 ? 0 : LastLine + 1);
        }
    }

    /// <summary>
    /// Splits on the separator and drops empty pieces, so "a  b" gives {"a","b"}. A missing
    /// variable gives null, not an empty array.
    /// </summary>
    public string[] GetValues(string name, string separator = " ", int startLine = 0, int endLine = -1)
    {
        var rawValue = GetValue(name, startLine, endLine);
        if (rawValue == null)
            return null;
        return rawValue.Split(new string[] { separator }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>
    /// Returns the first assignment to name in list order within the range; later reassignments are
    /// not seen. endLine is exclusive, because the entry covering it is not searched. Names are
    /// compared exactly against the trimmed names stored in entries.
    /// </summary>
    public string GetValue(string name, int startLine = 0, int endLine = -1)
    {
        int searchFrom = 0;
        if (startLine > 0)
            searchFrom = FindLineIndex(startLine);
        int searchTo = Lines.Count;
        if (endLine >= 0)
            searchTo = FindLineIndex(endLine);

        for (int i = searchFrom; i < searchTo; i++)
        {
            MakefileLine currentItem = Lines[i];
            if (currentItem is VariableLine && (currentItem as VariableLine).Name == name)
                return (currentItem as VariableLine).GetValue();
        }

        return null;
    }

    /// <summary>
    /// Joins the values with the separator and replaces the first matching assignment. A null array
    /// returns false without searching.
    /// </summary>
    public bool UpdateValues(string variableName, string[] values, string separator = " ", int startLine = 0, int endLine = -1)
    {
        if (values == null)
            return false;
        string value = String.Join(separator, values);
        return TryUpdateVariable(variableName, value, startLine, endLine);
    }

    /// <summary>
    /// Uses the same range rules as GetValue. A null value is appended as empty, leaving the old
    /// value plus the delimiter.
    /// </summary>
    public bool AppendValue(string variableName, string value, int startLine = 0, int endLine = -1, string delimiter = " ")
    {
        if (value == null) value = "";
        int searchFrom = 0;
        if (startLine > 0)
            searchFrom = FindLineIndex(startLine);
        int searchTo = Lines.Count;
        if (endLine >= 0)
            searchTo = FindLineIndex(endLine);

        for (int i = searchFrom; i < searchTo; i++)
        {
            MakefileLine currentItem = Lines[i];
            if (currentItem is VariableLine && (currentItem as VariableLine).Name == variableName.Trim())
            {
                (currentItem as VariableLine).IsContinued((currentItem as VariableLine).GetValue() + delimiter + value);
                return true;
            }

        }
        return false;
    }

    /// <summary>
    /// Replaces the value of the first matching assignment in the range, keeping its operator,
    /// spacing and comment. Returns false when there is none, so callers can add a new line; null
    /// becomes an empty value.
    /// </summary>
    public bool TryUpdateVariable(string variableName, string value, int startLine = 0, int endLine = -1)
    {
        if (value == null) value = "";
        int searchFrom = 0;
        if (startLine > 0)
            searchFrom = FindLineIndex(startLine);
        int searchTo = Lines.Count;
        if (endLine >= 0)
            searchTo = FindLineIndex(endLine);

        for (int i = searchFrom; i < searchTo; i++)
        {
            MakefileLine currentItem = Lines[i];
            if (currentItem is VariableLine && (currentItem as VariableLine).Name == variableName.Trim())
            {
                (currentItem as VariableLine).IsContinued(value);
                return true;
            }

        }
        return false;
    }

    public void SetVariable(string name, string value, AssignmentOperator op)
    {
        // A null name or value leaves the document unchanged.
        if (value == null || name == null)
        {
            return;
        }

        if (TryUpdateVariable(name, value) == false)
        {
            this.InsertLine(new VariableLine(name, value, op, 0, 0), this.Lines.Count == 0 ? 0 : LastLine + 1);
        }
    }

    /// <summary>
    /// beforeLine is a physical line number converted to a list position. The new entry gets that
    /// single line, and every later entry moves down one line so the numbering stays contiguous.
    /// The item always counts as one line here, even if its text has several.
    /// </summary>
    protected void InsertLine(MakefileLine item, int beforeLine)
    {
        int insertPoint = FindLineIndex(beforeLine);

        if (insertPoint == 0 && Lines.Count == 0)
        {
            Lines.Insert(0, new CommentLine("# Generated by VisualGDB", 0, 0));
            insertPoint++;
            beforeLine++;
        }

        item.StartLine = beforeLine;
        item.EndLine = beforeLine;

        Lines.Insert(insertPoint, item);

        for (int i = insertPoint + 1; i < Lines.Count; i++)
        {
            Lines[i].StartLine += 1;
            Lines[i].EndLine += 1;
        }
    }

    /// <summary>
    /// LastLine+1 maps to Count, so the item is added after the last entry.
    /// </summary>
    protected void AppendLine(MakefileLine item)
    {
        this.InsertLine(item, LastLine + 1);
    }

    /// <summary>
    /// Walks backward from the entry at startLine and returns the start line of the nearest entry
    /// whose text begins with textToMatch, or -1. With the default 0 only the first entry is
    /// checked.
    /// </summary>
    public int FindLineNumber(string textToMatch, int startLine = 0)
    {
        int insertPoint = FindLineIndex(startLine);

        // Math.Min keeps the start inside the list when FindLineIndex returned Count. For an empty
        // list the start is -1, so the loop is skipped and -1 is returned.
        for (int i = Math.Min(insertPoint, Lines.Count - 1); i >= 0; i--)
        {
            if(Lines[i].ToString().StartsWith(textToMatch))
                return Lines[i].StartLine;
        }

        return -1;
    }

    /// <summary>
    /// The reverse of the operator detection in VariableLine, so Simple is written back as ':='.
    /// </summary>
    public static string GetOperatorSymbol(AssignmentOperator op)
    {
        switch(op)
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

    /// <summary>
    /// DirectiveLine matches these keywords with StartsWith. None maps to the empty string, which
    /// would prefix every line; that is why both directive scanners skip it.
    /// </summary>
    public static string GetDirectiveKeyword(DirectiveKind op)
    {
        switch(op)
        {
            case DirectiveKind.IfEq:
                return "ifeq";
            case DirectiveKind.IfNotEq:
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
            case DirectiveKind.OptionalInclude:
                return "-include";
            case DirectiveKind.SilentInclude:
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
    /// else, endif and endef stand alone. Every other keyword, including None, is expected to take
    /// arguments.
    /// </summary>
    public static bool HasDirectiveBody(DirectiveKind op)
    {
        switch(op)
        {
            case DirectiveKind.EndIf:
            case DirectiveKind.EndDef:
            case DirectiveKind.Else:
                return false;
            default:
                return true;
        }
    }

    /// <summary>
    /// Setting Text splits a line into Indent, Body and Comment. Subclasses parse Body further, and
    /// BuildText reassembles the parts after an edit.
    /// </summary>
    public abstract class MakefileLine
    {
        protected string _itemText;
        /// <summary>
        /// Body is the text between the indentation and the first unescaped '#'. Comment is the
        /// text after that '#', or null when there is none; an empty Comment means the line ends in
        /// a bare '#'.
        /// </summary>
        public string Body;
        public string Comment;
        public string Indent = "";
        public int StartLine;
        public int EndLine;
        public string Text
        {
            get
            {
                return _itemText;
            }
            set
            {
                // Null becomes empty. Indentation is removed before the comment is split, so Body
                // holds neither.
                _itemText = value != null ? value : "";
                Indent = GetLeadingWhitespace(_itemText, out Body);
                Comment = SplitComment(Body, out Body);
            }

        }

        public MakefileLine(string _itemText, int _firstLine, int _lastLine)
        {
            StartLine = _firstLine;
            EndLine = _lastLine;
            Text = _itemText;
        }

        /// <summary>
        /// Used for entries built from parts. Text stays null, so ToString falls back to BuildText
        /// until a value is set.
        /// </summary>
        public MakefileLine(int _firstLine, int _lastLine)
        {
            StartLine = _firstLine;
            EndLine = _lastLine;
        }

        public string GetLineAt(int line)
        {
            if (line < 0 || line < StartLine || line > EndLine || _itemText == null) return null;
            if (StartLine == EndLine) return _itemText;
            string[] parts = _itemText.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            if (line - StartLine >= parts.Length)
                return null;
            return parts[line - StartLine];
        }

        public bool StartsWithText(string text)
        {
            return ToString().StartsWith(text);
        }

        /// <summary>
        /// Generic rebuild: indent, body and comment. Subclasses that store parsed parts override
        /// it.
        /// </summary>
        protected virtual string BuildText()
        {
            return $"{Indent}{Body}{this.GetCommentSuffix()}";
        }

        /// <summary>
        /// '  x' returns '  ' with result 'x'. An all-whitespace text returns itself with an empty
        /// result. Null or empty returns '' and passes the text through.
        /// </summary>
        public static string GetLeadingWhitespace(string text, out string result)
        {
            string leadingWhiteSpace = "";
            result = text;
            if (string.IsNullOrEmpty(text))
                return leadingWhiteSpace;

            result = text.TrimStart();
            if (result.Length == 0) //Pure white space item - return the entire text
                leadingWhiteSpace = text;
            else if(result.Length < text.Length && text.IndexOf(result) >= 0)
                leadingWhiteSpace = text.Substring(0, text.Length - result.Length);
            return leadingWhiteSpace;
        }

        /// <summary>
        /// The trailing counterpart: 'x  ' returns '  ' with result 'x', with the same handling of
        /// all-whitespace and empty text.
        /// </summary>
        public static string GetTrailingWhitespace(string text, out string result)
        {
            string trailing = "";
            result = text;
            if (string.IsNullOrEmpty(text))
                return trailing;

            result = text.TrimEnd();
            if (result.Length == 0)
                trailing = text; //Pure white space item - return the entire text
            else if(result.Length < text.Length)
                trailing = text.Substring(result.Length);
            return trailing;
        }

        public static bool IsContinued(string text)
        {
            return false;
        }

        protected static bool EndsWithBackslash(string text)
        {
            return text.TrimEnd().EndsWith("\\");
        }
    
        /// <summary>
        /// Finds the whole continued block around startIndex in an editor buffer. It first walks up
        /// while the line above ends with a backslash to set firstLine, then walks down while the
        /// current line does, joining lines with CRLF. The caller's text is used for startIndex,
        /// and the last line is returned. Example: 'A = x' and 'y' ending in backslashes, then 'z',
        /// with startIndex 1, give firstLine 0, all three lines joined, and 2. The test is an exact
        /// EndsWith, so a space after the backslash ends the block.
        /// </summary>
        public static int JoinContinuedLines(int startIndex, ITextBuffer2 source, ref string completeItemText, out int firstLine)
        {
            int result = startIndex;
            firstLine = startIndex;
            int totalLines = source.LineCount;

            int currentLineLength;
            string currentLine = completeItemText;
            string originalText = completeItemText;

            bool wasBrokenIntoMultipleLines = false;
            while(firstLine - 1 >= 0 && source.Text(ZalmeZa.Editor.Coordinates.SourceRange.MakeSingleLine(firstLine - 1, 0, source.LineLength(firstLine - 1))).EndsWith("\\"))
            {
                wasBrokenIntoMultipleLines = true;
                firstLine--;
                currentLineLength = source.LineLength(firstLine);
                currentLine = source.Text(ZalmeZa.Editor.Coordinates.SourceRange.MakeSingleLine(firstLine, 0, currentLineLength));
            }
            if (wasBrokenIntoMultipleLines)
            {
                currentLineLength = source.LineLength(firstLine);
                currentLine = source.Text(ZalmeZa.Editor.Coordinates.SourceRange.MakeSingleLine(firstLine, 0, currentLineLength));
                result = firstLine;
            }

            while(result + 1 < totalLines && currentLine.EndsWith("\\"))
            {
                if(startIndex == result && startIndex == firstLine)
                    completeItemText = originalText;
                else if(startIndex == result)
                    completeItemText = completeItemText + "\r\n" + originalText;
                else if(firstLine == result)
                    completeItemText = currentLine;
                else
                    completeItemText = completeItemText + "\r\n" + currentLine;

                result++;
            
                currentLineLength = source.LineLength(result);
                currentLine = source.Text(ZalmeZa.Editor.Coordinates.SourceRange.MakeSingleLine(result, 0, currentLineLength));
            }

            // The loop stops before adding the final line, the one without a backslash, so that
            // line is added here.
            if(completeItemText.EndsWith("\\") && !currentLine.EndsWith("\\"))
                completeItemText = completeItemText + "\r\n" + currentLine;
        
            return result;
        }

        /// <summary>
        /// Joins the following lines with CRLF while each ends in a backslash and returns the index
        /// of the last one used. A final line that ends in a backslash simply ends the join.
        /// </summary>
        public static int ReadContinuedLine(int i, ref string []lines, out string completeItemText)
        {
            completeItemText = lines[i];
            int curLineEnd = i;
            while(i + 1 < lines.Length && lines[i].EndsWith("\\"))
            {
                i++;
                completeItemText += "\r\n" + lines[i];
                curLineEnd = i;
            }
            return curLineEnd;
        }

        /// <summary>
        /// Puts back the '#' that SplitComment removed. A null Comment adds nothing.
        /// </summary>
        protected string GetCommentSuffix()
        {
            if (Comment == null)
                return "";
            return "#" + Comment;
        }

        /// <summary>
        /// A '#' preceded by an odd number of backslashes is escaped, and the search moves to the
        /// next '#'. Example: 'a\#b#c' finds '#' at 2, counts one backslash, moves to the '#' at 4,
        /// counts none, and returns comment 'c' with result 'a\#b'. A '#' at index 0 skips the
        /// escape check and makes the whole text a comment. With no unescaped '#', the result is
        /// null and the text passes through.
        /// </summary>
        protected static string SplitComment(string text, out string result)
        {
            string comment = null;
            int commentIndex = text.IndexOf("#");
            if (commentIndex > 0)
            {
                int position = commentIndex;
                while (position >= 0 && position < text.Length)
                {
                    int numBackslashes = 0;
                    for (; position > 0 && text[position - 1] == '\\'; position--)
                        numBackslashes++;
                    if (numBackslashes % 2 == 0) //The # is not escaped
                        break;
                    commentIndex = position = text.IndexOf("#", commentIndex + 1);
                }
            }
            if (commentIndex >= 0)
            {
                result = text.Substring(0, commentIndex);
                if(commentIndex + 1 < text.Length)
                    comment = text.Substring(commentIndex + 1);
                else
                    comment = "";
            }
            else
                result = text;
            return comment;
        }

        /// <summary>
        /// Text is null only for entries built by the parts constructor and not yet edited; in that
        /// case the text is rebuilt.
        /// </summary>
        public override string ToString()
        {
            if (Text == null)
                return BuildText();
            return Text;
        }
    }

    /// <summary>
    /// An assignment stored as indent, name, spacing, operator, spacing, value, trailing space and
    /// comment, so an edited value is written back in the original layout.
    /// </summary>
    internal class VariableLine : MakefileLine
    {
        public readonly AssignmentOperator Operator;
        public readonly string Name = "";
        readonly private string spaceBetweenNameAndEquals = "";
        readonly private string spaceBetweenEqualsAndValue = "";
        readonly private string spaceAfterItemText = "";
        private string cachedValue = "";
        /// <summary>
        /// 'CC ?= gcc' gives Name 'CC', a space before the operator, Conditional, a space after it,
        /// and value 'gcc'.
        /// </summary>
        public VariableLine(string text, int firstLine, int lastLine) : base(text, firstLine, lastLine)
        {
            string noCommentText = Body;
            int equalsStart = noCommentText.IndexOf('=');
            string noWhitespaceName = null;
            if (equalsStart >= 0)
            {
                string noWhitespaceValue;
                int valueStartIndex;

                if (equalsStart > 0)
                {
                    bool foundMatchingOp = false;
                    // The character just before '=' selects the operator. If it is none of ':',
                    // '?' or '+', the operator is plain '=' (Recursive) and the name runs up to
                    // '='.
                    foreach (var knownOp in opMap)
                    {
                        if (noCommentText[equalsStart - 1] == knownOp.Key)
                        {
                            noWhitespaceName = noCommentText.Substring(0, equalsStart - 1);
                            Operator = knownOp.Value;
                            foundMatchingOp = true;
                            break;
                        }
                    }

                    if (!foundMatchingOp)
                    {
                        Operator = AssignmentOperator.Recursive;
                        noWhitespaceName = noCommentText.Substring(0, equalsStart);
                    }
                }

                this.Name = noWhitespaceName.Trim();
                if (noWhitespaceName.Length > this.Name.Length)
                {
                    spaceBetweenNameAndEquals = noWhitespaceName.Substring(this.Name.Length);
                }
                else spaceBetweenNameAndEquals = "";

                // Continuation breaks, with the spaces and tabs around them, collapse to one
                // space, so 'x' plus backslash, CRLF and '  y' becomes 'x y'. An edited value is
                // therefore written back on one line.
                noWhitespaceValue = Regex.Replace(noCommentText.Substring(equalsStart + 1), @"[ \t]*\\\r\n[ \t]*", " ");
                this.cachedValue = noWhitespaceValue.Trim();
                // Locating the trimmed value recovers the whitespace on each side of it, which
                // BuildText writes back unchanged.
                valueStartIndex = noWhitespaceValue.IndexOf(this.cachedValue);
                if (valueStartIndex != 0)
                {
                    spaceBetweenEqualsAndValue = noWhitespaceValue.Substring(0, valueStartIndex);
                }
                else spaceBetweenEqualsAndValue = "";

                if (valueStartIndex + this.cachedValue.Length < noWhitespaceValue.Length)
                {
                    this.spaceAfterItemText = noWhitespaceValue.Substring(valueStartIndex + this.cachedValue.Length);
                }
                else this.spaceAfterItemText = "";
            }
        }

        /// <summary>
        /// Built from parts with no indent or comment. Missing spacing defaults to single spaces,
        /// so ("CFLAGS", "-O2", Append) renders as 'CFLAGS += -O2'.
        /// </summary>
        public VariableLine(string name, string value, AssignmentOperator op, int firstLine, int lastLine) : base(firstLine, lastLine)
        {
            string noCommentText = name;
            this.Name = noCommentText.Trim();
            if (noCommentText.Length > this.Name.Length)
                spaceBetweenNameAndEquals = noCommentText.Substring(this.Name.Length);
            else spaceBetweenNameAndEquals = " ";

            var noWhitespaceValue = value;
            this.cachedValue = noWhitespaceValue.Trim();
            int valueStartIndex = noWhitespaceValue.IndexOf(this.cachedValue);
            if (valueStartIndex != 0)
                spaceBetweenEqualsAndValue = noWhitespaceValue.Substring(0, valueStartIndex);
            else spaceBetweenEqualsAndValue = " ";

            if (valueStartIndex + this.cachedValue.Length < noWhitespaceValue.Length)
                this.spaceAfterItemText = noWhitespaceValue.Substring(valueStartIndex + this.cachedValue.Length);
            else
                this.spaceAfterItemText = "";

            this.Operator = op;
        }

        /// <summary>
        /// A null or empty list clears the value; otherwise the items are joined with single
        /// spaces.
        /// </summary>
        public void SetValueFromList(List<string> tokens)
        {
            if (tokens == null || tokens.Count == 0)
            {
                this.IsContinued(null);
                return;
            }
            string str = String.Join(" ", tokens.ToArray());
            this.IsContinued(str);
        }

        /// <summary>
        /// Behaves the same as SetValueFromList, for arrays.
        /// </summary>
        public void SetValueFromArray(string[] tokens)
        {
            if (tokens == null || tokens.Length == 0)
            {
                this.IsContinued(null);
                return;
            }

            string str = String.Join(" ", tokens);
            this.IsContinued(str);
        }

        /// <summary>
        /// Stores the trimmed value and regenerates Text through BuildText. The Text setter then
        /// re-derives Indent, Body and Comment from the rebuilt string, while name, operator and
        /// spacing are kept.
        /// </summary>
        public new void IsContinued(string value)
        {
            if (value == null)
                value = "";
            this.cachedValue = value.Trim();
            this.Text = this.BuildText();
        }

        public List<string> GetValueList()
        {
            return new List<string>(GetValueWords());
        }

        /// <summary>
        /// Splits on spaces only, dropping empty pieces. An empty value gives an empty array.
        /// </summary>
        public string[] GetValueWords()
        {
            if (string.IsNullOrEmpty(cachedValue))
                return new string[0];
            return cachedValue.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public string GetValue()
        {
            if (this.cachedValue == null)
                return null;
            return this.cachedValue;
        }

        protected override string BuildText()
        {
            return this.Indent + Name + spaceBetweenNameAndEquals + GetOperatorSymbol(Operator) + spaceBetweenEqualsAndValue + cachedValue + spaceAfterItemText + this.GetCommentSuffix();
        }

        /// <summary>
        /// 'CC := gcc' finds '=' at 4 and steps back over ':' to 3. The name part 'CC' has no
        /// space, so it counts as an assignment.
        /// </summary>
        public static bool IsAssignment(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            int equalsIndex = text.IndexOf("=");
            bool isUnknownEqualityType = false;
            if (equalsIndex > 0)
            {
                foreach (var potentialOp in opMap)
                {
                    if (text[equalsIndex - 1] == potentialOp.Key)
                    {
                        equalsIndex--;
                        break;
                    }
                }

                // A space inside the name part means the '=' belongs to something else. For
                // example, 'all: x=1' is rejected here and later read as a rule.
                isUnknownEqualityType = text.Substring(0, equalsIndex).Trim().IndexOf(" ") >= 0;
            }

            // Lines starting with '$' or a quote are excluded, so '$(NAME)=1' is not treated as an
            // assignment.
            if (equalsIndex > 0 && !isUnknownEqualityType && !text.TrimStart().StartsWith("$") && !text.TrimStart().StartsWith("\"") && !text.TrimStart().StartsWith("'"))
                return true;
            return false;
        }

        /// <summary>
        /// Maps the character before '=' to its operator. Plain '=' is the fallback and has no
        /// entry.
        /// </summary>
        static readonly Dictionary<char, AssignmentOperator> opMap = new Dictionary<char, AssignmentOperator>() { { ':', AssignmentOperator.Simple }, { '?', AssignmentOperator.Conditional }, { '+', AssignmentOperator.Append } };
    }

    /// <summary>
    /// A 'targets: prerequisites' line, split at its first colon.
    /// </summary>
    internal class RuleLine : MakefileLine
    {
        /// <summary>
        /// This hides the base Text. Through a RuleLine reference it returns only the target part,
        /// while ToString and MakefileLine references still see the full line.
        /// </summary>
        public new string Text
        {
            get
            {
                return TargetText;
            }
        }

        public string Prerequisites
        {
            get
            {
                return PrerequisiteText;
            }
        }

        protected string TargetText = "";
        protected string PrerequisiteText = "";

        /// <summary>
        /// 'all: main.o' gives target 'all' and prerequisites ' main.o'. The leading space is kept,
        /// so BuildText reproduces the line.
        /// </summary>
        public RuleLine(string text, int firstLine, int lastLine) : base(text, firstLine, lastLine)
        {
            string noCommentText = Body;
            int targetEnd = noCommentText.IndexOf(':');
            if (targetEnd >= 0)
            {
                TargetText = noCommentText.Substring(0, targetEnd);
                if (targetEnd + 1 < noCommentText.Length)
                    PrerequisiteText = noCommentText.Substring(targetEnd + 1);
            }
        }

        protected override string BuildText()
        {
            return Indent + TargetText + ":" + PrerequisiteText + this.GetCommentSuffix();
        }

        /// <summary>
        /// 'all: main.o' is a rule. A tab-led line, a line whose '=' comes before its first colon,
        /// and 'X := 1' are not.
        /// </summary>
        public static bool IsRuleLine(string text)
        {
            if (string.IsNullOrEmpty(text))
                return false;
            if (text.StartsWith("\t"))
                return false;
            int targetEnd = text.IndexOf(':');
            int equalsStart = text.IndexOf('=');
            if (equalsStart >= 0 && equalsStart < targetEnd)
                return false;
            if (targetEnd >= 0)
            {
                if (targetEnd + 1 == text.Length || text[targetEnd + 1] != '=')
                    return true;
            }
            return false;
        }
    }

    internal class RecipeLine : MakefileLine
    {
        public RecipeLine(string text, int firstLine, int lastLine) : base(text, firstLine, lastLine)
        {
        }
        /// <summary>
        /// Only the line's first characters are compared with the prefix; the prefix defaults to a
        /// tab.
        /// </summary>
        public static bool IsRecipeLine(string text, string prefix = "\t")
        {
            if (string.IsNullOrEmpty(text))
                return false;
            return text.StartsWith(prefix);
        }
    }

    internal class CommentLine : MakefileLine
    {
        public CommentLine(string text, int firstLine, int lastLine) : base(text, firstLine, lastLine)
        {
        }

        protected override string BuildText()
        {
            return Indent + this.GetCommentSuffix();
        }

        /// <summary>
        /// Null is false. A line with only whitespace counts as blank, and a line whose first
        /// non-space character is '#' counts as a comment.
        /// </summary>
        public static bool IsBlankOrComment(string text)
        {
            if (text == null)
                return false;
            if (text.Trim() == "")
                return true;
            return text.TrimStart().StartsWith("#");
        }
    }

    /// <summary>
    /// Keeps the keyword, the whitespace after it, the arguments and trailing whitespace
    /// separately, so the line can be rebuilt with its spacing.
    /// </summary>
    internal class DirectiveLine : MakefileLine
    {
        protected DirectiveKind Directive;
        readonly string noWhitespaceSeparator = "";
        readonly string spaceAfterItemText = "";
        protected string Arguments = "";
        public DirectiveLine(string text, int firstLine, int lastLine) : base(text, firstLine, lastLine)
        {
            // Every keyword that Body starts with is tried, and a later match in enum order
            // replaces an earlier one.
            foreach(DirectiveKind op in Enum.GetValues(typeof(DirectiveKind)))
            {
                if (op == DirectiveKind.None)
                    continue;
                var opText = GetDirectiveKeyword(op);
                if(this.Body.StartsWith(opText))
                {
                    this.Directive = op;
                    Arguments = this.Body.Substring(opText.Length);
                }
            }

            // Whitespace between the keyword and its arguments is kept; when there is none, one
            // space is used for rebuilding.
            noWhitespaceSeparator = MakefileLine.GetLeadingWhitespace(this.Arguments, out this.Arguments);
            if(string.IsNullOrEmpty(noWhitespaceSeparator))
                noWhitespaceSeparator = " ";
            // Trailing whitespace before any comment is stored apart from the arguments, so
            // GetArguments returns them trimmed.
            this.spaceAfterItemText = MakefileLine.GetTrailingWhitespace(this.Arguments, out this.Arguments);
            if (this.spaceAfterItemText == null) this.spaceAfterItemText = "";
        }

        public string GetArguments()
        {
            return this.Arguments;
        }

        public DirectiveKind GetDirective()
        {
            return Directive;
        }

        protected override string BuildText()
        {
            return this.Indent + GetDirectiveKeyword(Directive) + noWhitespaceSeparator + this.Arguments + this.spaceAfterItemText + this.GetCommentSuffix();
        }

        public static bool IsDirective(string text)
        {
            DirectiveKind op;
            return TryParseDirective(text, out op);
        }

        /// <summary>
        /// Returns the first kind in enum order that matches the text with its indentation removed.
        /// </summary>
        public static bool TryParseDirective(string text, out DirectiveKind op)
        {
            op = DirectiveKind.None;
            if (string.IsNullOrEmpty(text))
                return false;

            var adjustedText = text.TrimStart();

            foreach(DirectiveKind curOp in Enum.GetValues(typeof(DirectiveKind)))
            {
                if (curOp == DirectiveKind.None)
                    continue;
                if (HasDirectiveBody(curOp))
                {
                    // Keywords that take arguments need exactly a space after them, so 'ifeq(a,b)'
                    // or a tab after the keyword is not recognised.
                    if (!adjustedText.StartsWith(GetDirectiveKeyword(curOp) + " "))
                        continue;
                    else
                    {
                        op = curOp;
                        return true;
                    }
                }
                else
                {
                    var opText = GetDirectiveKeyword(curOp);
                    // Skips keywords longer than the text, so Substring stays in range.
                    if (opText.Length > adjustedText.Length)
                        continue;
                    var endOfText = adjustedText.Substring(opText.Length).Trim();
                    if(adjustedText.StartsWith(opText))
                    {
                        // else, endif and endef match only when nothing or a comment follows.
                        // 'else ifeq (a,b)' is therefore not recognised.
                        if (endOfText == "" || endOfText.StartsWith("#"))
                        {
                            op = curOp;
                            return true;
                        }
                    }
                }
            }
            return false;
        }
    }

    internal class PlainLine : MakefileLine
    {
        public PlainLine(string text, int firstLine, int lastLine) : base(text, firstLine, lastLine)
        {
        }
        public static bool IsPlainLine(string text)
        {
            return true;
        }
    }

    public enum DirectiveKind
    {
        None,
        IfEq,
        IfNotEq,
        IfDef,
        IfNdef,
        Else,
        EndIf,
        Undefine,
        Define,
        EndDef,
        OptionalInclude,
        SilentInclude,
        Include,
        Override,
        Export,
        Unexport
    };

    public enum AssignmentOperator
    {
        Recursive,
        Append,
        Conditional,
        Simple
    };
}
