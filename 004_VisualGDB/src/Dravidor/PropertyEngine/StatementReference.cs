namespace Dravidor.PropertyEngine
{
	/// <summary>
	/// Points at one statement of a build script through the backtrace entry of its call.
	/// </summary>
	public struct StatementReference
	{
		public TargetBacktraceEntry Backtrace;
		public bool IsPrimary;

		/// <summary>
		/// False for the default value, which points at no file.
		/// </summary>
		public bool IsValid => Backtrace.RawFilePath != null;

		/// <summary>
		/// Checks, before files are picked for a target, that the statement that takes them is
		/// known (the build reported where the target is defined).
		/// </summary>
		public void Touch()
		{
			if (!IsValid)
				throw new System.Exception("The build did not report the statement that defines this target, so sources cannot be added to it.");
		}
	}
}
