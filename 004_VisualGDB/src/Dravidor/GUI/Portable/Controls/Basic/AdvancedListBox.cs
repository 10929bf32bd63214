/*
 * A ListBox subclass that adds layout settings (orientation, item margin, padding and border
 * thickness) and brushes for hovered and selected items. Each setting is a StyledProperty
 * registered through PortablePropertyFactory, and its CLR property only forwards to that object's
 * GetValue and SetValue with this instance. Nothing in this class reads the values back, so they
 * change the control's look only where a style or template refers to them.
 */
using Dravidor.GUI.Portable.Abstractions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    public class AdvancedListBox : ListBox
    {
        public AdvancedListBox()
        {
        }
        /// <summary>
        /// Registered with Vertical as its default, so a list box with no Orientation set reports
        /// Vertical.
        /// </summary>
        public static readonly StyledProperty<AdvancedListBoxOrientation> OrientationProperty = PortablePropertyFactory<AdvancedListBoxOrientation>.Register<AdvancedListBox>(nameof(Orientation), AdvancedListBoxOrientation.Vertical);
        /// <summary>
        /// No default value is passed here, unlike ItemPadding and ItemBorderThickness below, so an
        /// unset ItemMargin holds whatever default the factory supplies.
        /// </summary>
        public static readonly StyledProperty<Thickness> ItemMarginProperty = PortablePropertyFactory<Thickness>.Register<AdvancedListBox>(nameof(ItemMargin));
        /// <summary>
        /// An explicit default of zero on all four sides, so an unset ItemPadding reads as
        /// Thickness(0).
        /// </summary>
        public static readonly StyledProperty<Thickness> ItemPaddingProperty = PortablePropertyFactory<Thickness>.Register<AdvancedListBox>(nameof(ItemPadding), new Thickness(0));
        public static readonly StyledProperty<Thickness> ItemBorderThicknessProperty = PortablePropertyFactory<Thickness>.Register<AdvancedListBox>(nameof(ItemBorderThickness), new Thickness(0));
        /// <summary>
        /// None of the brush properties passes a default, so an unset brush reads as whatever the
        /// factory supplies when no value is given.
        /// </summary>
        public static readonly StyledProperty<Brush> HoveredItemBackgroundProperty = PortablePropertyFactory<Brush>.Register<AdvancedListBox>(nameof(HoveredItemBackground));
        public static readonly StyledProperty<Brush> HoveredItemForegroundProperty = PortablePropertyFactory<Brush>.Register<AdvancedListBox>(nameof(HoveredItemForeground));
        public static readonly StyledProperty<Brush> HoveredItemBorderProperty = PortablePropertyFactory<Brush>.Register<AdvancedListBox>(nameof(HoveredItemBorder));
        public static readonly StyledProperty<Brush> SelectedItemBackgroundProperty = PortablePropertyFactory<Brush>.Register<AdvancedListBox>(nameof(SelectedItemBackground));
        public static readonly StyledProperty<Brush> SelectedItemForegroundProperty = PortablePropertyFactory<Brush>.Register<AdvancedListBox>(nameof(SelectedItemForeground));
        public static readonly StyledProperty<Brush> SelectedItemBorderProperty = PortablePropertyFactory<Brush>.Register<AdvancedListBox>(nameof(SelectedItemBorder));
        /// <summary>
        /// HoverBorder is stored separately from HoveredItemBorder, and setting one leaves the
        /// other unchanged.
        /// </summary>
        public static readonly StyledProperty<Brush> HoverBorderProperty = PortablePropertyFactory<Brush>.Register<AdvancedListBox>(nameof(HoverBorder));

        /// <summary>
        /// Each wrapper passes this instance to the static property object, so every list box keeps
        /// its own values even though the property objects are shared.
        /// </summary>
        public AdvancedListBoxOrientation Orientation
        {
            get => OrientationProperty.GetValue(this);
            set => OrientationProperty.SetValue(this, value);
        }
        public Thickness ItemMargin
        {
            get => ItemMarginProperty.GetValue(this);
            set => ItemMarginProperty.SetValue(this, value);
        }

        public Thickness ItemPadding
        {
            get => ItemPaddingProperty.GetValue(this);
            set => ItemPaddingProperty.SetValue(this, value);
        }

        public Thickness ItemBorderThickness
        {
            get => ItemBorderThicknessProperty.GetValue(this);
            set => ItemBorderThicknessProperty.SetValue(this, value);
        }

        public Brush HoveredItemBackground
        {
            get => HoveredItemBackgroundProperty.GetValue(this);
            set => HoveredItemBackgroundProperty.SetValue(this, value);
        }

        public Brush HoveredItemForeground
        {
            get => HoveredItemForegroundProperty.GetValue(this);
            set => HoveredItemForegroundProperty.SetValue(this, value);
        }

        public Brush HoveredItemBorder
        {
            get => HoveredItemBorderProperty.GetValue(this);
            set => HoveredItemBorderProperty.SetValue(this, value);
        }

        public Brush SelectedItemBackground
        {
            get => SelectedItemBackgroundProperty.GetValue(this);
            set => SelectedItemBackgroundProperty.SetValue(this, value);
        }

        public Brush SelectedItemForeground
        {
            get => SelectedItemForegroundProperty.GetValue(this);
            set => SelectedItemForegroundProperty.SetValue(this, value);
        }

        public Brush SelectedItemBorder
        {
            get => SelectedItemBorderProperty.GetValue(this);
            set => SelectedItemBorderProperty.SetValue(this, value);
        }

        public Brush HoverBorder
        {
            get => HoverBorderProperty.GetValue(this);
            set => HoverBorderProperty.SetValue(this, value);
        }
    }
}
