using MeldeTia.Settings;

namespace AIEngineVSHost
{
	[Page("Editor/Review")]
	public class ChangeReviewPreferences
	{
		public YesNoAsk ConfirmAllOnSave;
	}
}
