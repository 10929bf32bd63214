using System.Linq;

/// <summary>
/// The qualified name of a C/C++ symbol, one segment per scope: A::B::f has the segments A, B
/// and f. A symbol's parameters and return type, where known, follow the last segment.
/// </summary>
public class Localizer
{
	public struct Segment
	{
		public string Name;

		/// <summary>
		/// The keyword that the engine wrote before the name ("struct ", "union ", "enum ", "class "
		/// for C tag types), with its trailing space; null for a plain name.
		/// </summary>
		public string Keyword;

		static readonly string[] Keywords = { "struct ", "union ", "enum ", "class " };

		public Segment(string name)
		{
			Name = name;
			Keyword = null;
			foreach (var keyword in Keywords)
				if (name != null && name.StartsWith(keyword))
				{
					Keyword = keyword;
					Name = name.Substring(keyword.Length);
					break;
				}
		}
	}

	public readonly Segment[] Segments;
	public readonly string ReturnType;
	public readonly string Parameters;

	public Localizer(Segment[] segments, string returnType = null, string parameters = null)
	{
		Segments = segments;
		ReturnType = returnType;
		Parameters = parameters;
	}

	/// <summary>
	/// The name with the parts that flags do not leave out: for int A::f(int) with OmitScope
	/// and OmitReturnType, "f(int)". A null symbol gives null.
	/// </summary>
	public static string Describe(Localizer symbol, MemberFlags flags)
	{
		if (symbol?.Segments == null || symbol.Segments.Length == 0)
			return null;

		var segments = (flags & MemberFlags.OmitTemplateArguments) != 0 ? symbol.Segments.Select(s => WithoutTemplateArguments(s.Name)) : symbol.Segments.Select(s => s.Name);
		string name = (flags & MemberFlags.OmitScope) != 0 ? segments.Last() : string.Join("::", segments);
		if ((flags & MemberFlags.OmitParameters) == 0 && symbol.Parameters != null)
			name += "(" + symbol.Parameters + ")";
		if ((flags & MemberFlags.OmitReturnType) == 0 && !string.IsNullOrEmpty(symbol.ReturnType))
			name = symbol.ReturnType + " " + name;
		return name;
	}

	/// <summary>
	/// Parses a qualified name such as "ns::A<int>::f(int, char)": the scopes are split at the
	/// "::" that stand outside brackets, and a trailing parenthesized list gives the parameters.
	/// A null name gives null.
	/// </summary>
	public static Localizer t(string name)
	{
		if (name == null)
			return null;
		string parameters = null;
		int end = name.Length;
		if (name.EndsWith(")"))
		{
			int depth = 0;
			for (int i = name.Length - 1; i >= 0; i--)
			{
				if (name[i] == ')')
					depth++;
				else if (name[i] == '(' && --depth == 0)
				{
					// A name that is only a parenthesized text, such as "(anonymous)", has no
					// parameters.
					if (i > 0)
					{
						parameters = name.Substring(i + 1, name.Length - i - 2);
						end = i;
					}
					break;
				}
			}
		}

		var segments = new System.Collections.Generic.List<Segment>();
		int nesting = 0, start = 0;
		for (int i = 0; i < end; i++)
		{
			char c = name[i];
			if (c == '<' || c == '(' || c == '[')
				nesting++;
			else if ((c == '>' || c == ')' || c == ']') && nesting > 0)
				nesting--;
			else if (c == ':' && nesting == 0 && i + 1 < end && name[i + 1] == ':')
			{
				segments.Add(new Segment(name.Substring(start, i - start)));
				start = i + 2;
				i++;
			}
		}
		segments.Add(new Segment(name.Substring(start, end - start)));
		return new Localizer(segments.ToArray(), null, parameters);
	}

	/// <summary>
	/// Parses a qualified name and describes it again with the given flags.
	/// </summary>
	public static string i(string name, MemberFlags flags)
	{
		return Describe(t(name), flags);
	}

	/// <summary>
	/// The same as i: parses a qualified name and describes it again with the given flags.
	/// </summary>
	public static string Format(string name, MemberFlags flags)
	{
		return i(name, flags);
	}

	/// <summary>
	/// The scope that holds the symbol (its segments but the last, without parameters and return
	/// type): for A::B::f, A::B. A name with one segment gives null.
	/// </summary>
	public Localizer GetScope()
	{
		if (Segments == null || Segments.Length < 2)
			return null;
		return new Localizer(Segments.Take(Segments.Length - 1).ToArray());
	}

	/// <summary>
	/// This name, described with the given flags.
	/// </summary>
	public string q(MemberFlags flags)
	{
		return Describe(this, flags);
	}

	static string WithoutTemplateArguments(string segment)
	{
		int open = segment.IndexOf('<');
		// "operator<" and the like keep their text: only a bracket that closes at the end of the
		// segment holds template arguments.
		if (open <= 0 || !segment.EndsWith(">") || segment.StartsWith("operator"))
			return segment;
		return segment.Substring(0, open);
	}

	public override string ToString()
	{
		return Describe(this, MemberFlags.None);
	}
}
