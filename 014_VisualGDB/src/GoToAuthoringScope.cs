/*
 * Answers editor requests for go-to navigation, member completion, parameter help and data tips.
 * Each request builds an object around the text view and passes it to an object read from the
 * parse results' a, b or f field. Goto and ResolveGoTo both wrap the command and caret position in
 * a GoToRequest, which also gives the word under the caret and a screen position for a popup.
 * GetMethods wraps whatever candidate list the caller stored in the public fields beforehand.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Package;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;

class GoToAuthoringScope : AuthoringScope
{
	protected ParseResults languageService;
	readonly IVsTextView _TextView;
	public MethodOverload[] Candidates;
	public int ActiveParameter;
	public DelimiterOptions Context;
	CppLanguageService2 _Service;
	CppSource _Source;

	/// <summary>
	/// Only service is null-checked; the other arguments are stored as given.
	/// </summary>
	public GoToAuthoringScope(ParseResults results, IVsTextView textView, CppLanguageService2 service, CppSource source)
	{
		languageService = results;
		_TextView = textView;
		_Service = service ?? throw new ArgumentNullException("service");
		_Source = source;
	}

	public override string Goto(VSConstants.VSStd97CmdID cmd, IVsTextView textView, int line, int col, out TextSpan span)
	{
		span = default(TextSpan);
		if (languageService.a == null)
			return null;

		// When a is set, the request is resolved; a non-null result.b is passed, together with
		// result.c, to _Service.u.
		var request = new GoToRequest(_Service, xs2.m(cmd), textView, line, col, null);
		au2 result = languageService.a.a_2(request);
		if (result.b != null)
			_Service.u(result.b, result.c, true, false);

		// Reached on every path where a is set, whether or not result.b was passed on, so this
		// path never returns text or a span to the caller.
		throw new OperationCanceledException();
	}

	/// <summary>
	/// Unlike Goto, this returns the result to the caller and forwards the hint, and it throws
	/// instead of returning null when a is missing.
	/// </summary>
	public au2 ResolveGoTo(VSConstants.VSStd97CmdID cmd, IVsTextView textView, int line, int col, sj4 hint)
	{
		if (languageService.a == null)
			throw new Exception("GoTo result object missing");

		var request = new GoToRequest(_Service, xs2.m(cmd), textView, line, col, hint);
		return languageService.a.a_2(request);
	}

	/// <summary>
	/// Reads the public Candidates, ActiveParameter and Context fields, which must be set before
	/// this is called.
	/// </summary>
	public override Methods GetMethods(int line, int col, string name)
	{
		return new MethodOverloadList(Candidates, ActiveParameter, Context);
	}

	public override Declarations GetDeclarations(IVsTextView view, int line, int col, TokenInfo info, ParseReason reason)
	{
		var coordinates = new SourceCoordinates(line, col);
		var data = new SuggestionData(null, coordinates, null, null, null, default(TypedCharInfo));
		// With b missing, the reason is not checked and the declarations come from data that holds
		// only the coordinates; with b present, only the four member-list reasons are served and
		// any other reason throws ArgumentException.
		if (languageService.b != null)
		{
			switch (reason)
			{
				case ParseReason.MemberSelect:
				case ParseReason.MemberSelectAndHighlightBraces:
				case ParseReason.CompleteWord:
				case ParseReason.DisplayMemberList:
					data = languageService.b.a_4((ex)_Source.GetViewContext(view), coordinates);
					break;
				default:
					throw new ArgumentException("reason");
			}
		}

		return new SuggestionDeclarations(_Source.Language, data);
	}

	public override string GetDataTipText(int line, int col, out TextSpan span)
	{
		if (languageService.f == null)
		{
			span = default(TextSpan);
			return null;
		}

		// The result pairs the tip text (Key) with a value that xs2.j turns into the span.
		var tip = languageService.f.a_6(new TextPositionResolver(_TextView));
		span = xs2.j(tip.Value);
		return tip.Key;
	}

	/// <summary>
	/// Turns an absolute position in the view into a line and column through
	/// IVsTextView.GetLineAndColumn.
	/// </summary>
	class TextPositionResolver : tg1, m92
	{
		protected readonly IVsTextView textView;

		public TextPositionResolver(IVsTextView textView)
		{
			this.textView = textView;
		}

		public SourceCoordinates ResolvePosition(int position)
		{
			int line, column;
			textView.GetLineAndColumn(position, out line, out column);
			return new SourceCoordinates(line, column);
		}
	}

	/// <summary>
	/// Carries the command context, caret coordinates and optional hint for one go-to lookup, and
	/// inherits position resolution from TextPositionResolver.
	/// </summary>
	class GoToRequest : TextPositionResolver, e04, m92
	{
		readonly CppLanguageService2 _Service;
		readonly SourceCoordinates _Position;
		readonly np4 _Context;
		readonly sj4 _Hint;

		[DllImport("user32.dll", EntryPoint = "ClientToScreen")]
		public static extern bool ClientToScreen(IntPtr hwnd, ref System.Drawing.Point point);

		public GoToRequest(CppLanguageService2 service, np4 context, IVsTextView textView, int line, int column, sj4 hint = null)
			: base(textView)
		{
			_Service = service;
			_Context = context;
			_Hint = hint;
			_Position = new SourceCoordinates(line, column);
		}

		public SourceCoordinates Position => _Position;

		public np4 Context => _Context;

		public sj4 Hint => _Hint;

		/// <summary>
		/// Returns null when GetWordExtent fails; otherwise reads the text between the start and
		/// end of the word's extent.
		/// </summary>
		public string GetWordText()
		{
			string text = null;
			var spans = new TextSpan[1];
			if (ErrorHandler.Succeeded(textView.GetWordExtent(Position.Line, Position.CharOffset, 0u, spans)))
				textView.GetTextStream(spans[0].iStartLine, spans[0].iStartIndex, spans[0].iEndLine, spans[0].iEndIndex, out text);
			return text;
		}

		public ry4 GetPopupLocation(SourceCoordinates coordinates)
		{
			int line = coordinates.Line;
			int column = coordinates.CharOffset;
			var points = new Microsoft.VisualStudio.OLE.Interop.POINT[1];
			ErrorHandler.ThrowOnFailure(textView.GetPointOfLineColumn(line, column, points));
			var location = new ry4(points[0].x, points[0].y);
			// If the next line exists, its y replaces the caret's y so the popup sits below the
			// current line. For example, a caret at (120, 80) with the next line starting at y 96
			// gives (120, 96) before conversion.
			if (ErrorHandler.Succeeded(textView.GetPointOfLineColumn(line + 1, 0, points)))
				location = new ry4(location.c, points[0].y);

			IntPtr hwnd = textView.GetWindowHandle();
			var screenPoint = new System.Drawing.Point(location.c, location.a);
			// ClientToScreen turns the view-relative point into screen coordinates using the
			// view's window handle.
			ClientToScreen(hwnd, ref screenPoint);
			return new ry4(screenPoint.X, screenPoint.Y);
		}
	}
}
