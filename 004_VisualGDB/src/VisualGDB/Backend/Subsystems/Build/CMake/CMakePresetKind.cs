/*
 * CMake preset kinds; the trailing ValueCount equals 5, the number of kinds before it.
 */
using System.Security;
using System.Xml.Serialization;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	public enum CMakePresetKind
	{
		configure,
		build,
		test,
		package,
		workflow,
		ValueCount
	}
}
