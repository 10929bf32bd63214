namespace VisualGDB.Common_GUI.WPF.Embedded.Xilinx
{
	/// <summary>
	/// The heading of a platform's domains in the BSP configuration window's scope list; it
	/// cannot be selected itself.
	/// </summary>
	public class XilinxPlatformScopeItem : ISelectableXilinxBSPScope
	{
		public string Title { get; }

		public XilinxPlatformScopeItem(string platformName)
		{
			Title = platformName;
		}

		public override string ToString() => Title;
	}
}
