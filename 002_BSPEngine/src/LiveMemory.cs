using System;

namespace BSPEngine
{
    /// <summary>
    /// Callback function used with CreateLiveMemoryEvaluator() to report line transfers.
    /// </summary>
    public delegate void LiveMemoryLineHandler(string line, bool incoming);

    /// <summary>
    /// Invalid is the zero value, so a default-initialized direction is never mistaken for a real
    /// read or write.
    /// </summary>
    public enum LiveMemoryIODirection
    {
        Invalid,
        Read,
        PartialRead,
        Write
    }

    public interface ILiveMemoryEngine
    {
        ILiveMemoryEvaluator CreateLiveMemoryEvaluator(LoadedBSP.ConfiguredMCU mcu, ConfiguredDebugMethod method);
    }


    /// <summary>
    /// Adds Restart on top of batched requests; the cookie is passed through opaquely by callers.
    /// </summary>
    public interface ILiveMemoryEvaluator3 : ILiveMemoryEvaluator2
	{
        /// <summary>
        /// Restarts the evaluator.
        /// </summary>
        void Restart(object cookie);
    }
    /// <summary>
    /// Callers must dispose the evaluator to release its connection, since it extends IDisposable.
    /// </summary>
    public interface ILiveMemoryEvaluator2 : ILiveMemoryEvaluator, IDisposable
    {
        /// <summary>
        /// Performs a series of partial reads/writes.
        /// </summary>
        /// <returns>
        /// False if the operation failed in a non-fatal way.
        /// </returns>
        bool RunMultipleIORequests(AlignedIORequest[] requests);
    }
    /// <summary>
    /// Start must be called before ReadMemory or WriteMemory can be expected to work.
    /// </summary>
    public interface ILiveMemoryEvaluator : IDisposable
    {
        /// <summary>
        /// Call once before any memory access.
        /// </summary>
        void Start();

        /// <summary>
        /// An IN or OUT packet happened.
        /// </summary>
        event LiveMemoryLineHandler LineTransferred;

		/// <summary>
		/// Supported memory access sizes.
		/// </summary>
        int[] SupportedAccessSizes { get; }

		/// <summary>
		/// Expects an aligned address and a count that is one of SupportedAccessSizes.
		/// </summary>
        byte[] ReadMemory(ulong address, int size);


		/// <summary>
		/// Expects an aligned address and a count that is one of SupportedAccessSizes.
		/// </summary>
        void WriteMemory(ulong address, byte[] value, int offset, int length);

		/// <returns>
		/// True if a break was detected and the core has been halted in the debugger.
		/// False if no break was detected, the core has been left running.
		/// </returns>
        bool TryCauseBreak();
    }
}
