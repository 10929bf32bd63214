using System.Collections.Generic;
using System.Linq;

namespace BSPEngine
{
	/// <summary>
	/// All memory regions of a device.
	/// </summary>
	public class AdvancedMemoryMap
	{
		public MCUMemory[] Memories;

		/// <summary>
		/// A map with the given regions after these; null regions are left out.
		/// </summary>
		public AdvancedMemoryMap Concat(IEnumerable<MCUMemory> extra)
		{
			return new AdvancedMemoryMap { Memories = (Memories ?? new MCUMemory[0]).Concat(extra ?? new MCUMemory[0]).Where(m => m != null).ToArray() };
		}
	}
}
