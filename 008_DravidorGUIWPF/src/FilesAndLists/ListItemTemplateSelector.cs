/*
 * Picks the WPF data template for each list item by its model type, returning the template held in
 * the matching property. Custom items instead take the template of the nearest enclosing
 * ExpandableListEditor.
 */
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.FilesAndLists;

namespace Dravidor.GUI.WPF.FilesAndLists
{
	public class ListItemTemplateSelector : DataTemplateSelector
	{
		public DataTemplate String
		{
			get;
			set;
		}

		public DataTemplate KeyValue
		{
			get;
			set;
		}

		public DataTemplate File
		{
			get;
			set;
		}

		public DataTemplate Folder
		{
			get;
			set;
		}

		public DataTemplate FolderWithRelFlag
		{
			get;
			set;
		}

		public DataTemplate StringWithFlag
		{
			get;
			set;
		}

		public DataTemplate StringWithOptionalMinus
		{
			get;
			set;
		}

		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			if (item is ExpandableListEditingModel.Item.PlainString)
				return String;
			if (item is ExpandableListEditingModel.Item.KeyValue)
				return KeyValue;
			if (item is ExpandableListEditingModel.Item.File)
				return File;
			if (item is ExpandableListEditingModel.Item.Folder)
				return Folder;
			if (item is ExpandableListEditingModel.Item.FolderWithRelFlag)
				return FolderWithRelFlag;
			if (item is ExpandableListEditingModel.Item.StringWithFlag)
				return StringWithFlag;
			// Checks run in order and the first match wins, so an item that matches two types gets
			// the earlier one's template.
			if(item is ExpandableListEditingModel.Item.CustomItemBase)
			{
				// Walks up the visual tree from the container. GetParent returns null at the root,
				// which ends the loop.
				while(container != null)
				{
					if (container is ExpandableListEditor e)
						return e.CustomItemTemplate;
					container = System.Windows.Media.VisualTreeHelper.GetParent(container);
				}

				// With no editor above the container, no template is chosen.
				return null;
			}
			if (item is ExpandableListEditingModel.Item.StringWithOptionalMinus)
				return StringWithOptionalMinus;
			// Any other item type falls through to the base selector, which returns null.
			return base.SelectTemplate(item, container);
		}
	}
}
