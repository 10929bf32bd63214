/*
 * Shows a per-document view element for every registered view definition. TopSourceBar listens to
 * the document tracker. When a window frame appears, it creates a FrameAttachment for each
 * DocumentViewSet, indexed both by frame and by document; when the frame is hidden, it disposes
 * and removes that attachment. Each attachment builds its element from the view definition. It
 * places the element in the text view's overlay or, when UseWindowHost is set, in a separate
 * topmost host window.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using MeldeTia.Tools;
using VisualGDB;
using VisualGDB.VSPackage;

internal partial class DebuggerBridge
{
	private class TopSourceBar : ComHelperBase, ITopSourceBar, IDisposable
	{
		readonly DocumentTracker docWatcher;
		IdeCommandSet _commandSet;
		bool _useWindowHost;
		System.Windows.Window _hostWindow;
		HashSet<DocumentViewSet> _activeBars = new HashSet<DocumentViewSet>();

		public event EventHandler DocumentActivated;

		public bool UseWindowHost
		{
			get { return _useWindowHost; }
			set { _useWindowHost = value; }
		}

		/// <summary>
		/// Prefers the tracker's active document and falls back to DTE's. Any exception yields
		/// null.
		/// </summary>
		public string ActiveDocumentPath
		{
			get
			{
				try
				{
					string path = docWatcher.ActiveDocument?.FilePath.FullPath;
					if (path == null)
						path = _commandSet.Dte2.ActiveDocument?.FullName;
					return path;
				}
				catch
				{
					return null;
				}
			}
		}

		public TopSourceBar(VisualGDBPackageCommon package, IdeCommandSet commandSet)
		{
			this.docWatcher = package.DocumentManager;
			_commandSet = commandSet;

			docWatcher.WindowShown += new EventHandler<DocumentEventArgs>(OnWindowShown);
			docWatcher.WindowHidden += new EventHandler<DocumentEventArgs>(OnWindowHidden);
			docWatcher.DocumentSaved += new EventHandler<DocumentArgs>(OnDocumentSaved);
		}

		/// <summary>
		/// Forwards a save to every attachment on that document in every view set. A set that
		/// throws is skipped without stopping the others.
		/// </summary>
		private void OnDocumentSaved(object sender, DocumentArgs e)
		{
			if (e.Document == null)
				return;

			foreach (var h in _activeBars)
			{
				try
				{
					if (h.framesByDocument.TryGetValue(e.Document, out var lst))
						foreach (var w in lst)
						{
							w.CurrentElement?.OnDocumentSaved();
						}
				}
				catch
				{
				}
			}
		}

		private void OnWindowHidden(object sender, DocumentEventArgs e)
		{
			foreach (var h in _activeBars)
			{
				try
				{
					if (h.framesByWindow.TryGetValue(e.Frame, out var doc))
					{
						doc.Dispose();
						h.framesByWindow.Remove(e.Frame);
						if (e.Document != null)
							h.framesByDocument.GetOrDefault(e.Document)?.Remove(doc);
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// DocumentActivated fires even for a null frame. Attachments are created only for frames a
		/// view set has not seen yet, so showing the same frame again does not duplicate them.
		/// </summary>
		private void OnWindowShown(object sender, DocumentEventArgs e)
		{
			DocumentActivated?.Invoke(this, EventArgs.Empty);
			if (e.Frame != null)
			{
				foreach (var h in _activeBars)
				{
					if (!h.framesByWindow.ContainsKey(e.Frame))
					{
						var w = new DocumentViewSet.FrameAttachment(e.Frame, h, this);
						h.framesByWindow[e.Frame] = w;
						if (e.Document != null)
							h.framesByDocument.GetOrInsertNew(e.Document).Add(w);
					}
				}
			}
		}

		/// <summary>
		/// Unsubscribing with new delegate instances works because delegate equality compares the
		/// target and the method.
		/// </summary>
		public void Dispose()
		{
			docWatcher.WindowShown -= new EventHandler<DocumentEventArgs>(OnWindowShown);
			docWatcher.WindowHidden -= new EventHandler<DocumentEventArgs>(OnWindowHidden);
			docWatcher.DocumentSaved -= new EventHandler<DocumentArgs>(OnDocumentSaved);
		}

		/// <summary>
		/// Only one host window exists at a time, so any previous one is closed first. The returned
		/// disposable closes the window only if it is still the one shown here, so an old disposer
		/// cannot close a newer window.
		/// </summary>
		IDisposable ShowWindow(FrameworkElement view)
		{
			Action close = new Action(CloseWindow);
			close();
			_hostWindow = new System.Windows.Window() { Width = 800, Height = 70, Title = "Top source bar host" };
			AutomationProperties.SetAutomationId(_hostWindow, "TopSourceBarHost");
			_hostWindow.Show();
			_hostWindow.Topmost = true;
			_hostWindow.Content = view;

			var shown = _hostWindow;
			return new ActionDisposable(() => { if (_hostWindow == shown) close(); });
		}

		/// <summary>
		/// The returned set is the caller's handle; disposing it detaches everything and
		/// unregisters the set. Attaching to the currently active frame is deferred, and it is
		/// skipped if the set was disposed in the meantime or that frame already has an attachment.
		/// </summary>
		public IDisposable AddViewSet(IViewDefinition view)
		{
			var h = new DocumentViewSet(this, view);
			_activeBars.Add(h);
			ExtensionHost.EvaluateLater(new Action(() =>
			{
				var currentFrame = docWatcher.ActiveWindowFrame;
				if (currentFrame != null)
				{
					var currentDocument = docWatcher.ActiveDocument;
					if (currentDocument != null && _activeBars.Contains(h) && !h.framesByWindow.ContainsKey(currentFrame))
					{
						var di = new DocumentViewSet.FrameAttachment(currentFrame, h, this);
						h.framesByWindow[currentFrame] = di;
						h.framesByDocument.GetOrInsertNew((DocumentKey)currentDocument).Add(di);
					}
				}
			}));

			return h;
		}

		private void CloseWindow()
		{
			try
			{
				_hostWindow?.Close();
				_hostWindow = null;
			}
			catch
			{
			}
		}

		/// <summary>
		/// Holds the attachments of one view definition. framesByWindow owns them, and
		/// framesByDocument lists the same objects grouped by document.
		/// </summary>
		private class DocumentViewSet : IDisposable
		{
			private TopSourceBar _owner;
			public readonly IViewDefinition viewDefinition;

			public Dictionary<IVsWindowFrame, FrameAttachment> framesByWindow = new Dictionary<IVsWindowFrame, FrameAttachment>();
			public Dictionary<DocumentKey, List<FrameAttachment>> framesByDocument = new Dictionary<DocumentKey, List<FrameAttachment>>();

			public DocumentViewSet(TopSourceBar owner, IViewDefinition view)
			{
				_owner = owner;
				viewDefinition = view;
			}

			public void Dispose()
			{
				foreach (var w in framesByWindow.Values)
					w.Dispose();
				framesByWindow.Clear();
				framesByDocument.Clear();
				_owner._activeBars.Remove(this);
			}

			public class FrameAttachment : IDisposable
			{
				Exception _updateException;
				IViewElement _element;
				readonly string Path;
				readonly DocumentViewSet _viewSet;
				readonly IVsWindowFrame Frame;
				readonly TopSourceBar _bar;
				IDisposable Attachment;
				bool _disposed;

				public Exception LastError { get => _updateException; private set => _updateException = value; }

				public IViewElement CurrentElement { get { return _element; } }

				/// <summary>
				/// Path is read from the bar's active document at the time the attachment is
				/// created, not from the frame itself.
				/// </summary>
				public FrameAttachment(IVsWindowFrame frame, DocumentViewSet viewSet, TopSourceBar bar)
				{
					Path = bar.ActiveDocumentPath;
					_viewSet = viewSet;
					Frame = frame;
					_bar = bar;

					if (viewSet.viewDefinition is ISubscribable subscribable)
						subscribable.Subscribe(new EventHandler(OnViewChanged));

					Update();
				}

				/// <summary>
				/// Rebuilds the element, and does nothing if the definition returns the same
				/// instance. Otherwise the old element and its attachment are disposed before the
				/// new one is placed. Exceptions are stored in LastError instead of propagating, so
				/// the event handlers that call this are not interrupted.
				/// </summary>
				private void Update()
				{
					try
					{
						var NewModel = _viewSet.viewDefinition.CreateElement(Path);
						if (NewModel == _element)
							return;

						Detach();
						_element = NewModel;
						if (CurrentElement != null)
						{
							if (_bar.UseWindowHost)
							{
								Attachment = _bar.ShowWindow(CurrentElement.Element);
							}
							else
							{
								var tv = VsShellUtilities.GetTextView(Frame);
								if (tv != null)
								{
									var tbm = CppLanguageService2.GetOverlay(tv);
									if (tbm != null)
										Attachment = tbm.Attach(CurrentElement.Element, CurrentElement.AttachToBack);
								}
							}
						}
					}
					catch (Exception ex)
					{
						LastError = ex;
					}
				}

				private void Detach()
				{
					ActionDisposable.DisposeAndClear(ref Attachment);
					ActionDisposable.DisposeAndClear(ref _element);
				}

				public void Dispose()
				{
					_disposed = true;
					Detach();
				}

				/// <summary>
				/// After Dispose the subscription still delivers events; this flag turns them into
				/// no-ops.
				/// </summary>
				private void OnViewChanged(object sender, EventArgs e)
				{
					if (!_disposed)
						Update();
				}
			}
		}
	}
}
