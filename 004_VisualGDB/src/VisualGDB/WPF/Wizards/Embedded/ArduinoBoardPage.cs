/*
 * A wizard page lists the installed Arduino boards and filters them with a text box, and its
 * controller holds every value the bindings read and write. The full board list is read on the
 * first PreparePage. Each change to Filter rebuilds FilteredBoards from that list. The list's
 * selection feeds SelectedBoard, which asks the wizard to recheck inputs, so the page cannot be
 * left until a board is chosen.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dravidor.GUI.Portable.Dialogs;

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// The page of the Arduino project wizard that lists the boards of the installed Arduino
	/// platforms (as ArduinoPlatformsWindow lists them), filtered by a text; the sketch is built
	/// for the selected one.
	/// </summary>
	internal class ArduinoBoardPage : UserControl
	{
		public ArduinoBoardPage()
		{
			// The controller is both the DataContext and the public Controller, so the bindings
			// below resolve against the object the wizard drives.
			DataContext = Controller = new ControllerImpl(this);

			var filter = new TextBox { Margin = new Thickness(0, 0, 0, 4) };
			// The PropertyChanged trigger pushes each keystroke to Filter, so the list narrows
			// while the user types rather than when the box loses focus.
			filter.SetBinding(TextBox.TextProperty, new Binding(nameof(ControllerImpl.Filter)) { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });

			var view = new GridView();
			view.Columns.Add(new GridViewColumn { Header = "Board", Width = 260, DisplayMemberBinding = new Binding(nameof(ArduinoPlatformsWindow.ControllerImpl.BoardWrapper.Name)) });
			view.Columns.Add(new GridViewColumn { Header = "Platform", Width = 200, DisplayMemberBinding = new Binding(nameof(ArduinoPlatformsWindow.ControllerImpl.BoardWrapper.Platform)) });
			view.Columns.Add(new GridViewColumn { Header = "ID", Width = 260, DisplayMemberBinding = new Binding(nameof(ArduinoPlatformsWindow.ControllerImpl.BoardWrapper.FQN)) });
			var list = new ListView { View = view };
			list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ControllerImpl.FilteredBoards)));
			// Two-way: clicking a row sets SelectedBoard, and setting SelectedBoard in code
			// selects its row.
			list.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding(nameof(ControllerImpl.SelectedBoard)) { Mode = BindingMode.TwoWay });

			var panel = new DockPanel();
			DockPanel.SetDock(filter, Dock.Top);
			panel.Children.Add(filter);
			panel.Children.Add(list);
			Content = panel;
		}

		public ControllerImpl Controller { get; }

		public class ControllerImpl : WizardPageController
		{
			ArduinoPlatformsWindow.ControllerImpl.BoardWrapper[] _Boards;
			ArduinoPlatformsWindow.ControllerImpl.BoardWrapper[] _FilteredBoards = new ArduinoPlatformsWindow.ControllerImpl.BoardWrapper[0];
			ArduinoPlatformsWindow.ControllerImpl.BoardWrapper _SelectedBoard;
			string _Filter;

			public ControllerImpl(UIElement control)
				: base(control, "Board")
			{
			}

			/// <summary>
			/// The installed boards are read when the page is first shown.
			/// </summary>
			public override void PreparePage(PageActivationMode activationMode)
			{
				base.PreparePage(activationMode);
				// A null _Boards marks the first activation. Later activations keep the loaded
				// list and the current filter.
				if (_Boards == null)
				{
					_Boards = new ArduinoPlatformsWindow.ControllerImpl(new string[0]).Boards;
					// This is required because FilteredBoards stays empty until ApplyFilter runs,
					// and Filter may not have been set yet.
					ApplyFilter();
				}
			}

			public string Filter
			{
				get => _Filter;
				set { _Filter = value; OnPropertyChanged(nameof(Filter)); ApplyFilter(); }
			}

			public ArduinoPlatformsWindow.ControllerImpl.BoardWrapper[] FilteredBoards
			{
				get => _FilteredBoards;
				private set { _FilteredBoards = value; OnPropertyChanged(nameof(FilteredBoards)); }
			}

			public ArduinoPlatformsWindow.ControllerImpl.BoardWrapper SelectedBoard
			{
				get => _SelectedBoard;
				set { _SelectedBoard = value; OnPropertyChanged(nameof(SelectedBoard)); RaiseInputsValidChangedEvent(); }
			}

			/// <summary>
			/// Example: with the filter "uno", a board named "Arduino Uno" and one whose FQN holds
			/// "UNO" both stay, and a null or empty filter keeps every board. Before the boards are
			/// loaded, the result is an empty array.
			/// </summary>
			void ApplyFilter()
			{
				// The filter matches the board's name or ID, ignoring case.
				FilteredBoards = (_Boards ?? new ArduinoPlatformsWindow.ControllerImpl.BoardWrapper[0])
					.Where(b => string.IsNullOrEmpty(_Filter) || b.Name.IndexOf(_Filter, StringComparison.OrdinalIgnoreCase) >= 0 || b.FQN.IndexOf(_Filter, StringComparison.OrdinalIgnoreCase) >= 0)
					.ToArray();
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				// _Boards?.Length == 0 holds only for a loaded but empty list. Before loading,
				// when _Boards is null, the general prompt is returned.
				if (_SelectedBoard == null)
					return _Boards?.Length == 0 ? "No Arduino platform is installed. Install one with the Arduino package manager first." : "Please select a board.";
				// Any selected board passes, even one that the current filter now hides.
				return null;
			}
		}
	}
}
