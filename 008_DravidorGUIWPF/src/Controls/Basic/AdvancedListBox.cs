/*
 * Extends ListBox with appearance settings only: a choice among vertical, horizontal and tabular
 * layouts, item margin, padding and border thickness, and brushes for hovered and selected items.
 * No code in the class reads these values, so they take effect only where a style or template
 * binds to them. Defaults are Vertical, zero thicknesses and null brushes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Ink;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;

namespace Dravidor.GUI.WPF.Controls.Basic
{
	public enum AdvancedListBoxOrientation
	{
		Vertical,
		Horizontal,
		Tabular,
	}


	public class AdvancedListBox : ListBox
	{
		/// <summary>
		/// Defaults to Vertical, the first AdvancedListBoxOrientation member.
		/// </summary>
		public static readonly DependencyProperty OrientationProperty = DependencyProperty.Register("Orientation", typeof(AdvancedListBoxOrientation), typeof(AdvancedListBox), new PropertyMetadata(AdvancedListBoxOrientation.Vertical));
		/// <summary>
		/// Thickness is a value type, so the shared default of zero on every side cannot be altered
		/// through one instance.
		/// </summary>
		public static readonly DependencyProperty ItemMarginProperty = DependencyProperty.Register("ItemMargin", typeof(Thickness), typeof(AdvancedListBox), new PropertyMetadata(new Thickness(0)));
		public static readonly DependencyProperty ItemPaddingProperty = DependencyProperty.Register("ItemPadding", typeof(Thickness), typeof(AdvancedListBox), new PropertyMetadata(new Thickness(0)));
		public static readonly DependencyProperty ItemBorderThicknessProperty = DependencyProperty.Register("ItemBorderThickness", typeof(Thickness), typeof(AdvancedListBox), new PropertyMetadata(new Thickness(0)));
		/// <summary>
		/// Each brush defaults to null and has no change callback, so setting one only updates the
		/// stored value that bindings see.
		/// </summary>
		public static readonly DependencyProperty HoveredItemBackgroundProperty = DependencyProperty.Register("HoveredItemBackground", typeof(Brush), typeof(AdvancedListBox), new PropertyMetadata(null));
		public static readonly DependencyProperty HoveredItemForegroundProperty = DependencyProperty.Register("HoveredItemForeground", typeof(Brush), typeof(AdvancedListBox), new PropertyMetadata(null));
		public static readonly DependencyProperty HoveredItemBorderProperty = DependencyProperty.Register("HoveredItemBorder", typeof(Brush), typeof(AdvancedListBox), new PropertyMetadata(null));
		public static readonly DependencyProperty SelectedItemBackgroundProperty = DependencyProperty.Register("SelectedItemBackground", typeof(Brush), typeof(AdvancedListBox), new PropertyMetadata(null));
		public static readonly DependencyProperty SelectedItemForegroundProperty = DependencyProperty.Register("SelectedItemForeground", typeof(Brush), typeof(AdvancedListBox), new PropertyMetadata(null));
		public static readonly DependencyProperty SelectedItemBorderProperty = DependencyProperty.Register("SelectedItemBorder", typeof(Brush), typeof(AdvancedListBox), new PropertyMetadata(null));
		/// <summary>
		/// HoverBorder is registered alongside HoveredItemBorder; nothing in this class
		/// distinguishes the two.
		/// </summary>
		public static readonly DependencyProperty HoverBorderProperty = DependencyProperty.Register("HoverBorder", typeof(Brush), typeof(AdvancedListBox), new PropertyMetadata(null));

		/// <summary>
		/// The constructor adds nothing and DefaultStyleKey is not overridden, so the theme style
		/// registered for ListBox is used unless a style for this type is supplied.
		/// </summary>
		public AdvancedListBox()
		{
		}

		/// <summary>
		/// Like every wrapper below, this only forwards to GetValue or SetValue; XAML, bindings and
		/// styles set the dependency property directly and bypass the wrapper, so logic added here
		/// would not run for them.
		/// </summary>
		public AdvancedListBoxOrientation Orientation
		{
			get
			{
				return (AdvancedListBoxOrientation)GetValue(OrientationProperty);
			}
			set
			{
				SetValue(OrientationProperty, value);
			}
		}

		public Thickness ItemMargin
		{
			get
			{
				return (Thickness)GetValue(ItemMarginProperty);
			}
			set
			{
				SetValue(ItemMarginProperty, value);
			}
		}

		public Thickness ItemPadding
		{
			get
			{
				return (Thickness)GetValue(ItemPaddingProperty);
			}
			set
			{
				SetValue(ItemPaddingProperty, value);
			}
		}

		public Thickness ItemBorderThickness
		{
			get
			{
				return (Thickness)GetValue(ItemBorderThicknessProperty);
			}
			set
			{
				SetValue(ItemBorderThicknessProperty, value);
			}
		}

		/// <summary>
		/// Returns null when no brush has been set, so consumers must tolerate a missing brush.
		/// </summary>
		public Brush HoveredItemBackground
		{
			get
			{
				return (Brush)GetValue(HoveredItemBackgroundProperty);
			}
			set
			{
				SetValue(HoveredItemBackgroundProperty, value);
			}
		}

		public Brush HoveredItemForeground
		{
			get
			{
				return (Brush)GetValue(HoveredItemForegroundProperty);
			}
			set
			{
				SetValue(HoveredItemForegroundProperty, value);
			}
		}

		public Brush HoveredItemBorder
		{
			get
			{
				return (Brush)GetValue(HoveredItemBorderProperty);
			}
			set
			{
				SetValue(HoveredItemBorderProperty, value);
			}
		}

		public Brush SelectedItemBackground
		{
			get
			{
				return (Brush)GetValue(SelectedItemBackgroundProperty);
			}
			set
			{
				SetValue(SelectedItemBackgroundProperty, value);
			}
		}

		public Brush SelectedItemForeground
		{
			get
			{
				return (Brush)GetValue(SelectedItemForegroundProperty);
			}
			set
			{
				SetValue(SelectedItemForegroundProperty, value);
			}
		}

		public Brush SelectedItemBorder
		{
			get
			{
				return (Brush)GetValue(SelectedItemBorderProperty);
			}
			set
			{
				SetValue(SelectedItemBorderProperty, value);
			}
		}

		public Brush HoverBorder
		{
			get
			{
				return (Brush)GetValue(HoverBorderProperty);
			}
			set
			{
				SetValue(HoverBorderProperty, value);
			}
		}
	}
}
