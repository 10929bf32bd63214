/*
 * Lets the user view and change two directories, a base directory and a checkout root, in a modal
 * dialog. The model keeps optional overrides that shadow the values held by the locations manager
 * until the user edits or resets them. Only the OK button writes the effective values back to the
 * manager. The model creates the control itself and passes itself in as the model, so the view and
 * the commit logic share one state.
 */
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using System;
using System.Windows;
using System.Windows.Controls;

namespace VendorSDKManager.GUI.ESPIDF
{
	public partial class EspressifLocationsSetupDialog : UserControl
	{
		public ModelImpl Model { get; }
		private readonly PortableGUIService _Service;
		private EspressifLocationsSetupDialog(PortableGUIService service, ModelImpl model)
		{
			Model = model;
			_Service = service;
			InitializeComponent();
		}

		private void ResetDirectories_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Model.ResetDirectories();
			}
			catch (Exception ex)
			{
				PortableGUIService.ReportException(this, ex);
			}
		}

		public class ModelImpl : ObservableBase, IModalViewModelWithResult<bool>
		{
			public ModelImpl(EspIdfLocations mgr) => _Mgr = mgr;

			private readonly EspIdfLocations _Mgr;

			private string _BaseDirectoryOverride;
			public string BaseDirectory
			{
				// Returns the override once one is set, otherwise the manager's current value;
				// assigning null makes it fall back again.
				get => _BaseDirectoryOverride ?? _Mgr.EffectiveBaseDirectory;
				set { _BaseDirectoryOverride = value; OnPropertyChanged(nameof(BaseDirectory)); }
			}

			private string _CheckoutDirOverride;
			public string CheckoutRootDirectory
			{
				get => _CheckoutDirOverride ?? _Mgr.CheckoutRoot;
				set { _CheckoutDirOverride = value; OnPropertyChanged(nameof(CheckoutRootDirectory)); }
			}

			public void ResetDirectories()
			{
				// Writes the defaults straight into the override fields and skips the setters, so
				// both change notifications have to be raised by hand.
				_Mgr.GetDefaultLocations(out _BaseDirectoryOverride, out _CheckoutDirOverride);
				OnPropertyChanged(nameof(BaseDirectory));
				OnPropertyChanged(nameof(CheckoutRootDirectory));
			}

			public bool CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
			{
				if (args.CommonButton == CommonBarButton.OK)
				{
					// Any other button returns false and leaves the manager untouched, because the
					// edits only ever lived in the overrides.
					_Mgr.UpdateLocations(BaseDirectory, CheckoutRootDirectory);
					return true;
				}
				return false;
			}

			public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
			{
				return new EspressifLocationsSetupDialog(service, this);
			}
		}
	}
}
