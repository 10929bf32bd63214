using System.Collections.Generic;
using System.Globalization;
using System.Text;

/// <summary>
/// String helpers for the text that GDB and the tools exchange.
/// </summary>
public static class KeyValueSplitter
{
    /// <summary>
    /// How FormatCount words the noun.
    /// </summary>
    public enum LocalizationKey
    {
        /// <summary>
        /// The noun in the plural unless the count is 1.
        /// </summary>
        Plural,
    }

    /// <summary>
    /// Replaces each {name} and {name:format} of the template (formatSeparator in place of ':')
    /// with what resolve gives for the name and format (null without one). A separator doubled, as
    /// in a C++ scope "a::b", belongs to the name. Text outside braces stays as it is, as does an
    /// unclosed '{'.
    /// </summary>
    public static string ExpandPlaceholders(string template, System.Func<string, string, string> resolve, char formatSeparator)
    {
        StringBuilder result = new StringBuilder();
        int pos = 0;
        while (pos < template.Length)
        {
            int start = template.IndexOf('{', pos);
            int end = start < 0 ? -1 : template.IndexOf('}', start + 1);
            if (end < 0)
            {
                result.Append(template, pos, template.Length - pos);
                break;
            }
            result.Append(template, pos, start - pos);
            string body = template.Substring(start + 1, end - start - 1);
            string format = null;
            int sep = body.LastIndexOf(formatSeparator);
            if (sep > 0 && body[sep - 1] != formatSeparator)
            {
                format = body.Substring(sep + 1);
                body = body.Substring(0, sep);
            }
            result.Append(resolve(body, format));
            pos = end + 1;
        }
        return result.ToString();
    }

    /// <summary>
    /// The count with its noun ("1 event", "3 events").
    /// </summary>
    public static string FormatCount(int count, string noun, LocalizationKey key)
    {
        return MeldeTia.Tools.DataExtensions.Pluralize(count, noun);
    }

