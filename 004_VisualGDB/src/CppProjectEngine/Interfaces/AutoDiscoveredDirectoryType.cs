/*
 * Classifies where a discovered directory comes from; Invalid is first, so it is the default
 * value.
 */
namespace CppProjectEngine.Interfaces
{
	public enum AutoDiscoveredDirectoryType
	{
		Invalid,
		RelativeToProject,
		GenericAbsoluteOrFromAppdata,
		FromSysroot,
		FromToolchainDirectory,
		RemoteURL,
	}
}
