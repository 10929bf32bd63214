using Dravidor.GUI.Portable.Services;
using System;
using System.Windows.Controls;

namespace Dravidor.GUI.Portable.AdvancedEditor.CodeAnnotations
{
    public class DynamicContextMenuItem
    {
        /// <summary>
        /// A node with non-null Children becomes a submenu and has no click action. An empty
        /// Children list gives an empty submenu. Only a node with null Children activates.
        /// </summary>
        class MenuItemAdapter : MenuItem
        {
            private readonly ITreeNode2 _Item;

            public MenuItemAdapter(ITreeNode2 menuItem, PortableGUIService service)
            {
                this._Item = menuItem;
                Header = _Item.Label;
                var icon = service.IconLibrary.ResolveIcon(_Item.Tag);
                Icon = icon.CreateImage();
                if (_Item.Children != null)
                {
                    foreach (var sub in _Item.Children)
                        Items.Add(new MenuItemAdapter(sub, service));
                }
                else
                    this.Click += (sender, e) =>
                    {
                        try
                        {
                            _Item.Activate();
                        }
                        catch (Exception ex)
                        {
                            PortableGUIService.ReportException(this, ex);
                        }
                    };
            }
        }

        public static MenuItem WrapItem(ITreeNode2 item, PortableGUIService service) => new MenuItemAdapter(item, service);

        public static System.Windows.Controls.ContextMenu WrapMenu(MenuModel menu, PortableGUIService service)
        {
            var result = new System.Windows.Controls.ContextMenu();
            // A null Items list yields an empty menu.
            foreach (var item in menu.Items ?? new ITreeNode2[0])
                result.Items.Add(new MenuItemAdapter(item, service));
            return result;
        }
    }
}
