namespace ObroVex.GUI.DialogWindows
{
	/// <summary>
	/// The terms that the user accepts before a model is used (the AI host's AgreementInfo, part 016's
	/// CppBuildErrorTracker): only the summary of the agreement stands here, its title and the
	/// address of its full text.
	/// </summary>
	public class AgreementDialog
	{
		public class AgreementSummary
		{
			public string Title;
			public string URL;
		}
	}
}
