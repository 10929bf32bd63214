/// <summary>
/// The code-assistance engine's handle on one file (CppLanguageService's FileBackendInfo), that a
/// document snapshot or a resolved reference carries along with the file's path. Callers keep it
/// only as a handle.
/// </summary>
public interface IBackendInfo
{
}
