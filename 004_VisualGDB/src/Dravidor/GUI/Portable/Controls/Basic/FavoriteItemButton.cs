/*
 * A ToggleButton that adds an icon image and an opacity value for its inactive look. Both are
 * styled properties whose CLR wrappers forward to the property objects, and the class adds no
 * behavior of its own.
 */
using Dravidor.GUI.Portable.Abstractions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class FavoriteItemButton : System.Windows.Controls.Primitives.ToggleButton
    {
        public static readonly StyledProperty<ImageSource> IconProperty = PortablePropertyFactory<ImageSource>.Register<FavoriteItemButton>(nameof(Icon));

        public ImageSource Icon { get => IconProperty.GetValue(this); set => IconProperty.SetValue(this, value); }

        /// <summary>
        /// Defaults to 0.4 when no value is set.
        /// </summary>
        public static readonly StyledProperty<double> InactiveOpacityProperty = PortablePropertyFactory<double>.Register<FavoriteItemButton>(nameof(InactiveOpacity), 0.4);
        public double InactiveOpacity { get => InactiveOpacityProperty.GetValue(this); set => InactiveOpacityProperty.SetValue(this, value); }

        public FavoriteItemButton()
        {
        }
    }
}
