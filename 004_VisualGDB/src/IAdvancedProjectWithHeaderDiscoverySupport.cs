/// <summary>
/// Marks the projects (CMake, ESP-IDF, Xilinx Vitis) whose build settings take the include
/// directories that header discovery finds (through IBuildSettingsAccesor); no file calls a
/// member through it, so it declares none.
/// </summary>
internal interface IAdvancedProjectWithHeaderDiscoverySupport
{
}
