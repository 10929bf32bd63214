/*
 * Chooses between removing the build directory and a make-clean step when cleaning a CMake
 * project.
 */
using MeldeTia;
using VirtualMachineController;
using VirtualMachineController.Interfaces;
using VisualGDB.Backend.Subsystems.Build;
using VisualGDB.Backend.Subsystems.Build.CMake;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.Backend.Subsystems.Build.CMake
{
	public enum CMakeCleanMode
	{
		RemoveBuildDirectory,
		MakeClean,
	}
}
