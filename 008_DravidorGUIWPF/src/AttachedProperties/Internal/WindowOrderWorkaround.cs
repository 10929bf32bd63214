/*
 * When this attached property is set on a Window, it hands the chosen WindowOrderWorkaroundMode to
 * GUIService.ApplyWindowOrderWorkaroundUsingDefaultService. On any other element it only stores
 * the value.
 */
using System.Windows;

namespace Dravidor.GUI.WPF.AttachedProperties.Internal
{

	class WindowOrderWorkaround
	{
		public static readonly DependencyProperty WorkaroundModeProperty =
			DependencyProperty.RegisterAttached("WorkaroundMode", typeof(WindowOrderWorkaroundMode), typeof(WindowOrderWorkaround), new PropertyMetadata(WindowOrderWorkaroundMode.None, OnValidateWindowPresentationChanged));

		/// <summary>
		/// WPF raises this only when the value changes, and the registered default None does not
		/// raise it, so None is applied only when it replaces another mode.
		/// </summary>
		static void OnValidateWindowPresentationChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is Window window)
			{
				switch (e.NewValue)
				{
					case WindowOrderWorkaroundMode mode:
						GUIService.ApplyWindowOrderWorkaroundUsingDefaultService(window, mode);
						break;
				}
			}
		}
		public static WindowOrderWorkaroundMode GetWorkaroundMode(DependencyObject obj)
		{
			return (WindowOrderWorkaroundMode) obj.GetValue(WorkaroundModeProperty);
		}
		public static void SetWorkaroundMode(DependencyObject obj, WindowOrderWorkaroundMode value)
		{
			obj.SetValue(WorkaroundModeProperty, value);
		}
	}
}
