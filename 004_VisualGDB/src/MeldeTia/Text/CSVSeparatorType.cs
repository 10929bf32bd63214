/*
 * CSV separator choice: comma, semicolon, or Auto to choose one.
 */
namespace MeldeTia.Text
{
	public enum CSVSeparatorType
	{
		Auto,
		Comma,
		Semicolon,
	}
}
