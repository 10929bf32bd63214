/*
 * Declares attached properties that carry a title, OK button text and a preferred width and height
 * for content shown in a modal presenter, with static accessors for each. The class only stores
 * these values on the target object; nothing here reads them.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.AttachedProperties
{
    public class ModalContentProperties
    {
        public static readonly DependencyProperty PresenterTitleProperty = DependencyProperty.RegisterAttached("PresenterTitle", typeof(string), typeof(ModalContentProperties), new PropertyMetadata(string.Empty));
        public static readonly DependencyProperty OKButtonTextProperty = DependencyProperty.RegisterAttached("OKButtonText", typeof(string), typeof(ModalContentProperties), new PropertyMetadata(string.Empty));
        /// <summary>
        /// Width and height default to NaN rather than zero, so a size that was never set can be
        /// told apart from a real one, as with WPF's own Width and Height.
        /// </summary>
        public static readonly DependencyProperty PresenterWidthProperty = DependencyProperty.RegisterAttached("PresenterWidth", typeof(double), typeof(ModalContentProperties), new PropertyMetadata(double.NaN));
        public static readonly DependencyProperty PresenterHeightProperty = DependencyProperty.RegisterAttached("PresenterHeight", typeof(double), typeof(ModalContentProperties), new PropertyMetadata(double.NaN));

        /// <summary>
        /// Each getter casts the stored object to the registered type, so it returns the metadata
        /// default when the property was never set on obj.
        /// </summary>
        public static string GetPresenterTitle(DependencyObject obj) { return (string)obj.GetValue(PresenterTitleProperty); }
        public static void SetPresenterTitle(DependencyObject obj, string value) { obj.SetValue(PresenterTitleProperty, value); }
        public static string GetOKButtonText(DependencyObject obj) { return (string)obj.GetValue(OKButtonTextProperty); }
        public static void SetOKButtonText(DependencyObject obj, string value) { obj.SetValue(OKButtonTextProperty, value); }
        public static double GetPresenterWidth(DependencyObject obj) { return (double)obj.GetValue(PresenterWidthProperty); }
        public static void SetPresenterWidth(DependencyObject obj, double value) { obj.SetValue(PresenterWidthProperty, value); }
        public static double GetPresenterHeight(DependencyObject obj) { return (double)obj.GetValue(PresenterHeightProperty); }
        public static void SetPresenterHeight(DependencyObject obj, double value) { obj.SetValue(PresenterHeightProperty, value); }
    }
}
