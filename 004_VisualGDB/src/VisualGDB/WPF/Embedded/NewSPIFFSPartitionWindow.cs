/*
 * Shows a dialog asking for the folder, name and size of a new SPIFFS data partition, with
 * defaults of "storage", "1M" and a spiffs_image folder under the project. Run shows the window
 * modally and turns the controller's text fields into a Result. ToEntry turns that Result into a
 * partition table record. The OK handler rejects sizes that KeyValueSplitter.ParseSize can't read,
 * which keeps the dialog open.
 */
using System;
using System.Windows;
using VisualGDB.ExternalProjectSubsystems.Embedded;
using Dravidor.GUI.WPF.Controls.Basic;
using MeldeTia.Tools;
using System.Collections.Generic;
using System.Windows.Controls;
using System.IO;
using System.Windows.Threading;
using VisualGDB.ExternalProjectSubsystems.Embedded.ESPIDF;
using VisualGDB.Common_GUI;

namespace VisualGDB.WPF.Embedded
{
	/// <summary>
	/// Interaction logic for NewSPIFFSPartitionWindow.xaml
	/// </summary>
	internal partial class NewSPIFFSPartitionWindow : Window
	{
		public NewSPIFFSPartitionWindow(Parameters parameters)
		{
			// Created before InitializeComponent so the controller already exists when the XAML
			// loads.
			Controller = new ControllerImpl(parameters);
			InitializeComponent();
			CommonGUIPreferences.ManageWindowLocation(this, WindowLocationManager.WindowSizeLimits.DefaultSizeLimits, VisualGDB.Common_GUI.Tools.BasicWindowSettings.None);
		}

		public ControllerImpl Controller { get; }

		public struct Parameters
		{
			public string ProjectDir;
		}

		public struct Result
		{
			public string TargetDirectory;
			public string Name;
			public ulong Size;
			public bool AutoProgram;

			/// <summary>
			/// Builds a partition record of type "data" and subtype "spiffs". Size is narrowed to
			/// int.
			/// </summary>
			internal PartitionTable.PartitionRecord ToEntry()
			{
				return new PartitionTable.PartitionRecord()
				{
					Name = Name,
					Size = (int)Size,
					Type = "data",
					SubType = "spiffs",
				};
			}
		}

		/// <summary>
		/// Throws OperationCanceledException unless the dialog returns true.
		/// </summary>
		public static Result Run(string projectDir)
		{
			var window = new NewSPIFFSPartitionWindow(new Parameters()
			{
				ProjectDir = projectDir,
			});

			bool? res = AppHost.ShowDialog(window);
			if (!res.GetValueOrDefault())
				throw new OperationCanceledException();

			return new Result
			{
				TargetDirectory = window.Controller.Directory,
				Name = window.Controller.Name,
				Size = KeyValueSplitter.ParseSize(window.Controller.Size) ?? throw new Exception("Invalid partition size"),
				AutoProgram = window.Controller.ProgramAutomatically,
			};
		}

		public class ControllerImpl : ObservableBase
		{
			private string _Directory;
			private string _Name = "storage";
			private string _Size = "1M";
			private bool _ProgramAutomatically = true;

			public ControllerImpl(Parameters parameters)
			{
				// Default image folder is spiffs_image under the project directory.
				Directory = NativePath.CombineAll(new string[] { parameters.ProjectDir, "spiffs_image" });
			}

			public string Directory
			{
				get { return _Directory; }
				set
				{
					_Directory = value;
					OnPropertyChanged("Directory");
				}
			}

			public string Name
			{
				get { return _Name; }
				set
				{
					_Name = value;
					OnPropertyChanged("Name");
				}
			}

			public string Size
			{
				get { return _Size; }
				set
				{
					_Size = value;
					OnPropertyChanged("Size");
				}
			}

			public bool ProgramAutomatically
			{
				get { return _ProgramAutomatically; }
				set
				{
					_ProgramAutomatically = value;
					OnPropertyChanged("ProgramAutomatically");
				}
			}
		}

		private void OKClicked(object sender, OKCancelBar.CancellableEventArgs e)
		{
			// Cancelling the OK keeps the window open so the user can correct the size.
			if (KeyValueSplitter.ParseSize(Controller.Size) == null)
			{
				Dialogs2.ShowError("Invalid partition size");
				e.Cancel = true;
			}
		}
	}
}
