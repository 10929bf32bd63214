/*
 * Exposes one flag about kernel release projects. The project argument extractor receives it when
 * a multi-file search starts.
 */
namespace GalleRio.CppEngine
{
	public interface IMultiProjectInformationProvider
	{
		bool HasKernelReleaseProjects { get; }
	}
}
