namespace BSPEngine
{
	/// <summary>
	/// A debug method that an embedded debug package (EDP.xml) offers, such as one debug probe.
	/// </summary>
	public class DebugMethod
	{
		public string ID;
		public string UserFriendlyName;

		public override string ToString() => UserFriendlyName ?? ID;
	}
}
