using System;
using System.Linq;
using System.Windows;
using VisualGDB.Backend.Subsystems;

namespace VisualGDB.GUI.Portable.PropertyPages.Embedded
{
	/// <summary>
	/// The page that BspContext adds when the project's toolchain is Keil's (its BSP synthesized
	/// from the Keil installation, BspManager.IsKeilSynthesized): the device packs that the BSP's
	/// components come from (KeilBspSynthesizer.ScanPackEntries for the toolchain directory), each
	/// by its ID, version and folder. The page shows them and changes no settings.
	/// </summary>
	partial class KeilComponentsPropertyPage
	{
		public ModelImpl Model { get; }

		public KeilComponentsPropertyPage(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public class ModelImpl : ObservableBase, IComponentHost2
		{
			readonly KeilComponentsPropertyPage _Page;
			System.Collections.IEnumerable _Packs;

			public ModelImpl()
			{
				_Page = new KeilComponentsPropertyPage(this);
			}

			public PropertyPageAutoSizeMode AutoSizeMode => PropertyPageAutoSizeMode.Stretch;
			public UIElement WPFControl => _Page;
			public event SettingsChangedHandler SettingsChanged;

			/// <summary>
			/// One row a pack (the entries' fields as properties, for the list's bindings).
			/// </summary>
			public System.Collections.IEnumerable Packs
			{
				get { return _Packs; }
				private set { _Packs = value; OnPropertyChanged(nameof(Packs)); }
			}

			public void ExportSettings(object settingsObject, BuildEventArgs ectx)
			{
			}

			public void ImportSettings(object settingsObject, object pendingChanges)
			{
			}

			/// <summary>
			/// Lists the packs of the new context's toolchain; false when the toolchain is not
			/// a Keil one, keeping the previous list.
			/// </summary>
			public bool TryUpdateProjectContext(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				var toolchain = newProjectContext?.Toolchain;
				if (!BspManager.IsKeilSynthesized(toolchain))
					return false;

				Packs = KeilBspSynthesizer.ScanPackEntries(toolchain.ToolchainDirectory).Select(p => new { Id = p.Id.ToString(), p.Version, p.Path }).ToList();
				return true;
			}
		}

		internal class Stub : SettingsCaster.PropertyPageFactoryBase, IPropertyPageDescriptor
		{
			public int SortOrder => 1048587;
			public ProjectPropertyPageIcon Icon => ProjectPropertyPageIcon.Plugin;
			public string Title => "Keil Components";

			public IComponentHost2 CreatePropertyPage(ProjectConfiguration newProjectContext, RouteEntry ctx2)
			{
				var rv = new ModelImpl();
				rv.TryUpdateProjectContext(newProjectContext, ctx2);
				return rv;
			}
		}
	}
}
