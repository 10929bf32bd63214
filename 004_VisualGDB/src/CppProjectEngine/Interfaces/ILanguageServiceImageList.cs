/*
 * Image list exposing a raw handle and indexes of known images, and converting to bitmaps by
 * symbol kind or by selection.
 */
using System;

namespace CppProjectEngine.Interfaces
{
	public interface ILanguageServiceImageList
	{
		int GetIndexOfKnownImage(EnumSelection image);
		IntPtr RawHandle { get; }
		System.Drawing.Image ToWinformsBitmap(SymbolKind dtt);
		System.Drawing.Image ToWinformsBitmap(EnumSelection image);
	}
}
