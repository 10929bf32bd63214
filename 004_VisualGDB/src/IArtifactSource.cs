/// <summary>
/// The CMake cache of a loaded project (CMakeProject.CMakeCache): its entries by name, text
/// expanded through them and the encoder that writes paths under the cache's root directories.
/// </summary>
public interface IArtifactSource
{
	string GetValue(string name);
	string Expand(string text);
	CMakeCacheRootEncoder RootEncoder { get; }
}
