using System.Collections.Generic;

/// <summary>
/// Splits the expressions that tracepoints watch into the parts that name them.
/// </summary>
public static class PathJoiner
{
	/// <summary>
	/// The members along the expression, split at the member operators ('.' and '->') that stand
	/// outside brackets, parentheses and quotes: "dev->regs.ctrl" gives "dev", "regs", "ctrl".
	/// Subscripts stay with their member ("buf[i]") when keepSubscripts is set and are dropped
	/// otherwise ("buf"). Null for a null expression.
	/// </summary>
	public static string[] SplitTracepointExpressionBySubexpressions(string expression, bool keepSubscripts)
	{
		if (expression == null)
			return null;

		var result = new List<string>();
		var part = new System.Text.StringBuilder();
		int depth = 0, subscripts = 0;
		char quote = '\0';
		for (int i = 0; i < expression.Length; i++)
		{
			char c = expression[i];
			bool keep = keepSubscripts || subscripts == 0;
			if (quote != '\0')
			{
				if (c == '\\' && i + 1 < expression.Length)
				{
					if (keep)
						part.Append(c).Append(expression[i + 1]);
					i++;
					continue;
				}
				if (c == quote)
					quote = '\0';
				if (keep)
					part.Append(c);
				continue;
			}

			if (depth == 0 && (c == '.' || (c == '-' && i + 1 < expression.Length && expression[i + 1] == '>')))
			{
				AddPart(result, part);
				if (c == '-')
					i++;
				continue;
			}

			if (c == '"' || c == '\'')
				quote = c;
			else if (c == '[')
			{
				depth++;
				subscripts++;
				keep = keepSubscripts;
			}
			else if (c == ']' && depth > 0)
			{
				depth--;
				if (subscripts > 0)
					subscripts--;
			}
			else if (c == '(' || c == '{')
				depth++;
			else if ((c == ')' || c == '}') && depth > 0)
				depth--;

			if (keep)
				part.Append(c);
		}
		AddPart(result, part);
		return result.ToArray();
	}

	static void AddPart(List<string> result, System.Text.StringBuilder part)
	{
		string text = part.ToString().Trim();
		if (text.Length > 0)
			result.Add(text);
		part.Clear();
	}
}
