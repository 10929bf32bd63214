using System;
using System.Windows;

namespace GardaTec.Graphs
{
	/// <summary>
	/// Raised by GraphDocumentPresenter after it has laid its document out.
	/// </summary>
	public class ArrangePassCompletedEventArgs : EventArgs
	{
		public readonly Size FinalSize;

		public ArrangePassCompletedEventArgs(Size finalSize)
		{
			FinalSize = finalSize;
		}
	}
}
