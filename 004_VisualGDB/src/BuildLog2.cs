/// <summary>
/// The editor that the rules rewriting a build script act for (the CMake edit manager, the Vitis
/// item commands); the rules are handed it and call nothing on it.
/// </summary>
public interface BuildLog2
{
}
