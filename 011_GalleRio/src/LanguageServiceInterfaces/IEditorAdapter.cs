/*
 * Contracts between symbol-search result views and their host. Result nodes form a tree of colored
 * text runs with an image index. The control shows progress, resets its content and adds root
 * nodes. The host supplies themed images, highlight colors and memory-visual settings.
 */
using System;
using System.Drawing;
using System.Reflection;
using GalleRio.CppEngine;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace LanguageServiceInterfaces
{
	[Obfuscation(Exclude = true)]
	public interface ISymbolFindResultsNode
	{
		ColoredTextBlock[] Text { get; }
		int ImageIndex { get; }
		ISymbolFindResultsNode[] ChildNodes { get; }
		void OnDoubleClick();
		void TriggerTextUpdate();
	}

	[Obfuscation(Exclude = true)]
	public enum HighlightBrushType
	{
		None,
		Normal,
		Write,
		Macro,
		MacroWrite
	}

	public interface IEditorBarManager
	{
		IDisposable AttachWpfBar(FrameworkElement bar, bool toBack);
	}

	/// <summary>
	/// The image list holder is IDisposable, so callers dispose it once they are done fetching
	/// images.
	/// </summary>
	public interface IImageListHolder : IDisposable
	{
		BitmapImage GetImage(int index);
	}

	public interface IAdvancedControlHost
	{
		ICppLanguageService CppLanguageService { get; }
		IImageListHolder GetThemedImageList();
		/// <summary>
		/// Returns the colors for a highlight type through two out parameters, background first and
		/// foreground second.
		/// </summary>
		void GetSymbolResultHighlightColors(HighlightBrushType type, out System.Drawing.Color backColor, out System.Drawing.Color foreColor);
		MemoryVisualSettings GetMemoryVisualSettings();
	}

	[Obfuscation(Exclude = true)]
	public interface ISymbolFindResultsControl
	{
		void HideProgressGUI();

		void AddSingleEntityRefs(ISymbolFindResultsNode rootNode);
		void ResetContent();

		void DisplayProgress(string globalCacheMessage, double mappedProgress, string progressText);
		event EventHandler Cancel;
		bool ShowFullFilePaths { get; set; }
		System.Windows.Media.Brush GetHighlightBrush(HighlightBrushType type, bool returnTextBrush);
		event EventHandler UnroutedDoubleClick;
	}
}
