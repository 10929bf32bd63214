/*
 * Record pairing a pack ID with a version, both held as strings.
 */
namespace VisualGDB.Backend.Embedded.Keil
{
	public struct PackVersionRecord
	{
		public string ID;
		public string Version;
	}
}
