using System.Windows;

namespace Dravidor.GUI.Portable.Abstractions
{
	/// <summary>
	/// A typed handle to a registered WPF dependency property.
	/// </summary>
	public class StyledProperty<T>
	{
		public readonly DependencyProperty WPFProperty;

		public StyledProperty(DependencyProperty property)
		{
			WPFProperty = property;
		}

		public T GetValue(DependencyObject obj) => (T)obj.GetValue(WPFProperty);

		public void SetValue(DependencyObject obj, T value) => obj.SetValue(WPFProperty, value);

		/// <summary>
		/// Sets the value from the control's own code without replacing a binding set on the
		/// property; a two-way binding passes the new value on to its source.
		/// </summary>
		public void SetValueWithWorkarounds(DependencyObject obj, T value) => obj.SetCurrentValue(WPFProperty, value);

		public bool MatchesProperty(DependencyProperty property) => property == WPFProperty;

		public static implicit operator DependencyProperty(StyledProperty<T> property) => property?.WPFProperty;
	}
}
