/// <summary>
/// A debug session that records a trace (a /trace run or a tracing session of the IDE).
/// </summary>
internal interface da5 : IDebugCustomizationService
{
	/// <summary>
	/// The trace that the session records.
	/// </summary>
	i23 t2 { get; }
}
