using System;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// The model of a panel the editor shows in its top-right corner (a search bar and the like).
	/// The user can drag its left edge to change its width; while KeepsFocus is set, the panel
	/// keeps the keyboard focus when the editor would take it back.
	/// </summary>
	public class OverlayController : IPresentableModel
	{
		public const double MinimumWidth = 100;

		public OverlayController(object control)
		{
			PresentableControl = control;
		}

		public object PresentableControl { get; }

		/// <summary>
		/// The width the user dragged the panel to; null until the first drag.
		/// </summary>
		public double? Width { get; private set; }

		public bool KeepsFocus { get; set; }

		public bool IsDisplayed { get; private set; }

		public event SenderEventHandler2<IPresentableModel> RequestingClose;

		public void OnIsDisplayedChanged(bool displayed)
		{
			IsDisplayed = displayed;
		}

		public void Close()
		{
			RequestingClose?.Invoke(this, EventArgs.Empty);
		}

		/// <summary>
		/// Sets the width from a drag; never narrower than MinimumWidth. The control's width
		/// follows, so the editor's next arrange uses it.
		/// </summary>
		public void Resize(double width)
		{
			Width = Math.Max(MinimumWidth, width);
			if (PresentableControl is System.Windows.FrameworkElement element)
				element.Width = Width.Value;
		}

		/// <summary>
		/// True when the panel keeps the focus for this reason: the focus move is then not done.
		/// </summary>
		public bool TryLock(FocusReason reason)
		{
			return IsDisplayed && KeepsFocus && reason == FocusReason.TextEditorRefocus;
		}
	}
}
