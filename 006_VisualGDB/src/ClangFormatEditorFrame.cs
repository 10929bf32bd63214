/*
 * Hosts a designer control for a clang-format style file on top of a Visual Studio text buffer and
 * keeps the two in step. A 100 ms timer polls until the buffer reports a file name, then parses
 * the buffer into a config that is attached to the control. Setting changes made in the control
 * are turned into line edits and written back into the buffer while _updateDepth is raised, so
 * only edits from elsewhere flag a reparse. The frame also lists open source documents and
 * reformats them with a style through the language service.
 */
using CppLanguageService;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Threading;
using VisualGDB.Common_GUI.WPF;

internal class ClangFormatEditorFrame : DocumentFrameBase, IVsTextLinesEvents, ClangFormatEditorControl.IBackend
{
	private readonly IVsTextLines _lines;
	private readonly IVsPersistDocData _docData;
	private readonly DispatcherTimer _fileNameTimer;
	private readonly System.IServiceProvider _serviceProvider;
	private ClangFormatEditorControl _editorControl;
	/// <summary>
	/// Nonzero while OnSettingChanged is writing to the buffer; OnChangeLineText checks it so those
	/// writes are not taken for outside edits.
	/// </summary>
	private int _updateDepth;
	private IWin32Window _owner;
	private readonly Dictionary<string, string> _builtInStyles;

	public ClangFormatEditorFrame(System.IServiceProvider serviceProvider, IVsTextLines textLines, Dictionary<string, string> builtInStyles)
		: base(serviceProvider, typeof(ClangFormatEditorPane), ClangFormatEditorPane.ClangFormatFileName)
	{
		_lines = textLines ?? throw new Exception("Cannot create clang-format frame without a lines object");
		Guid eventsGuid = typeof(IVsTextLinesEvents).GUID;
		((IConnectionPointContainer)textLines).FindConnectionPoint(ref eventsGuid, out IConnectionPoint connectionPoint);
		connectionPoint.Advise(this, out uint cookie);
		_docData = textLines as IVsPersistDocData ?? throw new Exception("Cannot create clang-format frame without a document data object");

		// The buffer may not report its file name yet at construction, so loading is retried on
		// each tick until OnFileNameTimerTick succeeds and stops the timer.
		_fileNameTimer = new DispatcherTimer();
		_fileNameTimer.Interval = TimeSpan.FromMilliseconds(100);
		_fileNameTimer.Tick += OnFileNameTimerTick;
		_fileNameTimer.Start();

		_builtInStyles = builtInStyles;
		_serviceProvider = serviceProvider;

		_editorControl = new ClangFormatEditorControl(this);
		_editorControl.OpenAsTextClicked += OnOpenAsTextClicked;
		_editorControl.ReparseRequested += OnReparseRequested;
		_editorControl.Controller.SettingChanged += OnSettingChanged;
		Content = _editorControl;
		_owner = null;
	}

	private void OnSettingChanged(object sender, EventArgs args)
	{
		try
		{
			// Raised before any buffer write so the change events those writes fire leave
			// ReparsePending alone; the finally block lowers it again even when an edit throws.
			_updateDepth++;
			ClangFormatConfig config = _editorControl.Controller.GetConfigurationObjectForSaving();
			string[] lines = TextLinesHelpers.GetLines(_lines);
			_editorControl.Controller.ReparsePending = false;

			ClangFormatDocument.TextEdit[] edits = Enumerable.Reverse(new ClangFormatDocument(lines).ComputeEdits(config))
				.OrderByDescending(edit => edit.Line)
				.ThenBy(edit => edit.GetKindOrder())
				.ToArray();

			// Repeated deletes of one line end up adjacent after sorting, so remembering only the
			// last deleted line is enough to apply each delete once.
			int lastDeletedLine = -1;
			string lineEnding = LineEndingDetector.GetLineEnding(_lines, 0);

			foreach (ClangFormatDocument.TextEdit edit in edits)
			{
				switch (edit.Kind)
				{
					case ClangFormatDocument.EditKind.Delete:
						if (lastDeletedLine == edit.Line)
							continue;
						// Removes the whole line with its terminator by replacing from its start
						// to the start of the next line.
						TextLinesHelpers.ReplaceText(_lines, new SourceCoordinates(edit.Line, 0), new SourceCoordinates(edit.Line + 1, 0), "");
						lastDeletedLine = edit.Line;
						break;
					case ClangFormatDocument.EditKind.Replace:
						TextLinesHelpers.ReplaceText(_lines, new SourceCoordinates(edit.Line, 0), new SourceCoordinates(edit.Line, lines[edit.Line].Length), edit.Text);
						break;
					case ClangFormatDocument.EditKind.Insert:
						// Adds a new line after edit.Line by inserting the line ending and the
						// text at that line's end.
						TextLinesHelpers.ReplaceText(_lines, new SourceCoordinates(edit.Line, lines[edit.Line].Length), new SourceCoordinates(edit.Line, lines[edit.Line].Length), lineEnding + edit.Text);
						break;
				}
			}
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportError(ex);
		}
		finally
		{
			_updateDepth--;
		}
	}

