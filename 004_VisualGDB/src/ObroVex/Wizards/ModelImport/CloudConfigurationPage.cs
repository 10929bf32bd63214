using System.Windows.Controls;
using CommonAIClients;
using Dravidor.GUI.Portable.Dialogs;
using ObroVex.Engine;
using ObroVex.Interfaces;

namespace ObroVex.Wizards.ModelImport
{
	/// <summary>
	/// The page of the model import wizard where the endpoint of a service is given: its URL (the
	/// service's default one to start with), the API key and whether replies are streamed.
	/// </summary>
	public class CloudConfigurationPage : UserControl
	{
		readonly TextBox _URL = new TextBox();
		readonly TextBox _APIKey = new TextBox();
		readonly CheckBox _Streaming = new CheckBox { Content = "Stream the replies", IsChecked = true };

		public CloudConfigurationPage()
		{
			var panel = new StackPanel();
			panel.Children.Add(new Label { Content = "Endpoint URL:" });
			panel.Children.Add(_URL);
			panel.Children.Add(new Label { Content = "API key:" });
			panel.Children.Add(_APIKey);
			panel.Children.Add(_Streaming);
			Content = panel;
		}

		public class ModelImpl : WizardPageController
		{
			readonly CloudConfigurationPage _Page;
			ChatCompletionClientSetup _Setup;
			IChatProvider _Driver;

			public ModelImpl(AIEngine host)
				: this(new CloudConfigurationPage())
			{
			}

			ModelImpl(CloudConfigurationPage page)
				: base(page, "Endpoint")
			{
				_Page = page;
				_Page._URL.TextChanged += (s, e) => RaiseInputsValidChangedEvent();
				_Page._APIKey.TextChanged += (s, e) => RaiseInputsValidChangedEvent();
			}

			public void Configure(ChatCompletionClientSetup setup, IChatProvider driver)
			{
				_Setup = setup;
				_Driver = driver;
				_Page._URL.Text = setup.Parameters.URL ?? (driver as ProfileChatProvider)?.Profile.Summary.DefaultEndpoint ?? "";
				_Page._APIKey.Text = setup.Parameters.APIKey ?? "";
				RaiseInputsValidChangedEvent();
			}

			/// <summary>
			/// The setup of the type page with the endpoint given here.
			/// </summary>
			public ChatCompletionClientSetup GetUpdatedSetup()
			{
				return new ChatCompletionClientSetup
				{
					ID = _Setup.ID,
					ProviderID = _Setup.ProviderID,
					DisplayName = _Setup.DisplayName,
					Parameters = new ChatCompletionServiceParameters
					{
						URL = string.IsNullOrWhiteSpace(_Page._URL.Text) ? null : _Page._URL.Text.Trim(),
						APIKey = string.IsNullOrEmpty(_Page._APIKey.Text) ? null : _Page._APIKey.Text,
						UseStreamingMode = _Page._Streaming.IsChecked == true,
					},
				};
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (_Driver == null)
					return null;
				if ((_Driver.DriverFlags & ChatCompletionServiceDriverFlags.FixedEndpoint) == 0 && string.IsNullOrWhiteSpace(_Page._URL.Text))
					return "Enter the URL of the endpoint";
				if ((_Driver.DriverFlags & ChatCompletionServiceDriverFlags.NeedsAPIKey) != 0 && string.IsNullOrEmpty(_Page._APIKey.Text))
					return "Enter the API key";
				return null;
			}

			/// <summary>
			/// The updated setup is handed on when the user goes to the next page too.
			/// </summary>
			public override void CommitPage(PageCommitMode commitMode) => base.CommitPage(PageCommitMode.WizardCompleting);
		}
	}
}
