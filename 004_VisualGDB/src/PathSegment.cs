public abstract partial class PathSegment
{
	/// <summary>
	/// The segment as it is written after the path before it.
	/// </summary>
	public abstract string Text { get; }

	/// <summary>
	/// The name under which the segment hangs in its parent node of a path tree, and that node
	/// (null while the segment is in no tree).
	/// </summary>
	internal string name;
	internal PathSegment parent;

	internal void SetParent(PathSegment parent, string name)
	{
		this.parent = parent;
		this.name = name;
	}

	public class DotSegment : PathSegment
	{
		readonly string Name;

		public DotSegment(string name)
		{
			Name = name;
		}

		public override string Text => "." + Name;
	}

	public class BracketSegment : PathSegment
	{
		readonly string Key;

		public BracketSegment(string key)
		{
			Key = key;
		}

		/// <summary>
		/// Backslashes are escaped before quotes, so the backslashes added for quotes are not
		/// doubled. For example, a"b becomes ["a\"b"].
		/// </summary>
		public override string Text => "[\"" + Key.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"]";
	}
}
