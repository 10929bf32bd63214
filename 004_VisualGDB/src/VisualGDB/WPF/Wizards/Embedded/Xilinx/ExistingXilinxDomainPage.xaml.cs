using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.ExternalProjectSubsystems.Embedded.Xilinx.Backend.VitisTypes;

namespace VisualGDB.WPF.Wizards.Embedded.Xilinx
{
	/// <summary>
	/// The page that picks the domain of the platform that a new application or library goes on,
	/// showing the app that the system already has on each domain.
	/// </summary>
	partial class ExistingXilinxDomainPage : UserControl
	{
		public readonly ControllerImpl Controller;

		public ExistingXilinxDomainPage()
		{
			InitializeComponent();
			DataContext = Controller = new ControllerImpl(this);
		}

		/// <summary>
		/// A row of the domain list (the report's fields as properties, which the list binds to).
		/// </summary>
		public class DomainItem
		{
			public DomainProperties Domain { get; set; }
			public string ExistingApp { get; set; }
			public string Name => Domain.Name;
			public string Processor => Domain.Processor;
			public string OS => Domain.OS;
		}

		public class ControllerImpl : WizardPageController
		{
			DomainItem[] _Domains = new DomainItem[0];
			DomainItem _SelectedDomain;
			bool _IsLibrary;

			public ControllerImpl(ExistingXilinxDomainPage page)
				: base(page, "Domain")
			{
			}

			/// <summary>
			/// Lists the domains; existingApps maps a domain to the app that the system has on it.
			/// A new application goes on a domain where the system has no app yet, so such a
			/// domain is selected first (a library can go on any).
			/// </summary>
			public void Initialize(DomainProperties[] domains, Dictionary<string, string> existingApps, bool library)
			{
				_IsLibrary = library;
				string previous = _SelectedDomain?.Domain.Name;
				Domains = domains.Select(d => new DomainItem { Domain = d, ExistingApp = d.Name != null && existingApps != null && existingApps.TryGetValue(d.Name, out var app) ? app : null }).ToArray();
				SelectedDomain = Domains.FirstOrDefault(d => d.Domain.Name == previous)
					?? Domains.FirstOrDefault(d => library || d.ExistingApp == null)
					?? Domains.FirstOrDefault();
			}

			public DomainItem[] Domains
			{
				get => _Domains;
				private set { _Domains = value; OnPropertyChanged(nameof(Domains)); }
			}

			public DomainItem SelectedDomain
			{
				get => _SelectedDomain;
				set { _SelectedDomain = value; OnPropertyChanged(nameof(SelectedDomain)); RaiseInputsValidChangedEvent(); }
			}

			public DomainProperties Domain => SelectedDomain?.Domain;

			public override string CheckInputsAndReturnErrorIfAny()
			{
				if (SelectedDomain == null)
					return "Please select a domain";
				if (!_IsLibrary && SelectedDomain.ExistingApp != null)
					return "The system already has an application (" + SelectedDomain.ExistingApp + ") on " + SelectedDomain.Domain.Name;
				return null;
			}
		}
	}
}
