namespace BSPEngine
{
	/// <summary>
	/// One kind of debug probe that a debug method supports, with the USB identities that the
	/// probe is found by.
	/// </summary>
	public class ProgrammingInterface
	{
		public string ID;
		public UsbIdentity[] Identities;

		public override string ToString() => ID;
	}
}
