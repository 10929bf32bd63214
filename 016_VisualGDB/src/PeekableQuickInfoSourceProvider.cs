/*
 * Lets the editor's QuickInfo broker obtain a QuickInfo source per buffer: one is built only for
 * buffers of the exact VisualGDB C/C++ content type that carry a CodeSource with advanced
 * QuickInfo enabled, and it receives the imported broker. Every other case logs and returns null,
 * and exceptions are logged instead of thrown.
 */
using System;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using System.ComponentModel.Composition;
using System.Windows.Controls;

[Export(typeof(IQuickInfoSourceProvider))]
[ContentType("C/C++ (VisualGDB)")]
[Name("VisualGDB QuickInfo Source")]
class PeekableQuickInfoSourceProvider : IQuickInfoSourceProvider
{
	[Import]
	internal IQuickInfoBroker QuickInfoBroker { get; set; }

	/// <summary>
	/// Both properties are constant false, so this content never holds a QuickInfo session open.
	/// </summary>
	internal class QuickInfoContent : ContentControl, IInteractiveQuickInfoContent
	{
		public bool KeepQuickInfoOpen => false;
		public bool IsMouseOverAggregated => false;
	}

	public IQuickInfoSource TryCreateQuickInfoSource(Microsoft.VisualStudio.Text.ITextBuffer textBuffer)
	{

		try
		{
			// The ContentType attribute also matches derived content types; this exact name check
			// excludes them.
			if (textBuffer.ContentType.TypeName != "C/C++ (VisualGDB)")
			{
				Diagnostics2.Log.Info("Not a CppEngine source. Skipping QuickInfoSource creation");
				return null;
			}

			if (textBuffer.Properties.ContainsProperty(typeof(CodeSource)))
			{
				var source = textBuffer.Properties.GetProperty<CodeSource>(typeof(CodeSource));
				if (source?.EnableAdvancedQuickInfo() == true)
				{
					Diagnostics2.Log.Info("Creating QuickInfoSource for " + textBuffer?.ToString());
					return new QuickInfoSource(source, textBuffer, this.QuickInfoBroker);
				}
				else
					Diagnostics2.Log.Info("No source associated with " + textBuffer?.ToString() + ". Cannot create a peekable item source.");
			}
			else
				Diagnostics2.Log.Info("No backend client found. Could not create the PeekableItemSource");
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Failed to create a PeekableItemSource");
		}
		return null;
	}
}
