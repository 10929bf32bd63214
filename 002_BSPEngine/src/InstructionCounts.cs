namespace BSPEngine
{
	/// <summary>
	/// Counts of a given event for an instruction range.
	/// </summary>
    public struct InstructionCounts
    {
		/// <summary>
		/// Count of the same event over all instructions.
		/// </summary>
        public ulong Total;

		/// <summary>
		/// Event counts for individual instructions.
		/// </summary>
        public ulong[]  PerOffset;
    }
}
