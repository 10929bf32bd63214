/*
 * Registers a DialogProperties attached property that any WPF element can carry. The Get/Set pair
 * uses the naming pattern that XAML expects.
 */
using System.Windows;

namespace VisualGDB.WPF
{
	/// <summary>
	/// Attaches a page's <see cref="DialogProperties"/> to the page element.
	/// </summary>
	public static class WPFDialogProperties
	{
		/// <summary>
		/// No default is supplied, so an element that was never given a value reads null.
		/// </summary>
		public static readonly DependencyProperty DialogPropertiesProperty = DependencyProperty.RegisterAttached("DialogProperties", typeof(DialogProperties), typeof(WPFDialogProperties));

		public static DialogProperties GetDialogProperties(DependencyObject element) => (DialogProperties)element.GetValue(DialogPropertiesProperty);
		public static void SetDialogProperties(DependencyObject element, DialogProperties value) => element.SetValue(DialogPropertiesProperty, value);
	}
}
