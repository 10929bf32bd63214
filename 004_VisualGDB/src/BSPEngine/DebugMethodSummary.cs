namespace BSPEngine
{
	/// <summary>
	/// A debug method as the package catalog lists it for a debug package that may not be
	/// installed: its ID and the probes it supports.
	/// </summary>
	public class DebugMethodSummary
	{
		public string ID;
		public ProgrammingInterface[] SupportedInterfaces;

		public override string ToString() => ID;
	}
}
