using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

/// <summary>
/// Asks for the name of a custom mbed target made from the project's current one (its definition
/// goes to the program's custom_targets.json). mbed builds the sources of a target's
/// TARGET_&lt;name&gt; folders, so the window also offers to copy the current target's folder into
/// the program as TARGET_&lt;new name&gt;. Cancelling throws OperationCanceledException.
/// </summary>
internal class CloneMbedTargetWindow : Window
{
	public class Parameters
	{
		/// <summary>
		/// The TARGET_&lt;name&gt; folder of the current target (null when it was not found).
		/// </summary>
		public string CurrentTargetDirectory;

		public string ProjectDirectory;

		public string CurrentTargetName;
	}

	public class Result
	{
		public string SelectedTargetName;
	}

	readonly Parameters _Parameters;
	readonly TextBox _Name;
	readonly CheckBox _CopySources;

	CloneMbedTargetWindow(Parameters parameters)
	{
		_Parameters = parameters;
		Title = "Clone mbed target";
		Width = 450;
		SizeToContent = SizeToContent.Height;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		var grid = new Grid { Margin = new Thickness(10) };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
		grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

		var current = new Label { Content = "Current target: " + parameters.CurrentTargetName };
		Grid.SetColumnSpan(current, 2);
		grid.Children.Add(current);

		var caption = new Label { Content = "New target name:", VerticalAlignment = VerticalAlignment.Center };
		_Name = new TextBox { Text = parameters.CurrentTargetName + "_CUSTOM", Margin = new Thickness(0, 2, 0, 2) };
		Grid.SetRow(caption, 1);
		Grid.SetRow(_Name, 1);
		Grid.SetColumn(_Name, 1);
		grid.Children.Add(caption);
		grid.Children.Add(_Name);

		bool haveSources = parameters.CurrentTargetDirectory != null && Directory.Exists(parameters.CurrentTargetDirectory);
		_CopySources = new CheckBox { Content = "Copy the target-specific sources into the project", IsChecked = haveSources, IsEnabled = haveSources, Margin = new Thickness(0, 5, 0, 0) };
		Grid.SetRow(_CopySources, 2);
		Grid.SetColumnSpan(_CopySources, 2);
		grid.Children.Add(_CopySources);

		Content = FormDialogLayout.Build(grid, (s, e) => Accept());
	}

	string TargetSourceDirectory => Path.Combine(_Parameters.ProjectDirectory, "TARGET_" + _Name.Text.Trim());

	void Accept()
	{
		try
		{
			string name = _Name.Text.Trim();
			// mbed target names are identifiers (they become macros: TARGET_<name>).
			if (name == "" || !System.Text.RegularExpressions.Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$"))
				throw new Exception("The target name must consist of letters, digits and underscores and must not start with a digit");
			if (name == _Parameters.CurrentTargetName)
				throw new Exception("Please specify a name other than the current target's");
			if (_CopySources.IsChecked == true && Directory.Exists(TargetSourceDirectory))
				throw new Exception(TargetSourceDirectory + " already exists");
		}
		catch (Exception ex)
		{
			Dialogs2.ReportException(ex);
			return;
		}

		DialogResult = true;
	}

	public static Result Run(Parameters parameters)
	{
		var window = new CloneMbedTargetWindow(parameters);
		if (AppHost.ShowDialog(window) != true)
			throw new OperationCanceledException();

		if (window._CopySources.IsChecked == true)
			Cleaner.CopyDirectoryTree(parameters.CurrentTargetDirectory, window.TargetSourceDirectory);
		return new Result { SelectedTargetName = window._Name.Text.Trim() };
	}
}
