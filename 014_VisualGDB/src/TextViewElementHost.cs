using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms.Integration;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

class TextViewElementHost : ITextViewOverlay
{
	const int DefaultSize = 21;
	vd1 _Overlay;
	readonly IVsTextView _TextView;

	public Control Content => null;

	public TextViewElementHost(vd1 overlay, IVsTextView textView)
	{
		_Overlay = overlay;
		_TextView = textView;
	}

	public IDisposable CreateHost(FrameworkElement element, bool flag)
	{
		var host = new ElementHost { Child = element };
		if (element is IDocumentView)
		{
			// Elements implementing IDocumentView get a fixed width and keep their height free,
			// while other elements get a fixed height. A NaN size falls back to 21 pixels.
			if (double.IsNaN(element.Width))
				host.Width = DefaultSize;
			else
				host.Width = (int)element.Width;
		}
		else if (double.IsNaN(element.Height))
			host.Height = DefaultSize;
		else
			host.Height = (int)element.Height;

		_Overlay.i(host, !(element is IDocumentView), flag);
		var viewElement = element as IDocumentView;
		if (viewElement != null)
			new TextViewListener(_TextView, viewElement);

		return new ActionDisposable(() => _Overlay.n(host));
	}

	class TextViewListener : IVsTextLinesEvents, IVsTextViewEvents
	{
		const int VerticalBar = 1;

		public TextViewListener(IVsTextView textView, IDocumentView manager)
		{
			_TextView = textView;

			Manager = manager;
			textView.GetBuffer(out _TextLines);
			Guid linesEventsGuid = typeof(IVsTextLinesEvents).GUID;
			((IConnectionPointContainer)_TextLines).FindConnectionPoint(ref linesEventsGuid, out _LinesConnectionPoint);
			_LinesConnectionPoint.Advise(this, out _LinesCookie);

			Guid viewEventsGuid = typeof(IVsTextViewEvents).GUID;
			((IConnectionPointContainer)textView).FindConnectionPoint(ref viewEventsGuid, out _TextViewConnectionPoint);
			_TextViewConnectionPoint.Advise(this, out _TextViewCookie);
			manager.Disposed += OnElementDisposed;
			// This delivers an initial layout to the element right away rather than waiting for
			// the first edit or scroll.
			OnDocumentLayoutChanged();
		}

		void OnElementDisposed(object sender, EventArgs e)
		{
			// Exchanging the field with null means each connection point is unadvised at most
			// once, even if Disposed is raised again.
			Interlocked.Exchange(ref _LinesConnectionPoint, null)?.Unadvise(_LinesCookie);
			Interlocked.Exchange(ref _TextViewConnectionPoint, null)?.Unadvise(_TextViewCookie);
		}

		void OnDocumentLayoutChanged(EditorDocument[] changedLines = null)
		{
			var snapshot = TakeSnapshot();
			if(snapshot != null)
				Manager.OnDocumentLayoutChanged(changedLines, snapshot);
		}

		public void OnChangeLineText(TextLineChange[] pTextChanges, int fLast)
		{
			if (pTextChanges == null || pTextChanges.Length < 1)
				return;

			// Edits that do not change the line count are ignored, because only added or removed
			// lines shift hosted elements.
			if (pTextChanges[0].iOldEndLine == pTextChanges[0].iNewEndLine)
				return;

			// Only the first change record is reported. Its count is the line delta, for example
			// old end 10 and new end 12 give 2 inserted lines after the start line.
			OnDocumentLayoutChanged(new[] { new EditorDocument { Line = pTextChanges[0].iStartLine, LineDelta = pTextChanges[0].iNewEndLine - pTextChanges[0].iOldEndLine } });
		}

		public void OnChangeLineAttributes(int iFirstLine, int iLastLine)
		{
		}

		DocumentChangeInfo[] TakeSnapshot()
		{
			int lineX, lineY, nLines, height;
			Microsoft.VisualStudio.OLE.Interop.POINT[] pts;
			DocumentChangeInfo[] result;
			int scrollUnit, wndSize;


			_TextView.GetScrollInfo(VerticalBar, out scrollUnit, out wndSize, out lineX, out lineY);

			_TextLines.GetLineCount(out nLines);
			// The cached snapshot is reused while the scroll position, the visible-line count and
			// the buffer's line count are all unchanged.
			if (_LineX == lineX && _LineY == lineY && _nLines == nLines && _Snapshot != null)
				return _Snapshot;

			_LineX = lineX;
			_LineY = lineY;
			_nLines = nLines;
			if (Microsoft.VisualStudio.ErrorHandler.Failed(_TextView.GetLineHeight(out height)))
			{
				Diagnostics2.Log.Info("Failed to query line height");
				return null;
			}

			pts = new Microsoft.VisualStudio.OLE.Interop.POINT[1];
			// One entry is created per visible line, starting at the first visible line. When a
			// line has no screen point, the array is cut to the lines already resolved.
			result = new DocumentChangeInfo[lineX];
			for (int n = 0; n < lineX; n++)
			{
				if (Microsoft.VisualStudio.ErrorHandler.Failed(_TextView.GetPointOfLineColumn(_LineY + n, 0, pts)))
				{
					Array.Resize(ref result, n);
					break;
				}
				else
					result[n] = new DocumentChangeInfo { Line = _LineY + n, Top = pts[0].y, Height = height };
			}

			return _Snapshot = result;
		}

		IVsTextLines _TextLines;
		IVsTextView _TextView;
		IConnectionPoint _LinesConnectionPoint, _TextViewConnectionPoint;
		uint _LinesCookie, _TextViewCookie;
		int _LineX, _LineY, _nLines;
		DocumentChangeInfo[] _Snapshot;

		IDocumentView Manager;

		public void OnSetFocus(IVsTextView pView)
		{
		}

		public void OnKillFocus(IVsTextView pView)
		{
		}

		public void OnSetBuffer(IVsTextView pView, IVsTextLines pBuffer)
		{
		}

		public void OnChangeScrollInfo(IVsTextView pView, int iBar, int iMinUnit, int iMaxUnits, int iVisibleUnits, int iFirstVisibleUnit)
		{
			OnDocumentLayoutChanged();
		}

		public void OnChangeCaretLine(IVsTextView pView, int iNewLine, int iOldLine)
		{
		}
	}
}
