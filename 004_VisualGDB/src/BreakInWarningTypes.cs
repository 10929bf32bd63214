/// <summary>
/// Warnings shown while a break-in into the running target is taking long.
/// </summary>
internal static class BreakInWarningTypes
{
	/// <summary>
	/// The warning about the current break-in, if any (null while there is nothing to add).
	/// </summary>
	internal class BreakInWarningState
	{
		public string ExtraWarning;
	}
}
