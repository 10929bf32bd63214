/*
 * Tells whether scrolling is by a relative or an absolute amount.
 */
namespace CppProjectEngine.CodeExplorer
{
	public enum ScrollType
	{
		Relative,
		Absolute,
	}
}
