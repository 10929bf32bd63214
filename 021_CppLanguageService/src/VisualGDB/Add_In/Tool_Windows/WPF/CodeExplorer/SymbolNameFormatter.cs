using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VisualGDB.Add_In.Tool_Windows.WPF.CodeExplorer
{
	/// <summary>
	/// A symbol's qualified name ("ns::Class&lt;T&gt;::Method(int) const") split into its scopes and
	/// its own name, so that the Code Explorer can show it without the parts NameFormatFlags hide:
	/// the scopes, the function arguments (with what follows them, such as "const") and the
	/// template arguments. "::", "&lt;" and "(" inside brackets do not split the name.
	/// </summary>
	public class SymbolNameFormatter
	{
		/// <summary>
		/// The enclosing scopes, outermost first, each with its template arguments.
		/// </summary>
		public readonly string[] Scopes;
		readonly string _Name;

		SymbolNameFormatter(string[] scopes, string name)
		{
			Scopes = scopes;
			_Name = name;
		}

		/// <summary>
		/// Null for a null or empty name.
		/// </summary>
		public static SymbolNameFormatter FromString(string qualifiedName)
		{
			if (string.IsNullOrEmpty(qualifiedName))
				return null;
			var parts = SplitScopes(qualifiedName);
			return new SymbolNameFormatter(parts.Take(parts.Count - 1).ToArray(), parts[parts.Count - 1]);
		}

		public static string FormatName(string qualifiedName, NameFormatFlags flags)
		{
			return FromString(qualifiedName)?.ToString(flags);
		}

		public string ToString(NameFormatFlags flags)
		{
			bool hideTemplateArgs = (flags & NameFormatFlags.HideTemplateArgs) != 0;
			string name = _Name;
			if ((flags & NameFormatFlags.HideFunctionArgs) != 0)
			{
				int args = FindTopLevel(name, '(', OperatorLength(name));
				if (args > 0)
					name = name.Substring(0, args);
			}
			if (hideTemplateArgs)
				name = RemoveTemplateArgs(name);

			if ((flags & NameFormatFlags.HideScopes) != 0 || Scopes.Length == 0)
				return name;
			var scopes = hideTemplateArgs ? Scopes.Select(RemoveTemplateArgs) : Scopes;
			return string.Join("::", scopes) + "::" + name;
		}

		public override string ToString() => ToString(NameFormatFlags.None);

		static List<string> SplitScopes(string qualifiedName)
		{
			var parts = new List<string>();
			int depth = 0, start = 0;
			for (int i = 0; i < qualifiedName.Length; i++)
			{
				char c = qualifiedName[i];
				if (c == '<' || c == '(' || c == '[')
				{
					if (!IsInOperatorName(qualifiedName, start, i))
						depth++;
				}
				else if (c == '>' || c == ')' || c == ']')
				{
					if (depth > 0 && !IsInOperatorName(qualifiedName, start, i))
						depth--;
				}
				else if (c == ':' && depth == 0 && i + 1 < qualifiedName.Length && qualifiedName[i + 1] == ':')
				{
					parts.Add(qualifiedName.Substring(start, i - start));
					start = i + 2;
					i++;
				}
			}
			parts.Add(qualifiedName.Substring(start));
			return parts;
		}

		/// <summary>
		/// The length of an "operator&lt;", "operator()" or similar name at the start of a part, so
		/// that its symbol is not taken for brackets; 0 for other names.
		/// </summary>
		static int OperatorLength(string part)
		{
			const string keyword = "operator";
			if (!part.StartsWith(keyword, StringComparison.Ordinal))
				return 0;
			int i = keyword.Length;
			if (part.StartsWith(keyword + "()", StringComparison.Ordinal))
				return i + 2;
			if (part.StartsWith(keyword + "[]", StringComparison.Ordinal))
				return i + 2;
			while (i < part.Length && "<>=!+-*/%&|^~,".IndexOf(part[i]) >= 0)
				i++;
			return i;
		}

		static bool IsInOperatorName(string text, int partStart, int index)
		{
			return index < partStart + OperatorLength(text.Substring(partStart));
		}

		static int FindTopLevel(string part, char bracket, int from)
		{
			int depth = 0;
			for (int i = from; i < part.Length; i++)
			{
				char c = part[i];
				if (c == bracket && depth == 0)
					return i;
				if (c == '<' || c == '(' || c == '[')
					depth++;
				else if ((c == '>' || c == ')' || c == ']') && depth > 0)
					depth--;
			}
			return -1;
		}

		/// <summary>
		/// Drops every "&lt;...&gt;" that is not inside the function arguments.
		/// </summary>
		static string RemoveTemplateArgs(string part)
		{
			int skip = OperatorLength(part);
			var result = new StringBuilder(part.Substring(0, skip));
			int templateDepth = 0, otherDepth = 0;
			for (int i = skip; i < part.Length; i++)
			{
				char c = part[i];
				if (otherDepth == 0 && c == '<')
					templateDepth++;
				else if (otherDepth == 0 && c == '>' && templateDepth > 0)
					templateDepth--;
				else if (templateDepth == 0)
				{
					if (c == '(' || c == '[')
						otherDepth++;
					else if ((c == ')' || c == ']') && otherDepth > 0)
						otherDepth--;
					result.Append(c);
				}
			}
			return result.ToString();
		}
	}
}
