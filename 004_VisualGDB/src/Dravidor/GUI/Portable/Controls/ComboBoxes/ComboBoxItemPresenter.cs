using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dravidor.GUI.Portable.Tools;

namespace Dravidor.GUI.Portable.Controls.ComboBoxes
{
	/// <summary>
	/// Presents one item of an AdvancedComboBox: the first of its DataTemplates that matches the
	/// item (in the selection box, its SelectionBoxTemplate if it has one), then, in the drop-down,
	/// its ItemSuffixTemplate; ItemMargin goes around both.
	/// </summary>
	public class ComboBoxItemPresenter : DockPanel
	{
		readonly ContentPresenter _Content = new ContentPresenter();
		readonly ContentPresenter _Suffix = new ContentPresenter();

		public ComboBoxItemPresenter()
		{
			SetDock(_Suffix, Dock.Right);
			Children.Add(_Suffix);
			Children.Add(_Content);
			_Content.SetBinding(ContentPresenter.ContentProperty, new Binding());
			_Suffix.SetBinding(ContentPresenter.ContentProperty, new Binding());
			Loaded += (s, e) => ApplyTemplatesOfOwner();
			DataContextChanged += (s, e) => ApplyTemplatesOfOwner();
		}

		void ApplyTemplatesOfOwner()
		{
			var container = this.FindVisualParent<ComboBoxItem>();
			var owner = (container != null ? ItemsControl.ItemsControlFromItemContainer(container) : this.FindVisualParent<ComboBox>()) as AdvancedComboBox;
			if (owner == null)
				return;

			var item = DataContext;
			Margin = owner.ItemMargin;
			_Content.ContentTemplate = (container == null ? owner.SelectionBoxTemplate : null)
				?? owner.DataTemplates.FirstOrDefault(t => t.IsMatch(item, this));
			_Suffix.ContentTemplate = container != null ? owner.ItemSuffixTemplate : null;
			_Suffix.Visibility = _Suffix.ContentTemplate == null ? Visibility.Collapsed : Visibility.Visible;
		}
	}
}
