using System;
using System.Windows.Media;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AdvancedEditor;
using Dravidor.GUI.Portable.Theming;

namespace GardaTec.Terminal
{
	/// <summary>
	/// A read-only terminal view: shows the text of its TerminalSession in the advanced editor,
	/// following the end as text comes, with the colours of a device terminal (background, text,
	/// disconnected...). Subclasses give their own colours (CreateDeviceBrushes) and bars.
	/// </summary>
	public class TerminalPresenter : AdvancedEditorPresenter
	{
		/// <summary>
		/// What CopyToClipboard copies.
		/// </summary>
		public enum TextCopyScope
		{
			EntireDocument,
		}

		protected readonly TerminalAdapter _Adapter;
		IEnumColorCollection<DeviceTerminalColor> _DeviceBrushes;

		public TerminalPresenter()
			: base(null, AdvancedEditorPresenterFlags.UseTerminalFonts | AdvancedEditorPresenterFlags.EnableTerminalCaretSemantics)
		{
			IsReadOnly = true;
			_Adapter = new TerminalAdapter(this);
		}

		/// <summary>
		/// The session whose text the view shows; null shows nothing.
		/// </summary>
		public TerminalSession Session
		{
			get => _Adapter.Session;
			set => _Adapter.Attach(value);
		}

		/// <summary>
		/// Keeps the attributes of every line (the time it was received) even while nothing asks
		/// for them, for bars that draw them.
		/// </summary>
		public bool AlwaysNeedsLineAttributes { get; set; }

		/// <summary>
		/// The brushes of the terminal's colours, made once (CreateDeviceBrushes) until
		/// ResetBrushCache.
		/// </summary>
		protected IEnumColorCollection<DeviceTerminalColor> ProvideDeviceTerminalBrushes() => _DeviceBrushes ?? (_DeviceBrushes = CreateDeviceBrushes());

		/// <summary>
		/// The view's own background and text brushes; the other colours are left to the theme.
		/// </summary>
		protected virtual IEnumColorCollection<DeviceTerminalColor> CreateDeviceBrushes() => new ThemeBrushes(Background, Foreground);

		protected void ResetBrushCache()
		{
			_DeviceBrushes = null;
		}

		/// <summary>
		/// Redraws the text, the bars and the selection after the colours changed.
		/// </summary>
		protected void InvalidateAfterColorsChanged()
		{
			InvalidateEverything();
		}

		/// <summary>
		/// Copies the text of the scope; an empty terminal copies nothing.
		/// </summary>
		public void CopyToClipboard(TextCopyScope scope)
		{
			string text = _Adapter.AllText;
			if (!string.IsNullOrEmpty(text))
				PortableClipboardAccessor.TrySetText(this, text);
		}

		/// <summary>
		/// Joins the view to its session: the document it shows, the caret and the attributes of
		/// the lines.
		/// </summary>
		protected class TerminalAdapter
		{
			readonly TerminalPresenter _Presenter;
			DocumentRenderer _Document;

			public TerminalAdapter(TerminalPresenter presenter)
			{
				_Presenter = presenter;
			}

			public TerminalSession Session { get; private set; }

			public void Attach(TerminalSession session)
			{
				if (Session != null)
					Session.TextAdded -= OnTextAdded;
				Session = session;
				_Document = session == null ? null : new DocumentRenderer(null, session.Buffer, false, null, null);
				_Presenter.Document = _Document;
				if (session != null)
					session.TextAdded += OnTextAdded;
			}

			void OnTextAdded(object sender, EventArgs e)
			{
				// The offset is clamped to the last line, so this follows the end of the output.
				_Presenter.ScrollOffset = new System.Windows.Vector(_Presenter.ScrollOffset.X, double.MaxValue);
			}

			public string AllText => Session?.AllText ?? "";

			/// <summary>
			/// A disconnected terminal hides its caret.
			/// </summary>
			public bool HideCursor
			{
				set => _Presenter.HideCaret = value;
			}

			public LineAttributes GetAttributesForDocumentLine(int line)
			{
				if (Session == null)
					return default(LineAttributes);
				return new LineAttributes { ReceiveTime = Session.GetLineReceiveTime(line) };
			}
		}

		/// <summary>
		/// What the view knows of one line of output.
		/// </summary>
		public struct LineAttributes
		{
			/// <summary>
			/// Default when the time is not known.
			/// </summary>
			public DateTime ReceiveTime;
		}

		class ThemeBrushes : IEnumColorCollection<DeviceTerminalColor>
		{
			readonly Brush _Background, _Text;

			public ThemeBrushes(Brush background, Brush text)
			{
				_Background = background;
				_Text = text;
			}

			public Brush GetBrush(DeviceTerminalColor value)
			{
				switch (value)
				{
					case DeviceTerminalColor.Background:
						return _Background;
					case DeviceTerminalColor.Text:
						return _Text;
					default:
						return null;
				}
			}
		}
	}
}
