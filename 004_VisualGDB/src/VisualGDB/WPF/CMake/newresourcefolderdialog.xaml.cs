/*
 * Shows a modal dialog where the user defines a resource folder reference for a CMake project on a
 * build host. Run builds a ModelImpl holding a default reference, and the GUI service asks the
 * model to create the control. The reference edited in the dialog is returned on OK, or null
 * otherwise.
 */
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Commands;
using System.Windows.Controls;
using VisualGDB.Common_GUI.WPF;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.FilesAndLists;
using Dravidor.GUI.WPF.FilesAndLists;
using VisualGDB.Core.CMakeClient;

namespace VisualGDB.WPF.CMake
{
	/// <summary>
	/// Interaction logic for NewResourceFolderDialog.xaml
	/// </summary>
	public partial class NewResourceFolderDialog : UserControl
	{
		/// <summary>
		/// Instances are only created through ConfigureWindowAndCreateControl; Model is assigned
		/// before InitializeComponent, so it is already set when the XAML content loads.
		/// </summary>
		private NewResourceFolderDialog(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		public ModelImpl Model { get; }

		public static ResourceDirectoryReference Run(RemoteHostSettings buildHost, string sourceDirectory)
		{
			var model = new ModelImpl(buildHost, sourceDirectory);
			return AppHost.GUIService.ShowModelBasedWindow<ResourceDirectoryReference>(model);
		}

		public class ModelImpl : IModalViewModelWithResult<ResourceDirectoryReference>
		{
			readonly RemoteHostSettings _BuildHost;
			readonly string _SourceDirectory;
			public ResourceDirectoryReference Reference { get; }

			public ModelImpl(RemoteHostSettings buildHost, string sourceDirectory)
			{
				_BuildHost = buildHost;
				_SourceDirectory = sourceDirectory;
				// Defaults cover all files, subdirectories included, at relative path "." under
				// the name Resources; the dialog edits this same object.
				Reference = new ResourceDirectoryReference
				{
					FileMasks = "*",
					RelativePath = ".",
					Name = "Resources",
					IncludeSubdirectories = true
				};
			}

			public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
			{
				var dlg = new NewResourceFolderDialog(this);
				// The build host settings and the source directory go into the dialog's resource
				// dictionary, so its controls can resolve relative paths against _SourceDirectory.
				HostSettingsPersister.ApplyToResources(dlg.Resources, _BuildHost, null);
				FixedPersistentDirectoryManager.Register(dlg.Resources, _SourceDirectory);
				dlg.Resources[ModelTransformerKeys.DefaultPathTransformer] = new ResolveRelativePathToAbsolute(_SourceDirectory, true);
				return dlg;
			}

			public ResourceDirectoryReference CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
			{
				// Any button other than OK yields null, which Run passes back to its caller.
				if (args.CommonButton != CommonBarButton.OK)
					return null;
				return Reference;
			}
		}
	}
}
