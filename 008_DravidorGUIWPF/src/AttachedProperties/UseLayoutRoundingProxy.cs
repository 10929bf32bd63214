/*
 * Attached boolean that uses reflection to copy each new value into a public UseLayoutRounding
 * property on the element it is set on, when that element's type has one.
 */
using System.Windows;

namespace Dravidor.GUI.WPF.AttachedProperties
{
	/// <summary>
	/// Provides a workaround for WPF3.5 window not following UseLayoutRounding
	/// </summary>
	public static class UseLayoutRoundingProxy
	{
		public static readonly DependencyProperty UseLayoutRoundingProperty =
			DependencyProperty.RegisterAttached("UseLayoutRounding", typeof(bool), typeof(UseLayoutRoundingProxy),
			new PropertyMetadata(false, PropagateUseLayoutRounding));

		private static void PropagateUseLayoutRounding(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d != null)
			{
				bool value;
				switch (e.NewValue)
				{
					case bool newValue:
						value = newValue;
						break;

					default:
						return;
				}

				try
				{
					// A type without such a property yields null and is skipped; exceptions from
					// the lookup or the set, such as on a read-only property, are swallowed.
					d.GetType().GetProperty("UseLayoutRounding")?.SetValue(d, value);
				}
				catch
				{
				}
			}
		}

		public static bool GetUseLayoutRounding(DependencyObject obj)
		{
			return (bool) obj.GetValue(UseLayoutRoundingProperty);
		}
		public static void SetUseLayoutRounding(DependencyObject obj, bool value)
		{
			obj.SetValue(UseLayoutRoundingProperty, value);
		}
	}
}
