/*
 * Edits a set of environment presets held in an EditableEnvironmentCollection, supplied through
 * the Environments property. Button handlers create, clone or delete presets, and add variables to
 * the preset whose template raised the click. Delete and Backspace remove the selected presets or
 * variables. Each handler catches every exception and reports it through
 * PortableGUIService.ReportException, so a failing operation does not propagate out of the event.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Services;
using GardaTec.ModernGUI;

namespace GardaTec.Terminal
{
	public partial class EnvironmentSetEditor : UserControl
	{
		public EnvironmentSetEditor()
		{
			InitializeComponent();
		}

		public EditableEnvironmentCollection Environments
		{
			get => EnvironmentsProperty.GetValue(this);
			set => EnvironmentsProperty.SetValue(this, value);
		}

		public static readonly StyledProperty<EditableEnvironmentCollection> EnvironmentsProperty =
			PortablePropertyFactory<EditableEnvironmentCollection>.Register<EnvironmentSetEditor>(nameof(Environments), null,
				PortablePropertyFlags.None);

		private void CreateNewPreset_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Environments.CreateNewPreset();
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void DeletePreset_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Removes the currently selected preset, passing the service that LocateOnce finds
				// from this control.
				Environments.RemoveEnvironment(PortableGUIService.LocateOnce(this, false), Environments.SelectedEnvironment);
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void ClonePreset_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Environments.CloneEnvironment(Environments.SelectedEnvironment);
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		/// <summary>
		/// The target preset is the clicked control's data context, not SelectedEnvironment. If
		/// that context is not an EnvironmentWrapper, nothing happens.
		/// </summary>
		private void AddNewVariable_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				((sender as Control)?.DataContext as EditableEnvironmentCollection.EnvironmentWrapper)?.AddVariable();
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void ListBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				// Both Delete and Backspace remove the selected variables of the preset bound to
				// this list.
				if (e.Key == Key.Delete || e.Key == Key.Back)
				{
					if (sender is ListBox listBox)
					{
						// The selection is copied with ToArray, so the set to delete is fixed
						// before the list changes.
						var remove = listBox.SelectedItems.OfType<EditableEnvironmentCollection.EnvironmentWrapper.VariableWrapper>().ToArray();
						(listBox.DataContext as EditableEnvironmentCollection.EnvironmentWrapper)?.DeleteVariables(remove);
					}
				}
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void EnvListBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				if (e.Key == Key.Delete || e.Key == Key.Back)
				{
					if (sender is ListBox listBox)
					{
						// Presets are removed one at a time from a copied selection, so the
						// removals do not alter the collection being iterated.
						foreach (EditableEnvironmentCollection.EnvironmentWrapper wrapper in listBox.SelectedItems.OfType<EditableEnvironmentCollection.EnvironmentWrapper>().ToArray())
							Environments.RemoveEnvironment(PortableGUIService.LocateOnce(this, false), wrapper);
					}
				}
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}
	}
}
