/*
 * Hosts the legacy CMake build settings editor and exposes its model as a styled property for
 * binding. CFLAGS edit requests go to the model, whose flags dialog does the work.
 */
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.FilesAndLists;
using System;
using System.Windows.Controls;

namespace VisualGDB.Common_GUI.WPF.Property_pages.Build
{
	public partial class LegacyCMakeBuildSettingsControl : UserControl
	{
		public static readonly StyledProperty<LegacyCMakeBuildSettingsModel> ModelProperty = PortablePropertyFactory<LegacyCMakeBuildSettingsModel>.Register<LegacyCMakeBuildSettingsControl>(nameof(Model), null, PortablePropertyFlags.None);

		public LegacyCMakeBuildSettingsControl()
		{
			InitializeComponent();
		}

		public LegacyCMakeBuildSettingsModel Model
		{
			get { return ModelProperty.GetValue(this); }
			set { ModelProperty.SetValue(this, value); }
		}

		private void CFLAGS_EditValue(object sender, EditListEventArgs e)
		{
			try
			{
				// Any failure from the flags editor is shown in an exception dialog instead of
				// leaving the event handler.
				Model.EditCFLAGSValue(e);
			}
			catch (Exception ex)
			{
				Dialogs2.ShowException(ex);
			}
		}
	}
}
