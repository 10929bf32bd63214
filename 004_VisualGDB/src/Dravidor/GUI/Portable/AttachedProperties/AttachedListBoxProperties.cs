/*
 * Applies an attached Binding to the Opacity of every ListBoxItem in a ListBox. Setting the
 * property only subscribes to Loaded. On load, the handler unsubscribes and replaces
 * ItemContainerStyle with a style that is based on the existing one and adds an Opacity setter
 * holding the binding, so each item evaluates the binding against its own data.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Dravidor.GUI.Portable.AttachedProperties
{
    public class AttachedListBoxProperties
    {
        public static readonly DependencyProperty OpacityBindingProperty = DependencyProperty.RegisterAttached("OpacityBinding", typeof(Binding), typeof(AttachedListBoxProperties),
                new PropertyMetadata(new PropertyChangedCallback(OpacityBindingChanged)));

        public static Binding GetOpacityBinding(DependencyObject obj)
        {
            return (Binding)obj.GetValue(OpacityBindingProperty);
        }

        public static void SetOpacityBinding(DependencyObject obj, Binding value)
        {
            obj.SetValue(OpacityBindingProperty, value);
        }

        private static void OpacityBindingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ListBox lb)
            {
                // Removing before adding keeps repeated sets from subscribing the handler more
                // than once.
                lb.Loaded -= Lb_Loaded;
                lb.Loaded += Lb_Loaded;
            }
        }

        private static void Lb_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ListBox lb)
            {
                lb.Loaded -= Lb_Loaded;
                // Basing the new style on the current one keeps the current style's setters; each
                // load that runs this wraps the previous style one level deeper.
                Style containerStyle = new Style(typeof(ListBoxItem), lb.ItemContainerStyle);
                containerStyle.Setters.Add(new Setter(UIElement.OpacityProperty, GetOpacityBinding(lb)));
                lb.ItemContainerStyle = containerStyle;
            }

        }

    }
}
