/*
 * X server choices; Ask is the default value, and Custom has no display text.
 */
using MeldeTia.Settings;

namespace ManagedLibSSH2.Settings
{
	public enum XServerType
  {
		[DisplayText("Ask on first use")]
		Ask,
		[DisplayText("vcxsrv (recommended)")]
		Vcxsrv,
		[DisplayText("XMing (legacy)")]
		XMing,
		Custom,
	}
}
