using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using BSPEngine;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.Wizard.Portable.CMake.GUI;

namespace VisualGDB.WPF.Wizards.Embedded
{
	/// <summary>
	/// The page of the portable embedded wizard that lists the samples of the chosen device's BSP
	/// (its test samples for a unit test project); the new project starts from the selected one,
	/// or from an empty main file when none is selected.
	/// </summary>
	public class EmbeddedBSPSamplePage : UserControl
	{
		public EmbeddedBSPSamplePage()
		{
			DataContext = Controller = new ControllerImpl(this);

			var view = new GridView();
			view.Columns.Add(new GridViewColumn { Header = "Sample", Width = 250, DisplayMemberBinding = new Binding(nameof(BSPSample.Name)) });
			view.Columns.Add(new GridViewColumn { Header = "Folder", Width = 450, DisplayMemberBinding = new Binding(nameof(BSPSample.RelativePath)) });
			var list = new ListView { View = view };
			list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ControllerImpl.Samples)));
			list.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding(nameof(ControllerImpl.SelectedSample)) { Mode = BindingMode.TwoWay });

			var hint = new TextBlock { Text = "Select a sample to start from, or none for an empty project.", Margin = new Thickness(0, 0, 0, 4) };
			var panel = new DockPanel();
			DockPanel.SetDock(hint, Dock.Top);
			panel.Children.Add(hint);
			panel.Children.Add(list);
			Content = panel;
		}

		public ControllerImpl Controller { get; }

		/// <summary>
		/// A sample folder of a BSP with its description (sample.xml).
		/// </summary>
		public class BSPSample
		{
			public string Name => Sample?.Name ?? Path.GetFileName(Directory);
			public string RelativePath { get; }

			/// <summary>
			/// The full path of the sample's folder.
			/// </summary>
			public string Directory { get; }
			public EmbeddedProjectSample Sample { get; }

			/// <summary>
			/// The sample's files are copied without their $$...$$ references expanded.
			/// </summary>
			public bool AllFilesCopiedAsIs;

			/// <summary>
			/// The sample's folder is not copied; only the files it lists explicitly come in.
			/// </summary>
			public bool NoImplicitCopy;

			/// <summary>
			/// The test framework's sample (TestFrameworkDefinition.TestFrameworkSample) whose files a
			/// unit test project made from this sample also gets.
			/// </summary>
			public object RelatedTestSample;

			public BSPSample(string bspDirectory, string relativePath, EmbeddedProjectSample sample)
			{
				RelativePath = relativePath;
				Directory = Path.Combine(bspDirectory, relativePath);
				Sample = sample;
			}

			public override string ToString() => Name;
		}

		/// <summary>
		/// The values that the $$...$$ variables of a sample's files take in the new project: the
		/// device's build variables (BSP folder, device ID, the values of its properties).
		/// </summary>
		public class SampleParameters
		{
			public readonly Dictionary<string, string> DictionaryForComputingDefaultValues;

			public SampleParameters(LoadedBSP.ConfiguredMCU mcu)
			{
				DictionaryForComputingDefaultValues = mcu?.BuildSystemDictionary(AppHost.FrameworkCatalog.Directories) ?? new Dictionary<string, string>();
			}
		}

		public class ControllerImpl : WizardPageController
		{
			BSPSample[] _Samples = new BSPSample[0];
			BSPSample _SelectedSample;
			LoadedBSP.ConfiguredMCU _MCU;

			public ControllerImpl(UIElement control)
				: base(control, "Sample")
			{
			}

			public BSPSample[] Samples
			{
				get => _Samples;
				private set { _Samples = value; OnPropertyChanged(nameof(Samples)); }
			}

			/// <summary>
			/// Null: the project starts without a sample.
			/// </summary>
			public BSPSample SelectedSample
			{
				get => _SelectedSample;
				set { _SelectedSample = value; OnPropertyChanged(nameof(SelectedSample)); OnPropertyChanged(nameof(BSPSampleController)); }
			}

			/// <summary>
			/// The variables of the selected sample; null when no sample is selected.
			/// </summary>
			public SampleParameters BSPSampleController => _SelectedSample == null ? null : new SampleParameters(_MCU);

			/// <summary>
			/// A vendor's own sample project for the device. The BSPs of this tree list only their
			/// samples and test samples (BoardSupportPackage.Examples/TestExamples), so there is none.
			/// </summary>
			public BSPSample SelectedVendorSample => null;

			/// <summary>
			/// Lists the BSP's samples (its test samples when the project uses a test framework);
			/// a sample whose sample.xml cannot be read is listed under its folder name. The
			/// selection is kept when the same sample is listed again.
			/// </summary>
			public void ApplyState(LoadedBSP bsp, LoadedBSP.ConfiguredMCU mcu, PortableProjectTypePage.TestFrameworkOption testFramework)
			{
				_MCU = mcu;
				string previous = _SelectedSample?.Directory;
				var list = new List<BSPSample>();
				string[] folders = testFramework != null ? bsp?.BSP?.TestExamples : bsp?.BSP?.Examples;
				foreach (var folder in folders ?? new string[0])
				{
					EmbeddedProjectSample sample = null;
					try
					{
						string file = Path.Combine(bsp.Directory, folder, "sample.xml");
						if (File.Exists(file))
							sample = XmlTools.LoadObject<EmbeddedProjectSample>(file);
					}
					catch (Exception ex)
					{
						Diagnostics2.Log.Error(ex, "failed to load the sample in " + folder);
					}
					list.Add(new BSPSample(bsp.Directory, folder, sample));
				}
				Samples = list.ToArray();
				SelectedSample = _Samples.FirstOrDefault(s => previous != null && StringComparer.InvariantCultureIgnoreCase.Equals(s.Directory, previous));
			}
		}
	}
}
