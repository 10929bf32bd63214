using System.Runtime.InteropServices;

/// <summary>
/// The IDE's UI context that is active while the startup project is an ESP-IDF project
/// (StartupProjectController switches it): the commands meant only for ESP-IDF projects are
/// visible in it. The type stands for its GUID.
/// </summary>
[Guid("e60f5b99-8442-45a7-9de3-ea0010f2dbe8")]
public sealed class EspIdfProjectContext
{
}
