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
	}
}
