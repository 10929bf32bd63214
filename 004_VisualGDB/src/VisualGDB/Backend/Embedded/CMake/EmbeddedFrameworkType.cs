/*
 * Kinds of embedded framework a CMake project can reference, Unknown first.
 */
namespace VisualGDB.Backend.Embedded.CMake
{
	public enum EmbeddedFrameworkType
	{
		Unknown,
		BSP,
		EFP,
		StandaloneEFP,
		KEIL,
	}
}
