/*
 * Empty class whose only content is its fixed COM GUID attribute.
 */
using System.Runtime.InteropServices;

namespace VisualGDB.VSPackage
{
	[Guid("3C711031-768D-4B2D-A825-D13EC0F551CA")]
	public class VisualGDBProjectFactory
	{
	}
}
