using System;
using System.Windows;
using Dravidor.GUI.WPF.Controls.Basic;
using VisualGDB.Common_GUI;

namespace VisualGDB.WPF.Embedded
{
	/// <summary>
	/// Asks for the name, type, subtype and size of a new entry of an ESP-IDF partition table.
	/// </summary>
	internal partial class NewIDFPartitionWindow : Window
	{
		public NewIDFPartitionWindow()
		{
			Controller = new ControllerImpl();
			DataContext = Controller;
			InitializeComponent();
			CommonGUIPreferences.ManageWindowLocation(this, WindowLocationManager.WindowSizeLimits.DefaultSizeLimits, VisualGDB.Common_GUI.Tools.BasicWindowSettings.None);
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// Shows the dialog and returns the new partition (placed by the build after the previous
		/// one), throwing OperationCanceledException unless the user confirmed.
		/// </summary>
		public static PartitionTable.PartitionRecord Run()
		{
			var window = new NewIDFPartitionWindow();
			bool? res = AppHost.ShowDialog(window);
			if (!res.GetValueOrDefault())
				throw new OperationCanceledException();

			return new PartitionTable.PartitionRecord
			{
				IsPartition = true,
				Name = window.Controller.Name,
				Type = window.Controller.Type,
				SubType = window.Controller.SubType,
				Size = (int)(KeyValueSplitter.ParseSize(window.Controller.Size) ?? throw new Exception("Invalid partition size")),
			};
		}

		public class ControllerImpl : ObservableBase
		{
			private string _Name = "storage";
			private string _Type = "data";
			private string _SubType = "nvs";
			private string _Size = "16K";

			public string[] Types => new[] { "app", "data" };

			public string Name
			{
				get { return _Name; }
				set { _Name = value; OnPropertyChanged("Name"); }
			}

			public string Type
			{
				get { return _Type; }
				set { _Type = value; OnPropertyChanged("Type"); }
			}

			public string SubType
			{
				get { return _SubType; }
				set { _SubType = value; OnPropertyChanged("SubType"); }
			}

			public string Size
			{
				get { return _Size; }
				set { _Size = value; OnPropertyChanged("Size"); }
			}
		}

		private void OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			// The dialog stays open until every field can be written to the CSV line.
			string error = null;
			if (string.IsNullOrWhiteSpace(Controller.Name) || string.IsNullOrWhiteSpace(Controller.Type) || string.IsNullOrWhiteSpace(Controller.SubType))
				error = "Please specify the partition name, type and subtype";
			else if (KeyValueSplitter.ParseSize(Controller.Size) == null)
				error = "Invalid partition size";

			if (error != null)
			{
				Dialogs2.ShowError(error);
				e.Cancel = true;
			}
		}
	}
}
