using System;
using System.IO;
using System.Linq;
using System.Windows.Controls;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Dialogs;
using Dravidor.GUI.Portable.Services;
using VisualGDB.Backend.Subsystems.Project;

namespace VisualGDB.GUI.Portable.Embedded.Dialogs
{
	/// <summary>
	/// Converts a project imported from another tool to a managed BSP
	/// (BspCMakeProject.ShowBspConversionDialog): the BSP translators that find a vendor
	/// configuration project in the main source directory are listed, the best match first, and the
	/// chosen one becomes the translator of the imported profile (BSPTranslatorID), which then
	/// makes the device from the vendor's project when the project is loaded again.
	/// </summary>
	internal partial class ManagedBSPConversionDialog : UserControl
	{
		public ModelImpl Model { get; }

		private ManagedBSPConversionDialog(ModelImpl model)
		{
			Model = model;
			InitializeComponent();
		}

		/// <summary>
		/// A translator with the configuration project it found.
		/// </summary>
		public class TranslatorMatch
		{
			public BspEngine Translator;
			public ProjectMatchResult Match;

			public string Description => Translator.ID + " (" + Path.GetFileName(Match.ProjectFile) + ")";
		}

		public class ModelImpl : ObservableBase, IModalViewModelWithResult<bool>
		{
			readonly BspConversion.BspConversionRequest _Request;

			public ModelImpl(BspConversion.BspConversionRequest request)
			{
				_Request = request;
				Translators = AppHost.TranslatorEngine.Providers
					.Select(t => new TranslatorMatch { Translator = t, Match = t.AnalyzeImportableDirectory(request.MainSourceDirectory) })
					.Where(m => m.Match.ProjectFile != null)
					.OrderByDescending(m => m.Match.SampleMatch)
					.ToArray();
				_SelectedTranslator = Translators.FirstOrDefault();
			}

			public string MainSourceDirectory => _Request.MainSourceDirectory;

			public string TargetName => _Request.Target?.TargetName;

			public TranslatorMatch[] Translators { get; }

			TranslatorMatch _SelectedTranslator;
			public TranslatorMatch SelectedTranslator
			{
				get => _SelectedTranslator;
				set { _SelectedTranslator = value; OnPropertyChanged(nameof(SelectedTranslator)); }
			}

			/// <summary>
			/// With OK, sets the translator of the imported profile in the project settings (the
			/// caller saves them and reloads the project); throws, keeping the dialog open, when
			/// nothing is selected.
			/// </summary>
			public bool CompleteOrThrow(ModalDialogButtonClickedEventArgs args)
			{
				if (args.CommonButton != CommonBarButton.OK)
					return false;
				if (SelectedTranslator == null)
					throw new Exception("No vendor configuration project was found in " + MainSourceDirectory);
				var profile = (_Request.Settings?.Project as EmbeddedProjectSubsystemSettings)?.ImportedProjectProfile ?? throw new Exception("The project was not imported from another tool");
				profile.BSPTranslatorID = SelectedTranslator.Translator.ID;
				return true;
			}

			public UserControl ConfigureWindowAndCreateControl(PortableGUIService service, ModalContentWindow window, BottomButtonBar bar)
			{
				var control = new ManagedBSPConversionDialog(this);
				ModalContentProperties.SetPresenterTitle(control, "Convert to a Managed BSP");
				return control;
			}
		}
	}
}
