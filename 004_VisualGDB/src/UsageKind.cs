/// <summary>
/// The CMake interface a code model was read through: the server protocol or the file API.
/// </summary>
public enum UsageKind
{
	ServerAPIv1,
	FileAPI,
}
