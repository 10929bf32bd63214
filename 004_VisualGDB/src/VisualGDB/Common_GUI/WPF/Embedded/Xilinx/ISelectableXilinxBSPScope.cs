namespace VisualGDB.Common_GUI.WPF.Embedded.Xilinx
{
	/// <summary>
	/// An entry of the BSP configuration window's scope list: a platform heading
	/// (XilinxPlatformScopeItem) or a domain whose BSP settings can be edited
	/// (XilinxBSPConfigurationContext).
	/// </summary>
	public interface ISelectableXilinxBSPScope
	{
		string Title { get; }
	}
}
