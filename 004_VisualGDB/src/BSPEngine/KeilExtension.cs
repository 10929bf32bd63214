namespace BSPEngine
{
	/// <summary>
	/// What a device imported from a Keil pack needs for Keil's own tools: its CPU type and the
	/// symbols that start its program and its vector table.
	/// </summary>
	public class KeilExtension
	{
		public string CPUType;
		public string EntryPoint;
		public string FirstSymbol;
	}
}
