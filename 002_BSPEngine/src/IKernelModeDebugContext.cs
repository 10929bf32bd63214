namespace BSPEngine
{
    /// <summary>
    /// Extends the project debug context with facts about where the GDB server runs and which board
    /// was detected.
    /// </summary>
    public interface IKernelModeDebugContext : IAdvancedProjectDebugContext
    {
        /// <summary>
		/// Returns true if the GDB server program will be executed on a remote host.
		/// </summary>
        bool GDBRunsRemotely { get; }

		/// <summary>
		/// Returns the name of the detected embedded board, or null if not applicable.
		/// </summary>
        string AutoDetectedBoardName { get; }
    }
}
