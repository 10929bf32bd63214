namespace VisualGDB.Common_GUI.WPF
{
	/// <summary>
	/// The platforms (boards, MCUs) an embedded project can have configurations for, as
	/// EmbeddedPlatformsWindow lists them: each with a check box set for the ones the project
	/// already uses.
	/// </summary>
	public interface IEmbeddedPlatformSource
	{
		string WindowTitle { get; }

		/// <summary>
		/// The platforms to list; may throw when their source (an SDK, a checkout) cannot be read.
		/// </summary>
		EmbeddedPlatformsWindow.PlatformItem[] LoadPlatforms();
	}
}
