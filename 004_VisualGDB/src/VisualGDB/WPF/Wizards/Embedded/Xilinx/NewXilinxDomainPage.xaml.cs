using System.Linq;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisTypes;

namespace VisualGDB.WPF.Wizards.Embedded.Xilinx
{
	/// <summary>
	/// The page that describes a new domain: its name (not one of the platform's domains), the
	/// processor of the hardware description that it runs on, its operating system and
	/// architecture.
	/// </summary>
	partial class NewXilinxDomainPage : UserControl
	{
		public readonly ControllerImpl Controller;

		public NewXilinxDomainPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		public class ControllerImpl : WizardPageController
		{
			string[] _ExistingDomains = new string[0];
			string[] _Processors = new string[0], _OperatingSystems = new string[0];
			string _DomainName, _Processor, _OS, _Architecture = "";

			public ControllerImpl(NewXilinxDomainPage page)
				: base(page, "Domain")
			{
			}

			/// <summary>
			/// Reads the processors of the hardware description and the operating systems that
			/// XSCT knows; existingDomains (null for a new platform) are the names taken.
			/// </summary>
			public void Initialize(XsctSession session, string hardwareFile, DomainProperties[] existingDomains)
			{
				_ExistingDomains = (existingDomains ?? new DomainProperties[0]).Select(d => d.Name).ToArray();
				Processors = session.GetProcessors(hardwareFile);
				OperatingSystems = session.GetOSList();
				Processor = Processor ?? Processors.FirstOrDefault();
				OS = OS ?? OperatingSystems.FirstOrDefault();
			}

			public string[] Processors
			{
				get => _Processors;
				private set { _Processors = value; OnPropertyChanged(nameof(Processors)); }
			}

			public string[] OperatingSystems
			{
				get => _OperatingSystems;
				private set { _OperatingSystems = value; OnPropertyChanged(nameof(OperatingSystems)); }
			}

			/// <summary>
			/// The values of "domain create -arch"; the empty one leaves the option out.
			/// </summary>
			public string[] Architectures { get; } = { "", "32-bit", "64-bit" };

			public string DomainName
			{
				get => _DomainName;
				set { _DomainName = value; OnPropertyChanged(nameof(DomainName)); RaiseInputsValidChangedEvent(); }
			}

			public string Processor
			{
				get => _Processor;
				set { _Processor = value; OnPropertyChanged(nameof(Processor)); RaiseInputsValidChangedEvent(); }
			}

			public string OS
			{
				get => _OS;
				set { _OS = value; OnPropertyChanged(nameof(OS)); RaiseInputsValidChangedEvent(); }
			}

			public string Architecture
			{
				get => _Architecture;
				set { _Architecture = value; OnPropertyChanged(nameof(Architecture)); }
			}

			public DomainParameters DomainParameters => new DomainParameters { Name = DomainName, Processor = Processor, OS = OS, Architecture = Architecture };

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (string.IsNullOrWhiteSpace(DomainName))
					return "Please specify the domain name";
				if (_ExistingDomains.Contains(DomainName))
					return "The platform already has a domain called " + DomainName;
				if (Processor == null)
					return "Please select the processor";
				if (OS == null)
					return "Please select the operating system";
				return null;
			}
		}
	}
}
