namespace LanlaLix.Logic
{
	/// <summary>
	/// The descriptor (RTOS.xml) of an RTOS that can be recognized by the symbols of a program.
	/// </summary>
	public class EmbeddedRTOSProfile : ProfileWithBaseDir
	{
		public string UniqueID;
		/// <summary>
		/// A name of the form "a|b" is satisfied by either symbol.
		/// </summary>
		public ELFSymbolReference[] RequiredSymbols;
		/// <summary>
		/// ELF machine IDs; null means any machine.
		/// </summary>
		public int[] SupportedMachineIDs;
		public int AutoDetectPriority;

		public override string ToString()
		{
			return UniqueID;
		}
	}
}