    /// <summary>
    /// Turns a C string literal as GDB/MI prints it ("text\n" with its quotes) into its text. Text
    /// that does not start with a quote is returned unchanged; a missing closing quote ends the
    /// text at the end of the input.
    /// </summary>
    public static string Unescape(string text)
    {
        if (text == null || text.Length == 0 || text[0] != '"')
            return text;

        StringBuilder result = new StringBuilder(text.Length);
        for (int i = 1; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '"')
                break;
            if (c != '\\' || i + 1 >= text.Length)
            {
                result.Append(c);
                continue;
            }

            c = text[++i];
            switch (c)
            {
                case 'n': result.Append('\n'); break;
                case 't': result.Append('\t'); break;
                case 'r': result.Append('\r'); break;
                case 'a': result.Append('\a'); break;
                case 'b': result.Append('\b'); break;
                case 'f': result.Append('\f'); break;
                case 'v': result.Append('\v'); break;
                case 'e': result.Append('\x1b'); break;
                default:
                    if (c >= '0' && c <= '7')
                    {
                        // Up to three octal digits give one byte value.
                        int value = 0, digits = 0;
                        while (digits < 3 && i < text.Length && text[i] >= '0' && text[i] <= '7')
                        {
                            value = value * 8 + (text[i] - '0');
                            i++;
                            digits++;
                        }
                        i--;
                        result.Append((char)value);
                    }
                    else
                        result.Append(c);
                    break;
            }
        }
        return result.ToString();
    }

    /// <summary>
    /// The longest start that all the strings share; empty when there are none.
    /// </summary>
    public static string GetCommonPrefix(System.Collections.Generic.IEnumerable<string> strings, bool ignoreCase)
    {
        string prefix = null;
        foreach (var s in strings)
        {
            if (prefix == null)
            {
                prefix = s ?? "";
                continue;
            }
            int len = 0;
            int max = System.Math.Min(prefix.Length, s?.Length ?? 0);
            while (len < max && (ignoreCase ? char.ToUpperInvariant(prefix[len]) == char.ToUpperInvariant(s[len]) : prefix[len] == s[len]))
                len++;
            prefix = prefix.Substring(0, len);
            if (len == 0)
                break;
        }
        return prefix ?? "";
    }

    /// <summary>
    /// The part of the text before the first separator; defaultValue when there is no separator.
    /// </summary>
    public static string GetPrefix(string text, char separator, string defaultValue)
    {
        int index = text == null ? -1 : text.IndexOf(separator);
        return index == -1 ? defaultValue : text.Substring(0, index);
    }

    /// <summary>
    /// The part of the text before the last separator; defaultValue when there is no separator.
    /// </summary>
    public static string SubstringBeforeLast(string text, char separator, string defaultValue)
    {
        int index = text == null ? -1 : text.LastIndexOf(separator);
        return index == -1 ? defaultValue : text.Substring(0, index);
    }

    /// <summary>
    /// The part of the text after the last separator; defaultValue when there is no separator.
    /// </summary>
    public static string AfterLast(string text, char separator, string defaultValue)
    {
        int index = text == null ? -1 : text.LastIndexOf(separator);
        return index == -1 ? defaultValue : text.Substring(index + 1);
    }

    /// <summary>
    /// The part of the text after the first separator ("KEY=value" gives value; "signal SIGINT"
    /// gives SIGINT); defaultValue when there is no separator.
    /// </summary>
    public static string ExtractValue(string text, char separator, string defaultValue)
    {
        int index = text == null ? -1 : text.IndexOf(separator);
        return index == -1 ? defaultValue : text.Substring(index + 1);
    }

    /// <summary>
    /// The spaces and tabs that start the line ("" when there are none).
    /// </summary>
    public static string GetLeadingWhitespace(string line)
    {
        int length = 0;
        while (length < line.Length && (line[length] == ' ' || line[length] == '\t'))
            length++;
        return line.Substring(0, length);
    }

    /// <summary>
    /// The text in double quotes when it holds white space, so that it stays one argument of a
    /// command line; otherwise the text as it is.
    /// </summary>
    public static string QuoteIfNeeded(string text)
    {
        if (text != null && text.IndexOfAny(new[] { ' ', '\t' }) != -1)
            return "\"" + text + "\"";
        return text;
    }

    /// <summary>
    /// Splits a command line into its arguments at whitespace outside double quotes. Each
    /// argument keeps its quotes and backslashes as written; UnescapeArgument removes them.
    /// </summary>
    public static System.Collections.Generic.List<string> SplitArguments(string commandLine)
    {
        var result = new System.Collections.Generic.List<string>();
        if (commandLine == null)
            return result;
        var current = new StringBuilder();
        bool inQuotes = false, inArgument = false;
        for (int i = 0; i < commandLine.Length; i++)
        {
            char c = commandLine[i];
            if (char.IsWhiteSpace(c) && !inQuotes)
            {
                if (inArgument)
                    result.Add(current.ToString());
                current.Clear();
                inArgument = false;
                continue;
            }
            inArgument = true;
            if (c == '\\' && i + 1 < commandLine.Length && commandLine[i + 1] == '"')
            {
                current.Append(c).Append('"');
                i++;
                continue;
            }
            if (c == '"')
                inQuotes = !inQuotes;
            current.Append(c);
        }
        if (inArgument)
            result.Add(current.ToString());
        return result;
    }

    /// <summary>
    /// One argument of a command line typed in a terminal: where it starts and ends in the line
    /// (end exclusive) and its text as written, quotes and escapes included.
    /// </summary>
    public struct CommandChunk
    {
        public readonly int index;
        public readonly int end;
        public readonly string parsedToken;

        public CommandChunk(int index, int end, string parsedToken)
        {
            this.index = index;
            this.end = end;
            this.parsedToken = parsedToken;
        }
    }

    /// <summary>
    /// Splits a terminal command line into its arguments at white space outside double quotes.
    /// Where the shell takes backslash escapes (supportsEscapedSlashes), a backslash keeps the
    /// next character in the argument ("a\ b" is one argument).
    /// </summary>
    public static System.Collections.Generic.List<CommandChunk> ParseCommandLine(string line, bool supportsEscapedSlashes)
    {
        var result = new System.Collections.Generic.List<CommandChunk>();
        int start = -1;
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];
            if (start == -1)
            {
                if (char.IsWhiteSpace(c))
                    continue;
                start = i;
            }
            if (c == '\\' && supportsEscapedSlashes && i + 1 < line.Length)
                i++;
            else if (c == '"')
                inQuotes = !inQuotes;
            else if (char.IsWhiteSpace(c) && !inQuotes)
            {
                result.Add(new CommandChunk(start, i, line.Substring(start, i - start)));
                start = -1;
            }
        }
        if (start != -1)
            result.Add(new CommandChunk(start, line.Length, line.Substring(start)));
        return result;
    }

    /// <summary>
    /// Turns one argument as SplitArguments gives it into its value: quotes are dropped and \"
    /// becomes a quote ("a b" gives a b; x=\"1\" gives x="1").
    /// </summary>
    public static string UnescapeArgument(string argument)
    {
        if (argument == null)
            return null;
        var result = new StringBuilder(argument.Length);
        for (int i = 0; i < argument.Length; i++)
        {
            char c = argument[i];
            if (c == '\\' && i + 1 < argument.Length && argument[i + 1] == '"')
            {
                result.Append('"');
                i++;
            }
            else if (c != '"')
                result.Append(c);
        }
        return result.ToString();
    }

    /// <summary>
    /// Gives a byte count in the largest unit (K, M, G, T) that keeps it at 1 or more, such as
    /// "1.5M" or, with the unit, "1.5 MB". Counts below 1024 are written in full.
    /// </summary>
    public static string FormatSize(long size, bool withUnit)
    {
        string[] prefixes = { "", "K", "M", "G", "T" };
        double value = size;
        int index = 0;
        while (System.Math.Abs(value) >= 1024 && index < prefixes.Length - 1)
        {
            value /= 1024;
            index++;
        }
        string number = index == 0 ? size.ToString() : value.ToString(value < 10 ? "0.##" : value < 100 ? "0.#" : "0");
        if (withUnit)
            return number + " " + prefixes[index] + "B";
        return number + prefixes[index];
    }

    /// <summary>
    /// Makes a C string literal of the text, as GDB/MI takes quoted arguments: the reverse of
    /// Unescape for quotes and backslashes.
    /// </summary>
    public static string Quote(string text)
    {
        return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }

    /// <summary>
    /// Reads a size as FormatSize writes it without the unit: a number (hexadecimal with 0x or
    /// decimal) with an optional K, M or G suffix for kilo-, mega- or gigabytes ("64K", "1M",
    /// "0x100000"); null when the text is no such size.
    /// </summary>
    public static ulong? ParseSize(string text)
    {
        if (text == null)
            return null;
        text = text.Trim();
        ulong multiplier = 1;
        if (text.Length > 0 && !text.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase))
        {
            switch (char.ToUpperInvariant(text[text.Length - 1]))
            {
                case 'K': multiplier = 1024; break;
                case 'M': multiplier = 1024 * 1024; break;
                case 'G': multiplier = 1024 * 1024 * 1024; break;
            }
            if (multiplier != 1)
                text = text.Substring(0, text.Length - 1).Trim();
        }
        if (!ParseULong(text, out var value) || value > ulong.MaxValue / multiplier)
            return null;
        return value * multiplier;
    }

    /// <summary>
    /// Parses an unsigned 32-bit number, hexadecimal with a 0x prefix or decimal; null when the
    /// text is no such number.
    /// </summary>
    public static uint? TryParseUInt(string text)
    {
        if (!ParseULong(text, out var value) || value > uint.MaxValue)
            return null;
        return (uint)value;
    }

    /// <summary>
    /// The bytes written in hexadecimal, two digits a byte, white space between them allowed
    /// ("01 02 ff" or "0102FF").
    /// </summary>
    public static byte[] ParseHex(string text)
    {
        var digits = new StringBuilder();
        foreach (char c in text)
        {
            if (!char.IsWhiteSpace(c))
                digits.Append(c);
        }
        if (digits.Length % 2 != 0)
            throw new System.FormatException("Odd number of hexadecimal digits: " + text);
        byte[] result = new byte[digits.Length / 2];
        for (int i = 0; i < result.Length; i++)
            result[i] = byte.Parse(digits.ToString(i * 2, 2), NumberStyles.HexNumber);
        return result;
    }

    /// <summary>
    /// Parses an unsigned number, hexadecimal with a 0x prefix or decimal.
    /// </summary>
    public static bool ParseULong(string text, out ulong value)
    {
        value = 0;
        if (text == null)
            return false;
        text = text.Trim();
        if (text.StartsWith("0x") || text.StartsWith("0X"))
            return ulong.TryParse(text.Substring(2), NumberStyles.HexNumber, null, out value);
        return ulong.TryParse(text, out value);
    }

    /// <summary>
    /// The number at the start of a value as GDB prints it ("0x20001000", "(void *) 0x20001000",
    /// "0x08000123 <main+4>", "-5"): hexadecimal with 0x or decimal, a negative one in two's
    /// complement; null when the value starts with no number.
    /// </summary>
    public static ulong? TryParseNumber(string text)
    {
        if (text == null)
            return null;
        text = text.Trim();
        if (text.StartsWith("("))
        {
            // The type in parentheses may hold parentheses of its own: "(void (*)(void)) 0x8000".
            int depth = 0, end = -1;
            for (int i = 0; i < text.Length && end == -1; i++)
            {
                if (text[i] == '(')
                    depth++;
                else if (text[i] == ')' && --depth == 0)
                    end = i;
            }
            if (end == -1)
                return null;
            text = text.Substring(end + 1).Trim();
        }
        int space = text.IndexOfAny(new[] { ' ', '\t' });
        if (space != -1)
            text = text.Substring(0, space);
        if (ParseULong(text, out var value))
            return value;
        if (long.TryParse(text, out var signedValue))
            return unchecked((ulong)signedValue);
        return null;
    }

    /// <summary>
    /// Splits "key=value" at the first separator. Without a separator the pair is (keyIfMissing,
    /// valueIfMissing).
    /// </summary>
    public static KeyValuePair<string, string> SplitAtNearestSeparator(string text, char separator, string keyIfMissing, string valueIfMissing)
    {
        int index = text == null ? -1 : text.IndexOf(separator);
        if (index == -1)
            return new KeyValuePair<string, string>(keyIfMissing, valueIfMissing);
        return new KeyValuePair<string, string>(text.Substring(0, index), text.Substring(index + 1));
    }

    /// <summary>
    /// Splits "key=value" at the last separator (a trace view's "file\view" name, whose file path
    /// has separators of its own). Without a separator the pair is (keyIfMissing, valueIfMissing).
    /// </summary>
    public static KeyValuePair<string, string> SplitAtLastSeparator(string text, char separator, string keyIfMissing, string valueIfMissing)
    {
        int index = text == null ? -1 : text.LastIndexOf(separator);
        if (index == -1)
            return new KeyValuePair<string, string>(keyIfMissing, valueIfMissing);
        return new KeyValuePair<string, string>(text.Substring(0, index), text.Substring(index + 1));
    }

    /// <summary>
    /// Splits "key=>value" at the first occurrence of the separator. Without it the pair is
    /// (keyIfMissing, valueIfMissing).
    /// </summary>
    public static KeyValuePair<string, string> SplitByString(string text, string separator, string keyIfMissing, string valueIfMissing)
    {
        int index = text == null ? -1 : text.IndexOf(separator, System.StringComparison.Ordinal);
        if (index == -1)
            return new KeyValuePair<string, string>(keyIfMissing, valueIfMissing);
        return new KeyValuePair<string, string>(text.Substring(0, index), text.Substring(index + separator.Length));
    }

    public static string ByteArrayToHexStringLowerCase(byte[] data)
    {
        var result = new System.Text.StringBuilder(data.Length * 2);
        foreach (var b in data)
            result.Append(b.ToString("x2"));
        return result.ToString();
    }

    /// <summary>
    /// The text without one pair of surrounding double quotes (as a configuration file quotes a
    /// path with spaces); the text as it is when it is not quoted. Backslashes stay as they are.
    /// </summary>
    public static string Unquote(string text)
    {
        if (text != null && text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"')
            return text.Substring(1, text.Length - 2);
        return text;
    }

    /// <summary>
    /// Decodes the runs of octal escapes above 127 that GDB prints for non-ASCII bytes
    /// ("\303\251") as UTF-8, leaving the rest of the text and its quotes as they are. A run that
    /// is no valid UTF-8 stays escaped.
    /// </summary>
    public static string Unescape8BitChars(string text)
    {
        if (text == null || text.IndexOf('\\') == -1)
            return text;

        StringBuilder result = new StringBuilder(text.Length);
        List<byte> run = new List<byte>();
        int runStart = -1;
        for (int i = 0; i <= text.Length; i++)
        {
            int value;
            if (i + 3 < text.Length && text[i] == '\\' && TryParseOctal(text, i + 1, out value) && value >= 0x80)
            {
                if (runStart == -1)
                    runStart = i;
                run.Add((byte)value);
                i += 3;
                continue;
            }

            if (runStart != -1)
            {
                try
                {
                    result.Append(new UTF8Encoding(false, true).GetString(run.ToArray()));
                }
                catch (DecoderFallbackException)
                {
                    result.Append(text, runStart, i - runStart);
                }
                run.Clear();
                runStart = -1;
            }

            if (i == text.Length)
                break;
            result.Append(text[i]);
            // An escaped backslash is copied whole, so that its second half starts no escape.
            if (text[i] == '\\' && i + 1 < text.Length && text[i + 1] == '\\')
                result.Append(text[++i]);
        }
        return result.ToString();
    }

    static bool TryParseOctal(string text, int start, out int value)
    {
        value = 0;
        for (int i = start; i < start + 3; i++)
        {
            if (text[i] < '0' || text[i] > '7')
                return false;
            value = value * 8 + (text[i] - '0');
        }
        return true;
    }

    /// <summary>
    /// A member name made readable for a property grid: a space goes before each capital that
    /// follows a lower-case letter or a digit, and underscores become spaces
    /// ("DebugArguments" gives "Debug Arguments", "CMakeLocation" gives "CMake Location").
    /// </summary>
    public static string Beautify(string name)
    {
        if (string.IsNullOrEmpty(name))
            return name;
        var result = new StringBuilder(name.Length + 8);
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            if (c == '_')
            {
                result.Append(' ');
                continue;
            }
            if (i > 0 && char.IsUpper(c) && (char.IsLower(name[i - 1]) || char.IsDigit(name[i - 1])))
                result.Append(' ');
            result.Append(c);
        }
        return result.ToString();
    }
}
