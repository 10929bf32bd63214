namespace MeldeTia.Tasks
{
	/// <summary>
	/// What one output line of a running tool says about its progress: the share done (0 to 1, null
	/// when unknown) and the text to show (null to keep the last one).
	/// </summary>
	public struct ProgressUpdate
	{
		public double? Progress;
		public string Text;

		public static ProgressUpdate FromPercentage(double? percentage)
		{
			return new ProgressUpdate { Progress = percentage / 100.0 };
		}
	}
}
