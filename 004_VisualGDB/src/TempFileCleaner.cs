using System.Diagnostics;

/// <summary>
/// Opens files that the user asks to see with the program the system has for them.
/// </summary>
public static class TempFileCleaner
{
	public static void OpenFile(string fileName)
	{
		Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
	}
}
