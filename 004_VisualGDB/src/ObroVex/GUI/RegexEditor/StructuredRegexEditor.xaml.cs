/*
 * Code-behind for a regex editor control that forwards UI events to a view model held in the Model
 * styled property. Each handler reads Model when the event fires and calls into its AIEditModel or
 * testing window. Every handler wraps its work in try/catch and reports any exception through
 * PortableGUIService against this control, so nothing escapes the event handler. If Model is
 * unset, the resulting null dereference is caught and reported in the same way.
 */
using Dravidor;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Services;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ObroVex.GUI.RegexEditor
{
	public partial class StructuredRegexEditor : UserControl
	{
		/// <summary>
		/// The property is registered under the name "Model" with a null default and no flags; the
		/// Model accessors below read and write it.
		/// </summary>
		public static readonly StyledProperty<RegexEditorViewModel> ModelProperty = PortablePropertyFactory<RegexEditorViewModel>.Register<StructuredRegexEditor>("Model", null, PortablePropertyFlags.None);

		public StructuredRegexEditor()
		{
			InitializeComponent();
		}

		public RegexEditorViewModel Model
		{
			get { return ModelProperty.GetValue(this); }
			set { ModelProperty.SetValue(this, value); }
		}

		private void CreateRegex_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// CreateRegex and HideAIGUI toggle the same AreAIControlsVisible flag, to true
				// here and to false in HideAIGUI_Click.
				Model.AIEditModel.AreAIControlsVisible = true;
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void StartAIEdit_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.AIEditModel.RunAIEdit();
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void AITextBox_KeyDown(object sender, KeyEventArgs e)
		{
			try
			{
				var key = PortableKeyboard.TranslateKeyEvent(e);
				// Only Ctrl+Enter starts the edit, the same call as StartAIEdit_Click; a plain
				// Enter or any other key is left alone.
				if (key.HasModifier(Dravidor.ObjectSystem.Keyboard.PortableKeyModifiers.Control) && key.Code == Dravidor.ObjectSystem.Keyboard.PortableKeyCode.Enter)
				{
					Model.AIEditModel.RunAIEdit();
				}
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void GoBack_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// The boolean selects the direction: true steps back here, and GoForward_Click
				// passes false.
				Model.AIEditModel.StepSelectedNode(true);
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void GoForward_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.AIEditModel.StepSelectedNode(false);
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void HideAIGUI_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.AIEditModel.AreAIControlsVisible = false;
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void StopTask_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// Cancels the task the AI edit model is running.
				Model.AIEditModel.CancelTask();
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		private void ShowTestMatches_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.OpenTestingWindow();
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}
	}
}
