namespace CppProjectEngine.CodeExplorer
{
	/// <summary>
	/// CommentRules can only be read from here, not replaced.
	/// </summary>
	public interface IOutlineViewSettings
	{
		bool TrackSelection { get; set; }
		bool UpdateAutomatically { get; set; }
		bool SingleClickNavigation { get; set; }
		ICommentRule[] CommentRules { get; }
	}
}
