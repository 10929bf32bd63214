/*
 * Lists the models offered by the endpoint built on the earlier pages and stores the checked ones.
 * Configure must run before the page is committed, since CommitPage reads the setup it keeps. Each
 * change of selection re-checks the inputs, which fail until a model is chosen. Nothing is stored
 * unless the wizard completes.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Dialogs;
using ObroVex.Engine;
using ObroVex.GUI.DialogWindows;
using ObroVex.Interfaces;

namespace ObroVex.Wizards.ModelImport
{
	/// <summary>
	/// The last page of the model import wizard: the models that the endpoint offers, of which the
	/// checked ones are added to the engine's model store with the endpoint when the wizard
	/// completes.
	/// </summary>
	public class ModelSelectionPage : UserControl
	{
		readonly Label _Heading = new Label();
		readonly TextBlock _Status = new TextBlock { TextWrapping = System.Windows.TextWrapping.Wrap };
		readonly ListBox _Models = new ListBox { SelectionMode = SelectionMode.Multiple, DisplayMemberPath = nameof(ModelDescriptor.DisplayName) };

		public ModelSelectionPage()
		{
			var panel = new DockPanel();
			DockPanel.SetDock(_Heading, Dock.Top);
			DockPanel.SetDock(_Status, Dock.Bottom);
			panel.Children.Add(_Heading);
			panel.Children.Add(_Status);
			panel.Children.Add(_Models);
			Content = panel;
		}

		public class ModelImpl : WizardPageController
		{
			readonly AIEngine _Host;
			readonly ModelSelectionPage _Page;
			ChatCompletionClientSetup _Setup;

			public ModelImpl(AIEngine host)
				: this(host, new ModelSelectionPage())
			{
			}

			ModelImpl(AIEngine host, ModelSelectionPage page)
				: base(page, "Models")
			{
				_Host = host;
				_Page = page;
				_Page._Models.SelectionChanged += (s, e) => RaiseInputsValidChangedEvent();
			}

			/// <summary>
			/// Lists the models of the endpoint; a service that cannot list them shows why.
			/// </summary>
			public void Configure(ChatCompletionClientSetup setup, ModelKindIcon icon)
			{
				_Setup = setup;
				// An icon of Cloud, for example, gives "Models offered by X (Cloud):"; Unknown
				// leaves the parenthesis out.
				_Page._Heading.Content = "Models offered by " + setup.DisplayName + (icon == ModelKindIcon.Unknown ? "" : " (" + icon + ")") + ":";
				ModelListResult models;
				try
				{
					models = _Host.ModelStore.ListModels(setup);
				}
				catch (Exception ex)
				{
					// A failed listing becomes a result with no models and the exception's
					// message, so the page shows that message instead of throwing.
					models = new ModelListResult(null, ex.Message);
				}

				_Page._Models.ItemsSource = models.Models;
				// An error message comes first; otherwise an empty list gets its own note and a
				// non-empty one clears the status.
				_Page._Status.Text = models.Error ?? (models.Models.Length == 0 ? "The service offers no models" : "");
				RaiseInputsValidChangedEvent();
			}

			public ModelDescriptor[] SelectedModels => _Page._Models.SelectedItems.OfType<ModelDescriptor>().ToArray();

			public override string CheckInputsAndReturnErrorIfAny() => SelectedModels.Length == 0 ? "Select the models to import" : null;

			public override void CommitPage(PageCommitMode commitMode)
			{
				if (commitMode == PageCommitMode.WizardCompleting)
				{
					// The endpoint is added only if no endpoint with this ID is stored, so an
					// existing one is kept unchanged.
					if (_Host.ModelStore.Endpoints.GetByKey(_Setup.ID) == null)
						_Host.ModelStore.Endpoints.Add(_Setup);
					foreach (var model in SelectedModels)
					{
						// Each model is keyed by the endpoint's ID and its identifier. A model
						// already stored under that key is skipped, and one without a display name
						// is shown by its identifier.
						var key = new LanguageModelKey(_Setup.ID, model.Identifier);
						if (_Host.ModelStore.Get(key) == null)
							_Host.ModelStore.Models.Add(new LanguageModelSetup { Key = key, DisplayName = model.DisplayName ?? model.Identifier });
					}
				}
				base.CommitPage(commitMode);
			}
		}
	}
}
