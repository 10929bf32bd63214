/*
 * Declares host services that advanced controls ask for: a themed image list, highlight colors per
 * brush type and memory view settings. It also declares a way to attach WPF bars to an editor,
 * where each attachment returns an IDisposable.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;
using GalleRio.CppEngine;

namespace GalleRio.IntelliSense
{
	[System.Reflection.Obfuscation(Exclude = true)]
	public enum HighlightBrushType
	{
		None,
		Normal,
		Write,
		Macro,
		MacroWrite,
		/// <summary>
		/// ValueCount follows the real kinds, so its value is their number, 5. This makes it usable
		/// for sizing per-type tables.
		/// </summary>
		ValueCount,
	}

	public interface IAdvancedControlHost
	{
		IImageListHolder GetThemedImageList();
		void GetSymbolResultHighlightColors(HighlightBrushType type, out System.Drawing.Color backColor, out System.Drawing.Color foreColor);
		GalleRio.CppEngine.MemoryVisualSettings GetMemoryVisualSettings();
	}

	public interface IEditorBarManager
	{
		IDisposable AttachWpfBar(FrameworkElement bar, bool toBack);
	}

	public interface IImageListHolder : IDisposable
	{
		int ImageCount { get; }
		BitmapImage GetImage(int index);
	}
}
