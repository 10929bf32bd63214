/// <summary>
/// Answers whether the registered licence covers a feature. Without a registered licence or a
/// trial that the activation server started, nothing is covered; each caller then refuses in its
/// own words.
/// </summary>
internal static class EditionChecker
{
	public enum Edition
	{
		Custom,
		Ultimate,
		Embedded,
		Linux,
		Android,
		Arduino,
		AdvancedAnalysis,
		ProjectTemplates,
		RealtimeWatch,
		LinuxDynamicAnalysis,
		WindowsProjects,
		EmbeddedProjects,
		RefactorScript,
		CustomShortcutsInQuickSelector,
	}

	/// <summary>
	/// The callers show their own message, so none is shown here unless showMessage is set.
	/// </summary>
	public static bool IsAvailable(Edition feature, bool showMessage)
	{
		if (LicenseExpiry.IsTrialValid || LicenseManager.Instance.HasFeature(feature))
			return true;
		if (showMessage)
			System.Console.WriteLine("Your edition of VisualGDB does not support this feature (" + feature + ").");
		return false;
	}
}
