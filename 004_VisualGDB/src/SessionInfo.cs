using System.Runtime.InteropServices;

/// <summary>
/// The native engine's counts of the requests it made to read remote files (CppSession.GetInfo),
/// shown among the remote file system's statistics.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct SessionInfo
{
	public int DownloadRequests;
	public int DownloadTime;
	public int ListRequests;
	public int ListTime;
}
