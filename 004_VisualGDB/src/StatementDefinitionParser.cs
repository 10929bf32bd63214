/*
 * Turns a text of statement definitions into StatementDefinition objects and registers them in a
 * StatementRouter. ParseStatements reads the lines that b returns. A line whose a value is zero
 * and that matches a name with an optional parenthesized parameter list starts a definition. The
 * lines after it with a nonzero a value give "key: value" fields, up to the next zero line. The
 * from, format, insert, subformat, groups and flags fields become selectors, format components, an
 * insertion policy and a FormatSpec, using SplitPathAlternatives and ParseContentGroup. Each error
 * goes to m with the line's b value, and parsing goes on with the next definition.
 */
using ZalmeZa.CodeModel;
using Dravidor.PropertyEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using MeldeTia.Tools;

public class StatementDefinitionParser : ParserBase
{
	public StatementDefinitionParser(HashSet<string> usedStatementTypes, BSPEngine.IVariableExpander endpointHost, bool requireExpressionIndentation = false)
		: base(usedStatementTypes, endpointHost, requireExpressionIndentation)
	{
	}

	public StatementDefinition[] ParseStatements(string code)
	{
		var types = new List<StatementDefinition>();
		var lines = b(code);
		// Matches a name at the end of the line, optionally followed by "(...)". Group 2 is empty
		// when there is no parameter list.
		var statementTypeRe = new Regex(@"([a-zA-Z0-9_]+)(|\(.*\))$");
		// Splits a format such as "set(VAR %target @*)" into the type "set" and the text "VAR
		// %target @*".
		var fieldSplitter = new Regex(@"([a-zA-Z0-9_]+)[ \t]*\((.*)\)[ \t]*$");

		for (int i = 0;i < lines.Length; i++)
		{
			var typeMatch = statementTypeRe.Match(lines[i].c);
			if (!typeMatch.Success)
			{
				m("Unexpected statement definition", lines[i].b);
				continue;
			}
			if (lines[i].a != 0)
			{
				m("Unexpected indentation", lines[i].b);
				continue;
			}
			string name = typeMatch.Groups[1].Value;
			// Strips the parentheses and splits on spaces, so "foo(a b)" gives parameters "a" and
			// "b". A bare "foo" gives none.
			var arguments = typeMatch.Groups[2].Value.Trim(new char[] { '(', ')' }).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ArraySelect(a => new StatementDefinition.Parameter2(a));
			var backtrace = lines[i].b;

			// Keys are case-insensitive. A repeated key keeps its last value.
			Dictionary<string, string> fields = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);

			// This loop moves the shared index i forward. On the next zero line it steps i back,
			// so the outer i++ treats that line as the next header.
			for (i = i + 1; i < lines.Length; i++)
			{
				if (lines[i].a == 0)
				{
					i--;
					break;
				}
				else
				{
					// The line is split at the first colon only, so a value may itself contain
					// colons.
					int colon = lines[i].c.IndexOf(':');
					if (colon == -1)
						m("Unexpected statement property", lines[i].b);
					else
						fields[lines[i].c.Substring(0, colon).Trim()] = lines[i].c.Substring(colon + 1).Trim();
				}
			}

			// A ParserSetting thrown here drops only this definition. Other definitions are still
			// parsed.
			try
			{
				string from = fields.GetOrDefault("from");
				if (from == null)
					throw new ParserSetting("Missing 'from' field", backtrace);
				var dependencies = new List<StatementSelector>();
				// Entries are comma-separated. "file: x" selects the path "x". Any other entry is
				// split around '.': a value of "file" filters paths by the key's alternatives, a
				// key of "refs" matches the value's alternatives, and anything else selects named
				// statements.
				foreach (var dep in from.Split(',').Select(d => d.Trim()))
				{
					if (dep.StartsWith("file:"))
						dependencies.Add(new StatementSelector.PathStatementSelector(dep.Substring(5).Trim()));
					else
					{
						var kv = KeyValueSplitter.SplitAtNearestSeparator(dep, '.', dep, null);
						var types2 = SplitPathAlternatives(kv.Key);
						if (kv.Value == "file")
							dependencies.Add(new StatementSelector.FilteredPathSelector(types2));
						else if (kv.Key == "refs")
							dependencies.Add(new StatementSelector.AllMatchingSelector(SplitPathAlternatives(kv.Value)));
						else
							dependencies.Add(new StatementSelector.NamedStatementSelector(types2));
					}
				}
				string format = fields.GetOrDefault("format");
				if (format == null)
					throw new ParserSetting("Missing 'format' field", backtrace);

				typeMatch = fieldSplitter.Match(format);
				if (!typeMatch.Success)
					throw new ParserSetting("Invalid format", backtrace);
				string formatType = typeMatch.Groups[1].Value;
				var formatComponents = typeMatch.Groups[2].Value.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
				// An empty format list makes LastOrDefault return null, which also fails this
				// check. After the check the "@*" is removed, so "set(VAR @*)" leaves ["VAR"].
				if (formatComponents.LastOrDefault() != "@*")
					throw new ParserSetting("Last component in the statement format should be '@*'", backtrace);
				formatComponents.RemoveAt(formatComponents.Count - 1);
				var formatExpr = new List<StatementDefinition.FormatComponent>();
				foreach (var component in formatComponents)
				{
					if (component == "%target")
						formatExpr.Add(new StatementDefinition.FormatComponent.TargetComponent());
					else if (component == "%file")
						formatExpr.Add(new StatementDefinition.FormatComponent.FileComponent());
					else
					{
						// A token equal to a parameter name becomes a reference by index; any
						// other token is kept as a literal. With parameters (name), "set(name
						// VALUE @*)" gives Parameter(0) and Literal("VALUE").
						int argIndex = arguments.IndexOf(arg => arg.Name == component) ?? -1;
						if (argIndex == -1)
							formatExpr.Add(new StatementDefinition.FormatComponent.LiteralComponent(component));
						else
							formatExpr.Add(new StatementDefinition.FormatComponent.ParameterComponent(argIndex, arguments[argIndex]));
					}
				}

				InsertionPolicy inserter;

				string insert = fields.GetOrDefault("insert");
				if (insert != null)
				{
					// The first word is the keyword, matched case-insensitively. "after foo|bar"
					// gives a relative insertion after ["foo","bar"]. "error" with no message
					// falls back to the default text.
					var kv = KeyValueSplitter.SplitAtNearestSeparator(insert, ' ', insert, null);
					switch (kv.Key?.ToLower())
					{
						case "error":
							inserter = new InsertionPolicy.UnsupportedInsertion(kv.Value ?? (name + " does not support creating new statements"));
							break;
						case "before":
							inserter = new InsertionPolicy.RelativeInsertion(SplitPathAlternatives(kv.Value), InsertPosition.Before);
							break;
						case "after":
							inserter = new InsertionPolicy.RelativeInsertion(SplitPathAlternatives(kv.Value), InsertPosition.After);
							break;
						default:
							throw new ParserSetting("Invalid 'insert'", backtrace);
					}
				}
				else
					inserter = new InsertionPolicy.UnsupportedInsertion(name + " does not support creating new statements");

				var contents = ParseContentGroup(fields.GetOrDefault("subformat"), fields.GetOrDefault("groups"), backtrace);
				string flagText;
				if (fields.TryGetValue("flags", out flagText))
				{
					foreach (var flag in flagText.Trim().Split(new char[] { ' ', '\t' }))
					{
						// Only "deleteonempty", in any case, is recognized. Other flags are
						// ignored.
						if (flag.ToLower() == "deleteonempty")
							contents.DeleteOnEmpty = true;
					}
				}
				types.Add(new StatementDefinition(name, arguments, dependencies.ToArray(), formatType, formatExpr.ToArray(), inserter, contents));
			}
			catch (ParserSetting ex)
			{
				m(ex.Message, ex.BackTrace);
			}
		}
		return types.ToArray();
	}
	static int FindSeparatorIndex(string str, int posToScan)
	{
		int parenLevel = 0;
		for (int i = posToScan; i < str.Length; i++)
		{
			switch (str[i])
			{
				case '(':
				case '[':
					parenLevel++;
					break;
				case ')':
				case ']':
					parenLevel--;
					break;
				case '\t':
				case ' ':
					if (parenLevel == 0)
						return i;
					break;
			}
		}
		return str.Length;
	}

	FormatSpec ParseContentGroup(string subformat, string groups, TargetBacktraceEntry backtrace)
	{
		FormatSpec contents = new FormatSpec();
		if (subformat != null)
		{
			var items = new List<SubformatComponent>();

			// After the last token separatorIndex equals the length, so startIndex becomes
			// length+1 and the loop ends. Runs of spaces give empty tokens, which are skipped.
			for (int startIndex = 0, separatorIndex = FindSeparatorIndex(subformat, 0); startIndex >= 0 && startIndex < subformat.Length; startIndex = separatorIndex + 1, separatorIndex = FindSeparatorIndex(subformat, startIndex))
			{
				string token = subformat.Substring(startIndex, separatorIndex - startIndex).Trim();
				if (token == "")
					continue;
				// Once an "@" token has set SlaveList, any further token is rejected.
				if (contents.SlaveList != null)
					throw new ParserSetting("Array 'subformat' component should be the last one", backtrace);
				if (token.StartsWith("%"))
				{
					// "%name=spec" gives Name "name" with a selector parsed from "spec". A bare
					// "%name" has no selector.
					var kw = KeyValueSplitter.SplitAtNearestSeparator(token, '=', token, null);
					var item = new SubformatComponent
					{
						Name = kw.Key.TrimStart(new char[] { '%' })
					};

					if (kw.Value != null)
						item.Selector = VariableModel.VariableSpec.ParseList(kw.Value);

					items.Add(item);
				}
				else if (token.StartsWith("@"))
				{
					contents.SlaveList = token.TrimStart(new char[] { '@' });
				}
				else
					throw new ParserSetting("Invalid 'subformat' component: " + token, backtrace);
			}
			contents.Items = items.ToArray();
		}
		if (groups != null)
			contents.Groups = groups.Split(new char[] { ' ' }).Select(a => a.Trim()).Where(a => a != "").ArraySelect(a => new GroupDescriptor(a));
		return contents;
	}

	/// <summary>
	/// Splits "a()|b" into ["a","b"], trimming parentheses from the end of each. It returns null
	/// when the input is null or the first alternative is "*".
	/// </summary>
	public static string[] SplitPathAlternatives(string str)
	{
		if (str == null)
			return null;
		var tokens = str.Split('|').ArraySelect(a => a.TrimEnd(new char[] { '(', ')' }));
		if (tokens.Length == 0 || tokens[0] == "*")
			tokens = null;
		return tokens;
	}

	/// <summary>
	/// Parses the definitions first and then builds the router from the parser's h and an input
	/// source made from the same code. Each parsed definition is registered in order.
	/// </summary>
	public static StatementRouter<CMakeStatement, BuildRequest> CreateStatementTable(string code, BSPEngine.IVariableExpander endpointHost, HashSet<string> usedStatementTypes)
	{
		var parser = new StatementDefinitionParser(usedStatementTypes, endpointHost, false);
		var definitions = parser.ParseStatements(code);
		var router = new StatementRouter<CMakeStatement, BuildRequest>(parser.h, new InputSource[] { InputSource.d(code) });
		foreach (var definition in definitions)
			router.Register(definition);
		return router;
	}
}
