/// <summary>
/// A project of the solution that an Advanced CMake project model (CMakeProject) loads: its
/// configurations come from CMake, so the IDE's configuration commands cannot add any.
/// </summary>
internal interface ICMakeProject
{
}
