/// <summary>
/// What a build subsystem registers its build directories for (BuildDirectoryRegistry.Category):
/// Build for resolving the relative paths in build output, UserPaths for the paths that the user
/// picks or types on the build machine, which are kept relative to the build directory.
/// </summary>
internal enum PathCategories
{
	Build,
	UserPaths,
}
