using System.Linq;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Dialogs;
using ObroVex.Engine;
using ObroVex.GUI.DialogWindows;
using ObroVex.Interfaces;

namespace ObroVex.Wizards.ModelImport
{
	/// <summary>
	/// The first page of the model import wizard: the kind of AI service (a registered provider)
	/// that the new endpoint uses.
	/// </summary>
	public class ModelTypePage : UserControl
	{
		readonly ListBox _Providers = new ListBox { DisplayMemberPath = nameof(IChatProvider.DisplayName) };

		public ModelTypePage()
		{
			Content = _Providers;
		}

		public class ModelImpl : WizardPageController
		{
			readonly AIEngine _Host;
			readonly ModelTypePage _Page;

			public ModelImpl(AIEngine host)
				: this(host, new ModelTypePage())
			{
			}

			ModelImpl(AIEngine host, ModelTypePage page)
				: base(page, "Language Model Type")
			{
				_Host = host;
				_Page = page;
				_Page._Providers.ItemsSource = host.Providers.All;
				_Page._Providers.SelectionChanged += (s, e) =>
				{
					RaiseInputsValidChangedEvent();
					RaiseUpdatePageVisibilityEvent();
				};
				_Page._Providers.SelectedIndex = 0;
			}

			/// <summary>
			/// The provider of the selected kind of service.
			/// </summary>
			public IChatProvider CloudDriver => _Page._Providers.SelectedItem as IChatProvider;

			/// <summary>
			/// The service is reached over an endpoint of its own (its URL or key is asked on the
			/// next page) unless it runs on this machine at a fixed endpoint.
			/// </summary>
			public bool UseCloud
			{
				get
				{
					var flags = CloudDriver?.DriverFlags ?? ChatCompletionServiceDriverFlags.None;
					return (flags & ChatCompletionServiceDriverFlags.NeedsAPIKey) != 0 || (flags & ChatCompletionServiceDriverFlags.FixedEndpoint) == 0;
				}
			}

			/// <summary>
			/// The icon that the models of the chosen service are shown with: the evaluation
			/// models, a service on this machine, one that needs an API key (cloud), or one at an
			/// endpoint of the user's own (network).
			/// </summary>
			public ModelKindIcon ModelTypeHintIcon
			{
				get
				{
					var provider = CloudDriver;
					if (provider == null)
						return ModelKindIcon.Unknown;
					if (provider is IEvaluationProvider)
						return ModelKindIcon.Evaluation;
					if ((provider.DriverFlags & ChatCompletionServiceDriverFlags.CanRunLocally) != 0)
						return ModelKindIcon.Local;
					if ((provider.DriverFlags & ChatCompletionServiceDriverFlags.NeedsAPIKey) != 0)
						return ModelKindIcon.Cloud;
					return ModelKindIcon.Network;
				}
			}

			/// <summary>
			/// A new endpoint of the selected provider, under an ID that no configured endpoint
			/// has (the provider's ID, then with 2, 3, ... after it).
			/// </summary>
			public ChatCompletionClientSetup ComputeSetup()
			{
				var provider = CloudDriver;
				var id = provider.ProviderId;
				for (int i = 2; _Host.ModelStore.Endpoints.GetByKey(id) != null; i++)
					id = provider.ProviderId + i;
				return new ChatCompletionClientSetup { ID = id, ProviderID = provider.ProviderId, DisplayName = provider.DisplayName };
			}

			public override string CheckInputsAndReturnErrorIfAny() => CloudDriver == null ? "Select the type of the language model" : null;

			/// <summary>
			/// The setup is handed on when the user goes to the next page too, as the following
			/// pages start from it.
			/// </summary>
			public override void CommitPage(PageCommitMode commitMode) => base.CommitPage(PageCommitMode.WizardCompleting);
		}
	}
}
