/*
 * Creates suggested-action sources for VisualGDB C/C++ buffers. The exported provider filters by
 * content type and logs, and the factory then builds a SmartTagSource for the view and edits
 * another editor component's per-view state. It wraps the source in a SuggestedActionsSource and
 * hands it to a backend client stored in the buffer's properties. Failures in the state edit or
 * the handoff are logged and the source is still returned, while other exceptions make the
 * provider return null.
 */
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Utilities;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text;
using System.ComponentModel.Composition;
using System;
using System.Reflection;

[Export(typeof(ISuggestedActionsSourceProvider))]
[ContentType("text")]
[Name("VisualGDB suggested action provider")]
public class SuggestedActionsSourceProvider : ISuggestedActionsSourceProvider
{
	public ISuggestedActionsSource CreateSuggestedActionsSource(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer textBuffer)
	{
		try
		{
			string typeName = textBuffer.ContentType.TypeName;
			Diagnostics2.Log.Info("DravidorSuggestedActionsProvider: creating tagger for " + typeName + "...");
			if (typeName != "C/C++ (VisualGDB)")
			{
				Diagnostics2.Log.Info("DravidorSuggestedActionsProvider: Not a CppEngine source. Skipping SuggestedActionsSource creation");
				return null;
			}

			Diagnostics2.Log.Info("DravidorSuggestedActionsProvider: Creating a SuggestedActionsSource for " + SuggestedActionsFactory.GetFilePath(textBuffer) + "...");
			return SuggestedActionsFactory.CreateActionsSource(textView, textBuffer) as ISuggestedActionsSource;
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "DravidorSuggestedActionsProvider: Failed to create a SuggestedActionsSource");
			return null;
		}
	}
}

class SuggestedActionsFactory
{
	/// <summary>
	/// Serves the log messages: returns the buffer's ITextDocument path, or a placeholder when
	/// there is no such property or reading it throws.
	/// </summary>
	public static string GetFilePath(Microsoft.VisualStudio.Text.ITextBuffer textBuffer)
	{
		try
		{
			if (textBuffer.Properties.TryGetProperty(typeof(Microsoft.VisualStudio.Text.ITextDocument), out Microsoft.VisualStudio.Text.ITextDocument doc))
				return doc.FilePath;

		}
		catch {}

		return "(unknown file)";
	}

	public static object CreateActionsSource(ITextView textView, Microsoft.VisualStudio.Text.ITextBuffer textBuffer)
	{
		// reference can be null here; it is still passed to SuggestedActionsSource and to the
		// backend client.
		var reference = SmartTagSource.TryCreateFor(textView, textBuffer);
		Diagnostics2.Log.Info("Creating a SuggestedActionsProvider for " + GetFilePath(textBuffer) + "...");
		Diagnostics2.Log.Info("Attempting a fix for TemplateBarAdornmentManager...");
		try
		{

			// For each buffer property whose key text mentions TemplateBarAdornmentManager,
			// reflection reaches the value's private _proxies dictionary and removes this view's
			// entry; if that field is absent or not a dictionary, nothing changes.
			foreach (var p in textBuffer.Properties.PropertyList)
			{
				if (p.Key?.ToString()?.Contains("TemplateBarAdornmentManager") == true)
				{
					var v = p.Value;
					if (v != null)
					{
						var del = v.GetType().GetField("_proxies", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(v) as System.Collections.IDictionary;
						if (del != null)
						{
							del.Remove(textView);
						}
					}
				}
			}
		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "failed to execute the workaround for TemplateBarAdornmentManager bug");
		}

		var provider = new SuggestedActionsSource(reference);
		try
		{
			// The backend client is stored under its interface type as the property key; when it
			// is absent, the source is still returned and no client is notified.
			if (textBuffer.Properties.ContainsProperty(typeof(GalleRio.IUniversalSmartTagBackendClient)))
			{
				var client = textBuffer.Properties.GetProperty<GalleRio.IUniversalSmartTagBackendClient>(typeof(GalleRio.IUniversalSmartTagBackendClient));
				Diagnostics2.Log.Info("Backend client " + (client == null ? "missing" : "found"));
				// The cast throws if the source is not a smart-tag backend; the catch below logs
				// it.
				client?.OnBackendAvailable(reference);
			}
			else
				Diagnostics2.Log.Info("No backend client found. Could not create the SuggestedActionsProvider");

		}
		catch (Exception ex)
		{
			Diagnostics2.Log.Error(ex, "Failed to create a SuggestedActionsProvider");
		}
		return provider;
	}
}
