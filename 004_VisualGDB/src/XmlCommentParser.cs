/*
 * Parses XML documentation markup into a DocComment, or returns null when the markup is not
 * usable. ParseXmlComment joins the buffers, checks for summary, param or returns markers, and
 * loads the text under an added root element. GetElementText flattens each recognized element,
 * using FirstLineTrim to drop blank leading lines of each text piece and recursing into nested
 * elements.
 */
using MeldeTia.Tools;
using System;
using System.Linq;
using System.Text;
using System.Xml;

static class XmlCommentParser
{
    public static DocComment ParseXmlComment(LineBuffer[] comment)
    {
        var ret = new DocComment();

        StringBuilder sb = new StringBuilder();
        foreach (var c in comment)
            sb.Append(c.ToString());

        ret.RawText = sb.ToString().Trim();

        // A case-insensitive pre-check keeps plain comments away from the XML parser. Only the
        // closing param tag is searched for, since the opening tag carries attributes.
        if (ret.RawText.IndexOf("<summary>", StringComparison.InvariantCultureIgnoreCase) == -1
            && ret.RawText.IndexOf("</param>", StringComparison.InvariantCultureIgnoreCase) == -1
            && ret.RawText.IndexOf("<returns>", StringComparison.InvariantCultureIgnoreCase) == -1)
            return null;

        try
        {
            XmlDocument doc = new XmlDocument();
            // The added root lets several top-level elements, such as summary and param, parse as
            // one document. Malformed markup throws and yields null below.
            doc.LoadXml("<comment>" + ret.RawText + "</comment>");

            // Element names are matched case-sensitively here, unlike the pre-check, and a param
            // without a name is ignored.
            foreach (XmlElement element in doc.DocumentElement.OfType<XmlElement>())
            {
                if (element.Name == "summary")
                    ret.Brief = GetElementText(element);
                else if (element.Name == "param" && !element.GetAttribute("name").IsNullOrEmpty())
                    ret.Params[element.GetAttribute("name")] = GetElementText(element);
                else if (element.Name == "returns")
                    ret.Returns = GetElementText(element);
            }
            // A comment with only a returns element still yields null.
            if ((ret.Brief != null || ret.Params.Count > 0))
                return ret;
        }
        catch
        {
            return null;
        }
        return null;
    }

    /// <summary>
    /// Drops leading lines made only of spaces, tabs or carriage returns, then returns the rest
    /// starting at the first line with content. For "\n  \n  x\n", the first two lines are skipped,
    /// giving "  x\n". Text with no newline comes back unchanged.
    /// </summary>
    static string FirstLineTrim(string value)
    {
        int pos = 0;
        while (true)
        {
            int nl = value.IndexOf('\n', pos);
            if (nl < 0)
                break;
            for (int i = pos; i < nl; i++)
                if (value[i] != '\r' && value[i] != '\n' && value[i] != ' ' && value[i] != '\t')
                    return value.Substring(pos);
            pos = nl + 1;
        }
        return value.Substring(pos);
    }


    static string GetElementText(XmlElement element, bool trim = true)
    {
        StringBuilder ret = new StringBuilder();
        foreach (XmlNode node in element.ChildNodes)
        {
            var text = node as XmlText;
            if (text != null)
                ret.Append(FirstLineTrim(text.InnerText));
            else
            {
                var innerElement = node as XmlElement;
                if (innerElement != null)
                {
                    // A para element starts on a new line unless only blanks come before it or
                    // the text built so far already ends with one.
                    if (innerElement.Name == "para" && ret.ToString().Trim().Length > 0 && !ret.ToString().TrimEnd(' ', '\t', '\r').EndsWith("\n"))
                        ret.AppendLine();
                    ret.Append(GetElementText(innerElement, false));
                }
                else
                    ret.Append(FirstLineTrim(node.InnerText));
            }
        }
        // AppendLine may add "\r\n", so splitting on '\n' and trimming each line's end removes
        // carriage returns along with trailing blanks.
        var lines = ret.ToString().TrimEnd().Split('\n').Select(l => l.TrimEnd()).ToList();

        // Nested calls pass false, so indentation is adjusted only once, over the whole assembled
        // text.
        if (trim)
            lines.TrimExtraIndentation();

        return string.Join("\n", lines.ToArray());
    }
}
