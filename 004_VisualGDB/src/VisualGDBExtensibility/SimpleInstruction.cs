namespace VisualGDBExtensibility
{
	/// <summary>
	/// One disassembled instruction: its address and its text.
	/// </summary>
	public class SimpleInstruction
	{
		public ulong Address;
		public string Text;

		public override string ToString()
		{
			return string.Format("0x{0:x8}: {1}", Address, Text);
		}
	}
}
