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

		public Segment(string name)
		{
			Name = name;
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

		string name = (flags & MemberFlags.OmitScope) != 0 ? symbol.Segments[symbol.Segments.Length - 1].Name : string.Join("::", symbol.Segments.Select(s => s.Name));
		if ((flags & MemberFlags.OmitParameters) == 0 && symbol.Parameters != null)
			name += "(" + symbol.Parameters + ")";
		if ((flags & MemberFlags.OmitReturnType) == 0 && !string.IsNullOrEmpty(symbol.ReturnType))
			name = symbol.ReturnType + " " + name;
		return name;
	}

	public override string ToString()
	{
		return Describe(this, MemberFlags.None);
	}
}
