/*
 * Gets or sets a file's code page and normalizes its line endings.
 */
using MeldeTia.Trees.Presentable;

namespace CppProjectEngine.Interfaces
{
	public interface IFileEncodingManager
	{
		int CurrentCodePage { get; set; }
		void FixLineEndings();
	}
}
