public abstract partial class PathSegment
{
	/// <summary>
	/// The segment as it is written after the path before it.
	/// </summary>
	public abstract string Text { get; }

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
