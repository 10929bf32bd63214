/*
 * Declares one yes/no/ask preference grouped under an editor review label.
 */
using MeldeTia.Settings;

namespace AIEngineVSHost
{
	[ClassLabel("Editor/Review")]
	public class ChangeReviewPreferences
	{
		public YesNoAsk ConfirmAllOnSave;
	}
}
