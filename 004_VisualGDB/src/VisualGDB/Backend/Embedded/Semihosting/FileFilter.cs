/*
 * Three-way file filter: all files, none, or only own files.
 */
namespace VisualGDB.Backend.Embedded.Semihosting
{
	public enum FileFilter
	{
		All,
		None,
		OwnFilesOnly,
	}
}
