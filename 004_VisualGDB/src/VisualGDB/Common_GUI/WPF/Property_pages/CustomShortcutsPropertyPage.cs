/*
 * Shows a project's custom shortcuts as a list of names, with a Remove button and a check box,
 * built in code rather than in markup. The page keeps its own copy of the shortcut list, and the
 * list box shows the names of that copy in the same order, so a selected index points at the same
 * shortcut in both. Removing a shortcut or clicking the check box raises SettingsChanged.
 * ExportSettings replaces the project's CustomShortcuts with a new object built from the page's
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Subsystems;
using VisualGDB.Backend.Subsystems.Settings;
using VisualGDBProjectHelpers;

namespace VisualGDB.Common_GUI.WPF.Property_pages
{
	/// <summary>
	/// The custom shortcuts of a project (VisualGDBProjectSettings2.CustomShortcuts): their list,
	/// from which shortcuts can be removed, and whether a message follows a shortcut that ran. The
	/// settings object handed to the page is the project's settings.
	/// </summary>
	class CustomShortcutsPropertyPage : UserControl, IComponentHost2
	{
		readonly ListBox _List = new ListBox { MinHeight = 120, Margin = new Thickness(0, 3, 0, 3) };
		readonly CheckBox _ShowMessage = new CheckBox { Content = "Show a message after a shortcut is executed", Margin = new Thickness(0, 6, 0, 0) };
		/// <summary>
		/// This copy is owned by the page, so removals do not touch the imported settings until
		/// ExportSettings runs.
		/// </summary>
		List<NamedCustomActionList> _Shortcuts = new List<NamedCustomActionList>();

		public CustomShortcutsPropertyPage()
		{
			var remove = new Button { Content = "Remove", MinWidth = 75, HorizontalAlignment = HorizontalAlignment.Left };
			remove.Click += (s, e) => RemoveSelected();
			// Click is raised by the user, not by setting IsChecked in ImportSettings, so loading
			// reports no change.
			_ShowMessage.Click += (s, e) => SettingsChanged?.Invoke(this, EventArgs.Empty);

			var panel = new StackPanel { Margin = new Thickness(5) };
			panel.Children.Add(new TextBlock { Text = "Custom shortcuts of this project:" });
			panel.Children.Add(_List);
			panel.Children.Add(remove);
			panel.Children.Add(_ShowMessage);
			Content = panel;
		}

		public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.DockOnTopAndPlaceInsideScrollViewer;
		public UIElement WPFControl => this;
		public event SettingsChangedHandler SettingsChanged;

		void RemoveSelected()
		{
			int index = _List.SelectedIndex;
			// With nothing selected the index is -1 and the button does nothing.
			if (index < 0)
				return;
			_Shortcuts.RemoveAt(index);
			// ItemsSource is rebuilt from the shortened list so the list box indices stay in step
			// with _Shortcuts.
			_List.ItemsSource = _Shortcuts.Select(s => s.GetName()).ToArray();
			SettingsChanged?.Invoke(this, EventArgs.Empty);
		}

		public void ImportSettings(object settingsObject, object pendingChanges)
		{
			var shortcuts = settingsObject.CastToReferenceType<VisualGDBProjectSettings2>()?.CustomShortcuts;
			_Shortcuts = new List<NamedCustomActionList>(shortcuts?.Shortcuts ?? new List<NamedCustomActionList>());
			_List.ItemsSource = _Shortcuts.Select(s => s.GetName()).ToArray();
			// With no shortcut settings in the project, the box starts checked.
			_ShowMessage.IsChecked = shortcuts?.ShowMessageAfterExecuting ?? true;
		}

		public void ExportSettings(object settingsObject, BuildEventArgs ectx)
		{
			var settings = settingsObject.CastToReferenceType<VisualGDBProjectSettings2>();
			// A copy of the list goes into the settings, so later removals on the page do not
			// change what was exported.
			settings.CustomShortcuts = new CustomShortcutSettings
			{
				Shortcuts = new List<NamedCustomActionList>(_Shortcuts),
				ShowMessageAfterExecuting = _ShowMessage.IsChecked == true,
			};
		}

		public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry route)
		{
			// Accepts every configuration and keeps nothing from it.
			return true;
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 4194305;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.DebugShortcuts;
			public string Title => "Custom Shortcuts";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry route)
			{
				return new CustomShortcutsPropertyPage();
			}
		}
	}
}
