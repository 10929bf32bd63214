/*
 * Holds three settings enums: header placement, a dark or light theme, and virtual terminal mode,
 * each with explicit numeric values.
 */
using ManagedLibSSH2.Connections;
using ManagedLibSSH2.QuickSync;
using MeldeTia;
using System.Windows.Controls;

namespace ManagedLibSSH2.Settings
{
	public enum HeaderOrientation
	{
		Top = 0,
		Left = 1,
		Right = 2,
		Bottom = 3,
	}

	public enum SmarTTYTheme
	{
		Dark = 0,
		Light = 1,
	}

	public enum VirtualTerminalMode
	{
		Ask = 0,
		Enabled = 1,
		Disabled = 2,
	}
}
