using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CppEngine.Statements
{
    /// <summary>
    /// Collects the whitespace changes that formatting makes between the tokens of a text, and
    /// applies them. Each change replaces the gap before one token. A gap holding a comment or a
    /// skipped directive is only changed after its last line break, so nothing but whitespace is
    /// ever removed.
    /// </summary>
    public class EditBuffer
    {
        public readonly Dialect Dialect;

        readonly string _Text;
        readonly string _IndentString;
        readonly string _NewLine;
        readonly List<int> _Starts = new List<int>();
        readonly List<int> _Ends = new List<int>();
        readonly Dictionary<int, int> _IndexByStart = new Dictionary<int, int>();
        readonly SortedDictionary<int, string> _Gaps = new SortedDictionary<int, string>();
        readonly HashSet<int> _LineBreaks = new HashSet<int>();

        /// <summary>
        /// The tokens must come from lines split out of text (their lines carry their offsets in
        /// it), in order. indentString is one level of indentation.
        /// </summary>
        public EditBuffer(string text, IEnumerable<LexerExtensions.TokenInfo> tokens, Dialect dialect, string indentString)
        {
            _Text = text;
            Dialect = dialect;
            _IndentString = indentString;
            _NewLine = text.Contains("\r\n") ? "\r\n" : "\n";
            foreach (var token in tokens)
            {
                int start = GetOffset(token);
                if (start < 0 || _IndexByStart.ContainsKey(start))
                    continue;
                _IndexByStart[start] = _Starts.Count;
                _Starts.Add(start);
                _Ends.Add(start + token.Token.Length);
            }
        }

        static int GetOffset(LexerExtensions.TokenInfo token)
        {
            var line = token.Line as LexerExtensions.LineTextFragment;
            if (line == null || !token.HasText)
                return -1;
            return line.LineNumber + token.Token.Start;
        }

        int IndexOf(LexerExtensions.TokenInfo token)
        {
            int offset = GetOffset(token), index;
            if (offset < 0 || !_IndexByStart.TryGetValue(offset, out index))
                return -1;
            return index;
        }

        int GapStart(int index)
        {
            return index == 0 ? 0 : _Ends[index - 1];
        }

        string GetGap(int index)
        {
            string gap;
            if (_Gaps.TryGetValue(index, out gap))
                return gap;
            int start = GapStart(index);
            return _Text.Substring(start, _Starts[index] - start);
        }

        static bool IsBlank(string text)
        {
            return text.All(c => c == ' ' || c == '\t' || c == '\r' || c == '\n');
        }

        string Indent(int level)
        {
            var result = new StringBuilder();
            for (int i = 0; i < level; i++)
                result.Append(_IndentString);
            return result.ToString();
        }

        /// <summary>
        /// The whitespace before the token becomes the given text, which joins the token to the
        /// previous line when it began its own line. A line break that formatting has placed
        /// before the token stays.
        /// </summary>
        public void MoveToWhitespace(LexerExtensions.TokenInfo token, string whitespace)
        {
            int index = IndexOf(token);
            if (index < 0 || _LineBreaks.Contains(index))
                return;
            string gap = GetGap(index);
            if (IsBlank(gap))
            {
                _Gaps[index] = whitespace;
                return;
            }
            // A comment or directive stays where it is; only the spaces between it and the
            // token on the same line are replaced.
            string kept = gap.TrimEnd(' ', '\t');
            if (!kept.EndsWith("\n"))
                _Gaps[index] = kept + whitespace;
        }

        /// <summary>
        /// Sets the whitespace between the token and the one after it, when both are on one line.
        /// </summary>
        public void MoveToWhitespaceAfter(LexerExtensions.TokenInfo token, string whitespace)
        {
            int index = IndexOf(token);
            if (index < 0 || index + 1 >= _Starts.Count || GetGap(index + 1).Contains("\n"))
                return;
            _Gaps[index + 1] = whitespace;
        }

        /// <summary>
        /// Starts a new line before the token, at the given indentation level. Empty lines before
        /// the token are kept.
        /// </summary>
        public void MoveToNewLine(LexerExtensions.TokenInfo token, int indentation)
        {
            int index = IndexOf(token);
            if (index < 0)
                return;
            _LineBreaks.Add(index);
            string gap = GetGap(index);
            if (index == 0 && IsBlank(gap))
            {
                _Gaps[index] = gap.Substring(0, gap.LastIndexOf('\n') + 1) + Indent(indentation);
                return;
            }
            string kept = IsBlank(gap) ? gap.Substring(0, gap.LastIndexOf('\n') + 1) : gap.TrimEnd(' ', '\t');
            if (!kept.EndsWith("\n"))
                kept = kept.TrimEnd(' ', '\t') + _NewLine;
            _Gaps[index] = kept + Indent(indentation);
        }

        /// <summary>
        /// Re-indents a token that begins its line; a level of 0 or less puts it at column zero.
        /// A token that does not begin its line stays where it is.
        /// </summary>
        public void MoveToLineStart(LexerExtensions.TokenInfo token, int indentation)
        {
            int index = IndexOf(token);
            if (index < 0)
                return;
            string gap = GetGap(index);
            int lineBreak = gap.LastIndexOf('\n');
            if (lineBreak < 0 && index != 0)
                return;
            if (!IsBlank(gap.Substring(lineBreak + 1)))
                return;
            _Gaps[index] = gap.Substring(0, lineBreak + 1) + Indent(indentation);
        }

        /// <summary>
        /// The text of the token before the given one, or null for the first token.
        /// </summary>
        public string GetPreviousTokenText(LexerExtensions.TokenInfo token)
        {
            int index = IndexOf(token);
            if (index <= 0)
                return null;
            return _Text.Substring(_Starts[index - 1], _Ends[index - 1] - _Starts[index - 1]);
        }

        /// <summary>
        /// The text with all changes made so far.
        /// </summary>
        public string Apply()
        {
            var result = new StringBuilder();
            int position = 0;
            foreach (var gap in _Gaps)
            {
                result.Append(_Text, position, GapStart(gap.Key) - position);
                result.Append(gap.Value);
                position = _Starts[gap.Key];
            }
            result.Append(_Text, position, _Text.Length - position);
            return result.ToString();
        }
    }
}
