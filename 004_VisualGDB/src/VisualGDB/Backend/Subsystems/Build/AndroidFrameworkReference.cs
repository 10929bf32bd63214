/*
 * Refers to an Android framework by its ID string.
 */
namespace VisualGDB.Backend.Subsystems.Build
{
	public struct AndroidFrameworkReference
	{
		public string FrameworkID;
	}
}
