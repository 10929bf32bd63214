using BSPEngine;

namespace VisualGDB.Backend.Subsystems.Project
{
	/// <summary>
	/// A memory of an embedded board that its device definition does not list (an external FLASH or
	/// RAM chip), kept in the project's profile (EmbeddedProfile.ExtraMemories); the project's memory
	/// map adds it to the device's memories.
	/// </summary>
	public class ExtraMemory
	{
		public string Name;
		public ulong Address;
		public ulong Size;
		public ExtraMemoryType Type;

		/// <summary>
		/// The memory as the device's memories are listed; the debugger cannot write software
		/// breakpoints into a FLASH memory, so it uses hardware breakpoints there.
		/// </summary>
		public MCUMemory ToMCUMemory()
		{
			return new MCUMemory
			{
				Name = Name,
				Address = Address,
				Size = Size,
				Flags = Type == ExtraMemoryType.FLASH ? MCUMemoryFlags.NoSoftwareBreakpoints : MCUMemoryFlags.None,
			};
		}
	}
}
