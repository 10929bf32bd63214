/*
 * Hosts a drop-down of category filters: a user control whose Filters collection and per-item
 * IconTemplate are dependency properties, so both can be supplied by binding or styling and stay
 * null until assigned.
 */
using System.Windows;
using System.Windows.Controls;

namespace AlviVia
{
	public partial class CategoryFilterDropdown : UserControl
	{
		public CategoryFilterDropdown()
		{
			InitializeComponent();
		}

		public static readonly DependencyProperty FiltersProperty = DependencyProperty.Register("Filters", typeof(ICategoryBasedFilterCollection), typeof(CategoryFilterDropdown), new PropertyMetadata());
		public ICategoryBasedFilterCollection Filters { get { return (ICategoryBasedFilterCollection)GetValue(FiltersProperty); } set { SetValue(FiltersProperty, value); } }

		public static readonly DependencyProperty IconTemplateProperty = DependencyProperty.Register("IconTemplate", typeof(DataTemplate), typeof(CategoryFilterDropdown), new PropertyMetadata());
		public DataTemplate IconTemplate { get { return (DataTemplate)GetValue(IconTemplateProperty); } set { SetValue(IconTemplateProperty, value); } }
	}
}
