using System.Windows.Controls;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Services;

namespace Dravidor.GUI.Portable.Dialogs
{
	/// <summary>
	/// A modal dialog that lets the user pick one item of a list. Run returns the item selected
	/// when OK is clicked, or null when the dialog is cancelled or nothing is selected.
	/// </summary>
	public static class ListBasedSelectionDialog
	{
		public static T Run<T>(PortableGUIService service, string title, string labelText, T[] items) where T : class, IUserSelectableEntity
			=> service.ShowModelBasedWindow(new Model<T>(title, labelText, items));

		class Model<T> : IModalViewModelWithResult<T> where T : class, IUserSelectableEntity
		{
			readonly string _Title, _LabelText;
			readonly T[] _Items;
			ListBox _List;

			public Model(string title, string labelText, T[] items)
			{
				_Title = title;
				_LabelText = labelText;
				_Items = items;
			}

			public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
			{
				_List = new ListBox { ItemsSource = _Items, MinHeight = 150, MinWidth = 300 };
				if (_Items?.Length > 0)
					_List.SelectedIndex = 0;
				var label = new Label { Content = _LabelText };
				DockPanel.SetDock(label, Dock.Top);
				var panel = new DockPanel();
				panel.Children.Add(label);
				panel.Children.Add(_List);
				var control = new UserControl { Content = panel };
				ModalContentProperties.SetPresenterTitle(control, _Title);
				return control;
			}

			public T CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
			{
				if (args.CommonButton != CommonBarButton.OK)
					return null;
				return _List?.SelectedItem as T;
			}
		}
	}
}
