using System;

namespace BSPEngine.Tracing
{
    /// <summary>
    /// Used when creating a tracepoint to specify additional properties.
    /// </summary>
    [Flags]
    public enum LowLevelTracepointFlags
    {
        /// <summary>
        /// Without CreateEnabled a tracepoint starts disabled.
        /// </summary>
        None,
        CreateEnabled       = (1 << 0)
    }

	/// <summary>
	/// Low-level tracepoint interface supplied by the target.
	/// </summary>
    public interface ILowLevelTracepoint
	{
        /// <summary>
        /// Toggling leaves the tracepoint and its program in place.
        /// </summary>
        bool IsEnabled { get; set;  }

		/// <summary>
        /// Deletes this tracepoint.
		/// </summary>
		void Delete();

		/// <summary>
		/// Replaces the program of this tracepoint.
		/// </summary>
		/// <param name="newTraceProgram">The new program to execute</param>
		/// <param name="newClient">Client interface implementation</param>
        void ReplaceProgram(ICompiledTraceProgram newTraceProgram, ILowLevelTracepointClient newClient);
    }
}
