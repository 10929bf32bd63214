/*
 * Exposes the IDE's active document to the document layer. The constructor captures the active
 * file's path and a caret position, and Options returns that captured pair unchanged, while
 * RootPath reads the active document again on each call. GetSelection looks a file up among open
 * editor windows and pulls tab settings out of its text buffer. OpenDocument hands off to the
 * tracker. Host supplies the DTE object that the constructor, RootPath and GetSelection all read.
 */
using System;
using EnvDTE;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Documents;
using ZalmeZa.Editor.Coordinates;

class ActiveDocumentContext : IDocumentHostBase, IDocumentHost
{
	public CppBuildErrorTracker Host;
	readonly ScopeBase _ContentSource;
	readonly RequestInfo _Location;

	public ScopeBase Provider => _ContentSource;

	public ActiveDocumentContext(CppBuildErrorTracker host, SourceCoordinates coordinates, ScopeBase contentSource)
	{
		// _Location keeps the default path and coordinates when no document is active.
		Host = host;
		_ContentSource = contentSource;
		EnvDTE.Document activeDocument = Host.Dte.ActiveDocument;
		if (activeDocument == null)
			_Location = new RequestInfo(default(DocumentPath), default(SourceCoordinates));
		else
		{
			if (!coordinates.Valid)
			{
				TextSelection selection = (TextSelection)activeDocument.Selection;
				coordinates = new SourceCoordinates(selection.CurrentLine - 1, selection.CurrentColumn - 1);
			}
			_Location = new RequestInfo(DocumentPathHelper.ToDocumentPath(activeDocument.FullName), coordinates);
		}
	}

	public DocumentPath RootPath
	{
		get
		{
			// Unlike Options, this is read live, so it can differ from the path captured at
			// construction once another document becomes active; no active document yields the
			// default path.
			string fullName = Host.Dte.ActiveDocument?.FullName;
			if (fullName == null)
				return default(DocumentPath);
			return DocumentPathHelper.ToDocumentPath(fullName);
		}
	}

	public string Caption => "cpp";

	public RequestInfo Options => _Location;

	public bool IsOpen => true;

	public event EventHandler<NotificationEventArgs2> Changed;

	public CompletionRequest GetSelection(DocumentPath path)
	{
		string fullPath = DocumentPathHelper.GetFullPath(path);
		var serviceProvider = new ServiceProvider((Microsoft.VisualStudio.OLE.Interop.IServiceProvider)Host.Dte);
		if (VsShellUtilities.IsDocumentOpen(serviceProvider, fullPath, Guid.Empty, out IVsUIHierarchy hierarchy, out uint itemId, out IVsWindowFrame frame) && hierarchy != null)
		{
			IVsTextView textView = VsShellUtilities.GetTextView(frame);
			IVsTextLines lines = null;
			if (textView != null)
				textView.GetBuffer(out lines);

			// The CodeSource is read from the buffer by reflection; lines stays null when the
			// frame has no text view, and a null at any step of this chain falls through to the
			// default request.
			var codeSource = new ReflectedPropertyAccessor(lines).ReadProperty(typeof(CodeSource)) as CodeSource;
			if (codeSource != null)
			{
				var fileInfo = codeSource.Host?.Navigation as EditorContext;
				if (fileInfo != null)
				{
					var settings = fileInfo?.Indentation is IndentOptions indentation ? new IndentSettings(indentation.TabSize, indentation.UseTabs) : default(IndentSettings);
					// A size of zero, including the default settings used when there are no
					// IndentOptions, counts as no information and also gives the default request.
					if (settings.Size > 0)
						return new CompletionRequest { Indentation = new CompletionRequest.IndentationOptions { UseTabs = settings.UseTabs, TabSize = settings.Size } };
				}
			}
		}

		return default(CompletionRequest);
	}

	public OpenResult OpenDocument(DocumentPath path, CreateOptions options, Placement editOptions = Placement.Default)
	{
		return Host.CreateDocumentHandle(path, options, editOptions);
	}

	public DocumentPath CreateDocument(string name = null, DocumentPath basePath = default(DocumentPath))
	{
		return default(DocumentPath);
	}
}
