/*
 * Declares block editor editing contracts: a manager takes keys for a document run and exposes a
 * cancellable pending edit, which adjusts the run offset by ref.
 */
using ZalmeZa.Editor.Core;
using ZalmeZa.WPF.CommonControls;

namespace AlviVia
{
	public interface IBlockEditorEditManager
	{
		void HandleKey(char key, BlockDocument.Run run);
		IPendingBlockEdit ActiveEdit { get; }
		void CancelEdit();
	}

	public interface IPendingBlockEdit
	{
		string AlignedText { get; }
		void HandleKey(char key, ref int offsetInRun);
		ulong RunAddress { get; }
	}
}
