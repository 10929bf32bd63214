/*
 * Reports a flag for whether kernel release projects are present.
 */
using MeldeTia.Trees.Presentable;

namespace CppProjectEngine.Interfaces
{
	public interface IMultiProjectInformationProvider
	{
		bool HasKernelReleaseProjects { get; }
	}
}
