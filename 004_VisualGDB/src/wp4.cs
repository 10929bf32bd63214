/// <summary>
/// Who drives a debug launch context: d is the command-line program (/launch, /trace, unit test
/// runs), which reports to the console and waits for the session itself.
/// </summary>
internal enum wp4
{
	d,
}
