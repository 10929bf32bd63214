using BSPEngine;

namespace VisualGDB.Backend.NewToolchainEngine
{
	/// <summary>
	/// An entry of a toolchain list that offers the toolchains that can be downloaded for one target
	/// instead of one that is installed; a filter matches it by that target alone.
	/// </summary>
	public class ToolchainDownloadShortcut : ISelectableToolchain
	{
		public readonly DownloadableToolchainSet Toolchain;

		public ToolchainDownloadShortcut(DownloadableToolchainSet toolchain)
		{
			Toolchain = toolchain;
		}

		public bool IsDeletable => false;
		public string UniqueID => "download:" + Toolchain?.Target;
		public ToolchainIconType Icon => ToolchainIconType.Download;
		public string DetailLine => Toolchain?.ErrorMessage;
		public string UserFriendlyTarget => Toolchain?.Target;

		public override string ToString() => "Download a toolchain for " + Toolchain?.Target;
	}
}
