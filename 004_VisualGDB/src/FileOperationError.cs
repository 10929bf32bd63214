/// <summary>
/// One item that a file operation could not process, and why.
/// </summary>
public class FileOperationError
{
	public string FileName;
	public FileOpErrorCode Error;
	public string Message;

	public FileOperationError(string fileName, FileOpErrorCode error, string message)
	{
		FileName = fileName;
		Error = error;
		Message = message;
	}
}
