namespace LanlaLix.Logic
{
	/// <summary>
	/// The descriptor (plugin.xml) of a live watch plug-in: the assembly and class to create, and
	/// the program symbols that make it apply.
	/// </summary>
	public class LiveWatchPlugin : ProfileWithBaseDir
	{
		public string UniqueID;
		/// <summary>
		/// The plug-in's assembly, relative to BaseDirectory.
		/// </summary>
		public string PluginModule;
		public string PluginClass;
		public string[] RequiredSymbols;
		public string[] IncompatibleSymbols;
		/// <summary>
		/// ELF machine IDs; null means any machine.
		/// </summary>
		public int[] SupportedMachineIDs;

		public override string ToString()
		{
			return UniqueID;
		}
	}
}
