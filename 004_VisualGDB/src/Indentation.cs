/*
 * Helpers for measuring and rewriting leading whitespace made of spaces and tabs. MergeIndentation
 * moves a line's indentation from an old block prefix to a new one. It tries string matching
 * first. Failing that, it compares visual widths from CountChars and rebuilds whitespace according
 * to IndentOptions.
 */
using System;

public static class Indentation
{
    public static string GetLeadingWhitespace(string text)
    {
        if (text == null)
            return "";
        for (int i = 0; i < text.Length; i++)
        {
            switch (text[i])
            {
                case '\t':
                case ' ':
                    break;

                default:
                    // Returns everything before the first character that is neither a tab nor a
                    // space.
                    return text.Substring(0, i);
            }
        }
        // Reached when every character is blank, so the whole string is the indentation.
        return text;
    }

    public static void Indent(ref string target, IndentOptions info)
    {
        target = info.Prefix + target;
    }

    public static string MergeIndentation(string line, string oldLinePrefix, string newLinePrefix, IndentOptions options)
    {
        if (line == oldLinePrefix)
            return newLinePrefix;
        if (line == newLinePrefix)
            return oldLinePrefix;
        if (oldLinePrefix.StartsWith(line))
            return (newLinePrefix + oldLinePrefix.Substring(line.Length));
        string str;
        if (line.StartsWith(oldLinePrefix))
        {
            str = line.Substring(oldLinePrefix.Length);
            if (newLinePrefix.EndsWith(str))
                return newLinePrefix.Substring(0, newLinePrefix.Length - str.Length);
        }
        string str2;
        if (line.EndsWith(oldLinePrefix))
        {
            str2 = line.Substring(0, line.Length - oldLinePrefix.Length);
            if (newLinePrefix.StartsWith(str2))
                return newLinePrefix.Substring(str2.Length);
        }
        // Width fallback example with tab size 4: line "  " is width 2, old prefix "\t" is width
        // 4, and new prefix "" is width 0. The offset is 4-2=2, so the result is 0+2=2 columns.
        int num = CountChars(line, options.TabSize);
        int num2 = CountChars(oldLinePrefix, options.TabSize) - num;
        int num3 = CountChars(newLinePrefix, options.TabSize) + num2;
        // Clamped so that a negative width never reaches the string constructor, which would
        // throw.
        if (num3 < 0)
            num3 = 0;
        // Example: width 10 with tab size 4 becomes two tabs followed by two spaces.
        if (options.UseTabs)
            return (new string('\t', num3 / options.TabSize) + new string(' ', num3 % options.TabSize));
        return new string(' ', num3);
    }

    private static int CountChars(string text, int tabSize)
    {
        int num = 0;
        foreach (char ch in text)
        {
            switch (ch)
            {
                case ' ':
                    num++;
                    break;

                case '\t':
                    // A tab jumps to the next multiple of tabSize, so column 5 with size 4
                    // advances to 8.
                    num = ((num / tabSize) * tabSize) + tabSize;
                    break;

                default:
                    // Counting stops at the first non-blank character.
                    return num;
            }
        }
        return num;
    }

    public static int DistanceToTabStop(int spaceIndex, int tabSize)
    {
        // Example: index 5 with size 4 gives 3, and an index already on a stop gives a full
        // tabSize.
        return (tabSize - (spaceIndex % tabSize));
    }
}
