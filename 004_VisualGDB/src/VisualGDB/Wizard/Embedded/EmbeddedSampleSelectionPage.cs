using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using VisualGDB.TestEngine;
using VisualGDB.Wizard.Portable.CMake.GUI;
using VisualGDB.WPF.Wizards.Embedded;

namespace VisualGDB.Wizard.Embedded
{
	/// <summary>
	/// The sample page of the classic embedded wizard: the WPF sample list of the device's BSP
	/// (EmbeddedBSPSamplePage) as a classic wizard page; the chosen sample comes with the values
	/// of its $$...$$ parameters and the frameworks it needs.
	/// </summary>
	public class EmbeddedSampleSelectionPage : WPFWizardPageAdapter
	{
		readonly EmbeddedBSPSamplePage.ControllerImpl _Controller;
		LoadedBSP _BSP;

		public EmbeddedSampleSelectionPage()
			: this(new EmbeddedBSPSamplePage().Controller)
		{
		}

		EmbeddedSampleSelectionPage(EmbeddedBSPSamplePage.ControllerImpl controller)
			: base(controller)
		{
			_Controller = controller;
		}

		/// <summary>
		/// Lists the BSP's samples, its test samples for a unit test project.
		/// </summary>
		public void LoadSamples(LoadedBSP bsp, LoadedBSP.ConfiguredMCU mcu, TestFrameworkDefinition testFramework)
		{
			_BSP = bsp;
			_Controller.ApplyState(bsp, mcu, testFramework == null ? null : new PortableProjectTypePage.TestFrameworkOption(testFramework, null));
		}

		/// <summary>
		/// Null: the project starts without a sample.
		/// </summary>
		public ConfiguredSample SelectedSample
		{
			get
			{
				var sample = _Controller.SelectedSample;
				if (sample == null)
					return null;

				var frameworks = FindFrameworks(sample.Sample?.RequiredFrameworks);
				var frameworkParameters = new Dictionary<string, string>();
				foreach (var fw in frameworks)
					foreach (var kv in fw.ConfigurableProperties?.GetDefaultPropertyValues() ?? new Dictionary<string, string>())
						frameworkParameters[kv.Key] = kv.Value;

				return new ConfiguredSample
				{
					Sample = sample,
					Parameters = _Controller.BSPSampleController?.DictionaryForComputingDefaultValues,
					Frameworks = frameworks,
					FrameworkParameters = frameworkParameters,
				};
			}
		}

		/// <summary>
		/// The BSPs of this tree list no vendor samples (see EmbeddedBSPSamplePage), so none is
		/// ever chosen.
		/// </summary>
		public VendorSample SelectedVendorSample => null;

		/// <summary>
		/// The frameworks a sample names (by ID or class ID), from the BSP and the framework
		/// packages for its toolchain; an ID that none has is skipped.
		/// </summary>
		EmbeddedFramework[] FindFrameworks(string[] ids)
		{
			if (ids == null || ids.Length == 0 || _BSP == null)
				return new EmbeddedFramework[0];
			var all = (_BSP.BSP?.Frameworks ?? new EmbeddedFramework[0]).Concat(AppHost.FrameworkCatalog.EnumerateEmbeddedFrameworks(_BSP.Toolchain)).ToArray();
			return ids.Select(id => all.FirstOrDefault(f => f.ID == id) ?? all.FirstOrDefault(f => f.ClassID == id)).Where(f => f != null).Distinct().ToArray();
		}
	}
}
