/*
 * A three-way choice: ask each time, or answer yes or no.
 */
namespace MeldeTia.Settings
{
	public enum YesNoAsk
	{
		Ask,
		Yes,
		No
	}
}
