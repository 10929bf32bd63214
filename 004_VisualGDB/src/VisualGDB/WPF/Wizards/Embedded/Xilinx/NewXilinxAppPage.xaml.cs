using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Dialogs;

namespace VisualGDB.WPF.Wizards.Embedded.Xilinx
{
	/// <summary>
	/// The page that describes the new application or static library: its name (not one of the
	/// workspace's apps and libraries), the template an application starts from and its language.
	/// </summary>
	partial class NewXilinxAppPage : UserControl
	{
		public readonly ControllerImpl Controller;

		public NewXilinxAppPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		public class ControllerImpl : WizardPageController
		{
			string[] _ExistingNames = new string[0];
			string[] _Templates = new string[0];
			string _AppName, _Template, _Language = "c", _Kind = "Application", _DomainSummary;
			bool _IsLibrary;

			public ControllerImpl(NewXilinxAppPage page)
				: base(page, "Application")
			{
			}

			/// <summary>
			/// Prepares the page for an app (or a library) on the domain: the templates come from
			/// XSCT's repositories (a library has none), existingNames are the names taken and
			/// name (when given) is the suggested one. The hardware file is that of the platform.
			/// </summary>
			public void Initialize(XsctSession session, DomainParameters domain, string hardwareFile, string kind, string[] existingNames, string name, bool library)
			{
				_ExistingNames = existingNames ?? new string[0];
				_IsLibrary = library;
				_Kind = kind;
				Templates = library ? new string[0] : session.GetAppTemplateList();
				Template = library ? null : Template ?? Templates.FirstOrDefault();
				if (AppName == null)
					AppName = name;
				DomainSummary = domain == null ? null : $"Domain: {domain.Name} ({domain.OS} on {domain.Processor})";
				OnPropertyChanged(nameof(NameLabel));
				OnPropertyChanged(nameof(TemplateVisibility));
			}

			public string NameLabel => _Kind + " name:";

			public Visibility TemplateVisibility => _IsLibrary ? Visibility.Collapsed : Visibility.Visible;

			/// <summary>
			/// The values of "app create -lang".
			/// </summary>
			public string[] Languages { get; } = { "c", "c++" };

			public string[] Templates
			{
				get => _Templates;
				private set { _Templates = value; OnPropertyChanged(nameof(Templates)); }
			}

			public string DomainSummary
			{
				get => _DomainSummary;
				private set { _DomainSummary = value; OnPropertyChanged(nameof(DomainSummary)); }
			}

			public string AppName
			{
				get => _AppName;
				set { _AppName = value; OnPropertyChanged(nameof(AppName)); RaiseInputsValidChangedEvent(); }
			}

			public string Template
			{
				get => _Template;
				set { _Template = value; OnPropertyChanged(nameof(Template)); RaiseInputsValidChangedEvent(); }
			}

			public string Language
			{
				get => _Language;
				set { _Language = value; OnPropertyChanged(nameof(Language)); }
			}

			public AppParameters Parameters => new AppParameters { Name = AppName, Template = Template, Language = Language };

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (string.IsNullOrWhiteSpace(AppName))
					return "Please specify the " + _Kind.ToLower() + " name";
				if (_ExistingNames.Contains(AppName))
					return "The workspace already has an application or library called " + AppName;
				if (!_IsLibrary && Template == null)
					return "Please select the application template";
				return null;
			}
		}
	}
}
