/*
 * Lists the icons a managed BSP task can show, or none.
 */
using Dravidor;
using System.Windows;

namespace VendorSDKManager.BSPBased
{
	public enum ManagedBSPTaskIcon
	{
		None,
		Configure,
		Refresh,
		Pack,
	}
}