	/// <summary>
	/// Reports failure when the buffer lacks IPersistFileFormat, so the timer keeps polling; once a
	/// file name comes back the config is loaded and polling stops. OnReparseRequested also calls
	/// this to reload on demand.
	/// </summary>
	private void OnFileNameTimerTick(object sender, EventArgs args)
	{
		IPersistFileFormat persistFileFormat = _lines as IPersistFileFormat;
		string fileName = null;
		int hr;
		if (persistFileFormat == null)
			hr = -1;
		else
			hr = persistFileFormat.GetCurFile(out fileName, out uint formatIndex);

		if (ErrorHandler.Succeeded(hr) && fileName != null)
		{
			LoadConfiguration(fileName, _lines);
			_fileNameTimer.Stop();
		}
	}

	private void LoadConfiguration(string fileName, IVsTextLines textLines)
	{
		try
		{
			string[] lines = TextLinesHelpers.GetLines(_lines);
			_editorControl.Controller.ReparsePending = false;
			ClangFormatConfig config = new ClangFormatDocument(lines).Parse();
			_editorControl.Controller.AttachConfigurationObject(config);
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportError(ex);
		}
	}

	private void OnOpenAsTextClicked(object sender, EventArgs args)
	{
		try
		{
			string path = LanguageService.GetFilePath(_lines);
			VsShellUtilities.OpenDocument(_serviceProvider, path, VSConstants.LOGVIEWID_Code, out IVsUIHierarchy hierarchy, out uint itemId, out IVsWindowFrame frame);
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportError(ex);
		}
	}

	private void OnReparseRequested(object sender, EventArgs args)
	{
		try
		{
			OnFileNameTimerTick(null, null);
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportError(ex);
		}
	}

	protected override void SetFileName(string fileName)
	{
		throw new NotSupportedException();
	}

	public override IWin32Window DialogOwner => _owner;

	public Dictionary<string, string> BuiltInStyles => _builtInStyles;

	public string StyleFilePath => LanguageService.GetFilePath(_lines);

	/// <summary>
	/// Only changes made while _updateDepth is zero, that is not by OnSettingChanged, mark the
	/// control for a reparse.
	/// </summary>
	public void OnChangeLineText(TextLineChange[] pTextLineChange, int fLast)
	{
		if (_updateDepth == 0)
			_editorControl.Controller.ReparsePending = true;
	}

	public void OnChangeLineAttributes(int iFirstLine, int iLastLine)
	{
	}

	public ClangFormatEditorControl.IRunningDocument[] GetRunningDocuments()
	{
		try
		{
			CppLanguageServiceObject serviceObject = (CppLanguageServiceObject)PackageServices.Instance.GetLanguageServiceHost().GetLanguageService();
			LanguageService languageService = serviceObject.ServiceWrapper;
			// Keeps tracked documents whose extension the C++ service supports; a null path
			// becomes empty, giving an empty extension. Returns null if anything throws.
			return languageService.DocumentTracker.OpenDocuments
				.Where(doc => serviceObject.IsSupportedFileExtension(Path.GetExtension(doc.File.FullPath ?? "")))
				.ToArray()
				.Select(doc => (ClangFormatEditorControl.IRunningDocument)new RunningDocument(languageService, serviceObject, doc))
				.ToArray();
		}
		catch (Exception ex)
		{
			ErrorReporter.ReportError(ex);
			return null;
		}
	}

	public string GetStyleAsText()
	{
		// Lines are joined with CRLF whatever endings the buffer itself uses.
		return string.Join("\r\n", TextLinesHelpers.GetLines(_lines));
	}

	private class RunningDocument : ClangFormatEditorControl.IRunningDocument
	{
		private LanguageService _languageService;
		private CppLanguageServiceObject _serviceObject;
		private DocumentTracker.TrackedDocument _document;

		public override string ToString()
		{
			return _document.File.ToString();
		}

		public RunningDocument(LanguageService languageService, CppLanguageServiceObject serviceObject, DocumentTracker.TrackedDocument document)
		{
			_languageService = languageService;
			_serviceObject = serviceObject;
			_document = document;
		}

		/// <summary>
		/// Formats the document's whole file with the given style text and applies the resulting
		/// replacements to its buffer; a null result leaves the document unchanged.
		/// </summary>
		public void ApplyStyle(string style)
		{
			EditorContext context = new EditorContext(_languageService, _document.Buffer, (IVsTextView)null, (EngineClient)null);
			List<TextReplacement> replacements = _serviceObject.FormatSourceFileUsingCustomStyle(context, _document.File.FullPath, style);
			if (replacements == null)
				return;
			ReplacementApplier.ApplyReplacements(context, replacements, default(SourceRange?), null);
		}
	}
}
