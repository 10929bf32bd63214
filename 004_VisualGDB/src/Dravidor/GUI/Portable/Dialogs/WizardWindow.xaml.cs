using System;
using System.Windows;

namespace Dravidor.GUI.Portable.Dialogs
{
	/// <summary>
	/// The window of a WizardController: it holds the controls of all pages (the controller shows
	/// one at a time), the page list and the Back, Next, Finish and Cancel buttons. It closes
	/// with DialogResult true once the controller has finished the wizard.
	/// </summary>
	public partial class WizardWindow : Window
	{
		private readonly WizardController _Controller;

		public WizardWindow(WizardController controller)
		{
			_Controller = controller;
			DataContext = controller;
			InitializeComponent();
			Width = controller.Width;
			Height = controller.Height;
			foreach (var page in controller.Pages)
				PageHost.Children.Add(page.Control);
			controller.WizardFinishing += Controller_WizardFinishing;
			Closed += (s, e) => controller.WizardFinishing -= Controller_WizardFinishing;
		}

		private void Controller_WizardFinishing(object sender, EventArgs e)
		{
			DialogResult = true;
		}

		private void Back_Click(object sender, RoutedEventArgs e) => _Controller.ChangePage(false);

		private void Next_Click(object sender, RoutedEventArgs e) => _Controller.ChangePage(true);

		private void Finish_Click(object sender, RoutedEventArgs e) => _Controller.TryCompleteWizard();
	}
}
