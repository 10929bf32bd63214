/*
 * Declares a settings class, filed under the Editor/Review category, that holds a single YesNoAsk
 * value.
 */
using MeldeTia.Settings;

namespace AIEngineVSHost
{
	[Category("Editor/Review")]
	public class ChangeReviewPreferences
	{
		public YesNoAsk ConfirmAllOnSave;
	}
}
