using System;

namespace ZalmeZa.Building
{
	/// <summary>
	/// The slot of the build status that a post-build link fills; a later link for the same slot
	/// stands for the same action.
	/// </summary>
	public enum PostBuildPlaceholders
	{
		None,
		MemoryExplorer,
	}

	/// <summary>
	/// A link shown under the status of a finished build; clicking it runs ClickAction. The
	/// presenter shows the link through ToString, so that is its text.
	/// </summary>
	public class PostBuildLink
	{
		public readonly string ID;
		public readonly string Text;
		public readonly PostBuildLinkIcon Icon;
		public readonly Action ClickAction;
		public readonly PostBuildPlaceholders Placeholder;

		public PostBuildLink(string id, string text, PostBuildLinkIcon icon, Action clickAction, PostBuildPlaceholders placeholder)
		{
			ID = id;
			Text = text;
			Icon = icon;
			ClickAction = clickAction;
			Placeholder = placeholder;
		}

		public override string ToString() => Text;
	}
}
