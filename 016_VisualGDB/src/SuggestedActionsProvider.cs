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
	public ISuggestedActionsSource CreateSuggestedActionsSource(ITextView textView, ITextBuffer textBuffer)
	{
		try
		{
			string typeName = textBuffer.ContentType.TypeName;
			Logger.Shared.VerboseLog("DravidorSuggestedActionsProvider: creating tagger for " + typeName + "...");
			// Only VisualGDB C/C++ buffers are handled; any other content type returns null.
			if (typeName != "C/C++ (VisualGDB)")
			{
				Logger.Instance.VerboseLog("DravidorSuggestedActionsProvider: Not a CppEngine source. Skipping SuggestedActionsSource creation");
				return null;
			}

			Logger.Instance.VerboseLog("DravidorSuggestedActionsProvider: Creating a SuggestedActionsSource for " + SuggestedActionsFactory.GetFilePath(textBuffer) + "...");
			return SuggestedActionsFactory.CreateActionsSource(textView, textBuffer) as ISuggestedActionsSource;
		}
		catch (Exception ex)
		{
			Logger.Instance.ErrorLog(ex, "DravidorSuggestedActionsProvider: Failed to create a SuggestedActionsSource");
			return null;
		}
	}
}

class SuggestedActionsFactory
{
	public static string GetFilePath(ITextBuffer textBuffer)
	{
		try
		{
			if (((IPropertyOwner)textBuffer).Properties.TryGetProperty(typeof(Microsoft.VisualStudio.Text.ITextDocument), out Microsoft.VisualStudio.Text.ITextDocument doc))
				return doc.FilePath;

		}
		catch {}

		// Used only for logging, so any failure falls back to a placeholder name.
		return "(unknown file)";
	}

	public static object CreateActionsSource(ITextView textView, ITextBuffer textBuffer)
	{
		var reference = SmartTagSource.TryCreateFor(textView, textBuffer);
		Logger.Instance.VerboseLog("Creating a SuggestedActionsProvider for " + GetFilePath(textBuffer) + "...");
		Logger.Instance.VerboseLog("Attempting a fix for TemplateBarAdornmentManager...");
		try
		{

			// Removes this view from the private _proxies dictionary of any
			// TemplateBarAdornmentManager buffer property; reached through reflection, so the
			// field may be absent, which is tolerated.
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
			Logger.Instance.ErrorLog(ex, "failed to execute the workaround for TemplateBarAdornmentManager bug");
		}

		// The source is returned even if the backend hookup below fails.
		var provider = new SuggestedActionsSource(reference);
		try
		{
			if (textBuffer.Properties.ContainsProperty(typeof(BackendClient)))
			{
				var client = textBuffer.Properties.GetProperty<BackendClient>(typeof(BackendClient));
				Logger.Instance.VerboseLog("Backend client " + (client == null ? "missing" : "found"));
				// The cast throws if the source is not an ISuggestedActionsSink; the catch below
				// logs it.
				client?.OnNewSuggestedActionsProviderCreated((ISuggestedActionsSink)reference);
			}
			else
				Logger.Instance.VerboseLog("No backend client found. Could not create the SuggestedActionsProvider");

		}
		catch (Exception ex)
		{
			Logger.Instance.ErrorLog(ex, "Failed to create a SuggestedActionsProvider");
		}
		return provider;
	}
}
