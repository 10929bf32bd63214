namespace BSPEngine
{
	/// <summary>
	/// A debug method extension that also offers custom startup sequences.
	/// </summary>
	public interface IDebugMethodExtension2 : IDebugMethodExtension
	{
		ICustomStartupSequenceBuilder[] StartupSequences { get; }
	}
}
