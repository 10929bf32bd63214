/*
 * Terminal color roles; None is 0 and is the default for an unset field.
 */
using System.Drawing.Text;
using System.Windows.Interop;

namespace GardaTec.Terminal
{
	public enum DeviceTerminalColor
	{
		None,
		Background,
		Disconnected,
		Text,
		Echo,
		GrayedOutText
	}
}
