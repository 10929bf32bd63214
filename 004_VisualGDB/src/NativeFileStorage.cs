/// <summary>
/// Where the native engine keeps a file's contents (see CppSession.SetFileType).
/// </summary>
public enum NativeFileStorage
{
	Memory = 0,
	Disk = 1,
}
