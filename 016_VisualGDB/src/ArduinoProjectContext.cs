using System.Runtime.InteropServices;

/// <summary>
/// The IDE's UI context that is active while the startup project is an Arduino project
/// (StartupProjectController switches it): the commands meant only for Arduino projects are
/// visible in it. The type stands for its GUID.
/// </summary>
[Guid("84081b35-3a29-4ef0-bfdb-fd35110ce36a")]
public sealed class ArduinoProjectContext
{
}
