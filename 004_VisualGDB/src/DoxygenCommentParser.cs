/*
 * Turns a sequence of comment buffers into a DocComment using Doxygen-style tags. BuildComment
 * keeps the joined raw text and takes the first Doxygen or triple-slash buffer whole as the
 * default brief. It then scans each buffer's lines: IsTag recognizes tags that start with @ or a
 * backslash, using GetTagTypeFromString, and the lines that follow a tag become its value.
 * Untagged lines from buffers not used as the brief become the NonRequired text, and scanning ends
 * at the first buffer that yields such text once a brief or parameter exists.
 */
using MeldeTia.Tools;
using System;
using System.Linq;
using System.Text;

internal static class DoxygenCommentParser
{
    private enum TagKind
    {
        Unknown = 0,
        Brief = 1,
        Return = 2,
        Param = 3,
    }

    /// <summary>
    /// Maps a tag name to its kind. Both "return" and "returns" count as Return, and the match is
    /// case-sensitive.
    /// </summary>
    static TagKind GetTagTypeFromString(string s)
    {
        switch(s)
        {
            case "param":
                return TagKind.Param;
            case "brief":
                return TagKind.Brief;
            case "return":
            case "returns":
                return TagKind.Return;
            default:
                return TagKind.Unknown;
        }
    }


    static TagKind IsTag(string s, out string name, out string text)
    {
        name = null;
        text = null;
        if (s.IsNullOrEmpty())
            return TagKind.Unknown;
        if (s[0] != '@' && s[0] != '\\')
            return TagKind.Unknown;

        var pos = s.IndexOfAny(new[] { ' ', '\t' });
        if (pos == -1)
            return TagKind.Unknown;

        var type = GetTagTypeFromString(s.Substring(1, pos - 1));
        if (type == TagKind.Unknown)
            return type;

        if (type == TagKind.Param)
        {
            // Skips any extra blanks between the tag and the parameter name.
            while (pos < s.Length && Char.IsWhiteSpace(s[pos]))
                pos++;

            var next = s.IndexOfAny(new[] { ' ', '\t' }, pos);
            if (next == -1)
                return TagKind.Unknown;
            name = s.Substring(pos, next - pos).TrimEnd(new[] { ':' });
            pos = next;
        }

        text = s.Substring(pos).Trim();
        return type;
    }

    public static DocComment BuildComment(LineBuffer[] comments)
    {
        var ret = new DocComment();

        StringBuilder sb = new StringBuilder();
        foreach (var c in comments)
            sb.Append(c.ToString());
        ret.RawText = sb.ToString().Trim();

        foreach (var c in comments)
        {
            // This is reset for each buffer, so only the buffer whose whole text became the brief
            // has its untagged lines left out of NonRequired.
            bool briefConsumed = false;
            CommentLineKind kind = c.Source;
            if (kind == CommentLineKind.DoxygenLine || kind == CommentLineKind.DoxygenBlock || kind == CommentLineKind.TripleSlash)
            {
                if (ret.Brief == null)
                {
                    // The first qualifying buffer's entire text is the default brief, and an
                    // explicit brief tag found later replaces it.
                    ret.Brief = c.ToString().Trim();
                    briefConsumed = true;
                }
            }

            if (c.Lines != null)
            {
                StringBuilder reqTooltip = new StringBuilder();
                for (int i = 0; i < c.Lines.Count; i++)
                {
                    string line = c.Lines[i].Trim();
                    string name, text;

                    TagKind type = IsTag(line, out name, out text);
                    if (type != TagKind.Unknown)
                    {
                        StringBuilder curValue = new StringBuilder(text).AppendLine();
                        // A tag's value continues over the following lines until a blank line or
                        // another tag begins.
                        for (i++; i < c.Lines.Count; i++)
                        {
                            line = c.Lines[i].Trim();
                            if (line.StartsWith("@") || line.StartsWith("\\") || line == "")
                                break;
                            curValue.AppendLine(line);
                        }

                        if(type == TagKind.Brief)
                            ret.Brief = curValue.ToString().Trim();
                        else if(type == TagKind.Return)
                            ret.Returns = curValue.ToString().Trim();
                        else if(name != null)
                            ret.Params[name] = curValue.ToString().Trim();
                        // Steps back so the outer loop's increment lands on the line that ended
                        // the value, letting a following tag on that line be parsed.
                        i--;
                    }
                    else if(!briefConsumed)
                        reqTooltip.AppendLine(line);                    
                }

                // Stopping here leaves later buffers unparsed. Without a brief or parameter, this
                // buffer's untagged text is discarded and the next buffer is tried.
                if ((ret.Brief != null || ret.Params.Count > 0))
                    if (reqTooltip.Length > 0)
                    {
                        ret.NonRequired = reqTooltip.ToString().Trim();
                        break;
                    }
            }
        }

        return ret;
    }
}
