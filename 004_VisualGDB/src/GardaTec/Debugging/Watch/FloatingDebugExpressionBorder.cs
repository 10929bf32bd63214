using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Debugging.Watch
{
	/// <summary>
	/// The frame of a value popup that floats over the editor: a bordered box around its content,
	/// coloured by the theme.
	/// </summary>
	public class FloatingDebugExpressionBorder : ContentControl
	{
		public FloatingDebugExpressionBorder()
		{
			var border = new FrameworkElementFactory(typeof(Border));
			border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
			border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
			border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
			border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
			border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
			Template = new ControlTemplate(typeof(FloatingDebugExpressionBorder)) { VisualTree = border };
			BorderThickness = new Thickness(1);
			BorderBrush = SystemColors.ActiveBorderBrush;
			Background = SystemColors.InfoBrush;
			Padding = new Thickness(2);
		}
	}
}
