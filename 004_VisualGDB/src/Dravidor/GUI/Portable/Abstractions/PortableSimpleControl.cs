using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.ObjectSystem.Keyboard;

namespace Dravidor.GUI.Portable.Abstractions
{
	/// <summary>
	/// Control drawn by its own OnRender. Property changes and keyboard input also reach
	/// subclasses as portable events; the WPF mouse overrides stay open to them.
	/// </summary>
	public class PortableSimpleControl : Control
	{
		/// <summary>
		/// The control's own area, from (0, 0) to its rendered size.
		/// </summary>
		public Rect Bounds => new Rect(RenderSize);

		protected double GetActualWidth() => ActualWidth;
		protected double GetActualHeight() => ActualHeight;

		/// <summary>
		/// Calls the handler with the new state each time the element is shown or hidden, until
		/// the returned object is disposed.
		/// </summary>
		public static System.IDisposable MonitorVisibility(UIElement element, System.Action<bool> handler)
		{
			DependencyPropertyChangedEventHandler onChanged = (s, e) => handler((bool)e.NewValue);
			element.IsVisibleChanged += onChanged;
			return new ActionDisposable(() => element.IsVisibleChanged -= onChanged);
		}

		protected T GetValue<T>(StyledProperty<T> property) => property.GetValue(this);

		protected void SetValue<T>(StyledProperty<T> property, T value) => property.SetValue(this, value);

		protected sealed override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
		{
			OnPropertyChanged(new PortablePropertyChangedEventArgs(e));
			base.OnPropertyChanged(e);
		}

		protected virtual void OnPropertyChanged(PortablePropertyChangedEventArgs e) { }

		protected virtual void OnPortableKeyboardEvent(KeyHandledEventArgs evt)
		{
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			var evt = PortableKeyboard.TranslateKeyEvent(e);
			OnPortableKeyboardEvent(evt);
			if (evt.Handled)
				e.Handled = true;
		}

		protected override void OnKeyUp(KeyEventArgs e)
		{
			base.OnKeyUp(e);
			var evt = new KeyHandledEventArgs.KeyUpEventArgs(PortableKeyboard.TranslateKeyCode(e.Key), PortableKeyboard.GetKeyModifiers(e));
			OnPortableKeyboardEvent(evt);
			if (evt.Handled)
				e.Handled = true;
		}

		protected override void OnTextInput(TextCompositionEventArgs e)
		{
			base.OnTextInput(e);
			var evt = new KeyHandledEventArgs.TextInputEventArgs(e.Text);
			OnPortableKeyboardEvent(evt);
			if (evt.Handled)
				e.Handled = true;
		}

		/// <summary>
		/// Read from the keyboard on every access and never cached.
		/// </summary>
		protected PortableKeyModifiers LastKnownKeyModifiers => PortableKeyboard.GetCurrentKeyModifiers();
	}
}
