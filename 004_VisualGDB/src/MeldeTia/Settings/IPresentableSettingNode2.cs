/*
 * Presentable setting tree node that adds bold and read-only flags to highlighted text.
 */
using MeldeTia.Text;
using MeldeTia.Trees.Presentable;

namespace MeldeTia.Settings
{
    public interface IPresentableSettingNode2 : IPresentableTreeNodeWithHighlightBlocks
	{
		bool IsBold { get; }
		bool IsReadOnly { get; }		
    }

}
