/*
 * Beep options; None has no display text, and WaveFile is shown as Custom.
 */
using MeldeTia.Settings;

namespace ManagedLibSSH2.Settings
{
	public enum BeepMode
  {
	  None,
	  [DisplayText("Default system beep")]
	  SystemBeep,
	  [DisplayText("Beep through PC speaker")]
	  ConsoleBeep,
	  [DisplayText("Custom")]
	  WaveFile,
  }
}
