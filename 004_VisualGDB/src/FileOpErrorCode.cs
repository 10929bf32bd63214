/// <summary>
/// Why a file operation failed on one item.
/// </summary>
public enum FileOpErrorCode
{
	Other,
	FileNotFound,
	FileInUse,
	AccessDenied,
}
