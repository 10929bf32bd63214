/*
 * Empty class carrying nothing but a fixed COM GUID attribute.
 */
using System.Runtime.InteropServices;

namespace VisualGDB.VSPackage
{
	[Guid("026DD2DB-0EA6-4512-A9D9-F3CA6893DE41")]
	public class VisualKernelProjectFactory
	{
	}
}
