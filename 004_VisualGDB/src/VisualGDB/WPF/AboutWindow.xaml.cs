using System;
using System.Windows;
using System.Windows.Media;

namespace VisualGDB.WPF
{
	/// <summary>
	/// The About window: product, version, the licence owner and count, the support period and an
	/// optional partner line. AboutWindowPresenter fills the model and handles its buttons.
	/// </summary>
	public partial class AboutWindow : Window
	{
		public ModelImpl Model { get; } = new ModelImpl();

		public AboutWindow()
		{
			InitializeComponent();
		}

		void ChangeKey_Click(object sender, RoutedEventArgs e) => Model.RaiseButtonClicked(AboutWindowCategory.ChangeKey);

		void Extend_Click(object sender, RoutedEventArgs e) => Model.RaiseButtonClicked(AboutWindowCategory.Extend);

		void Unregister_Click(object sender, RoutedEventArgs e) => Model.RaiseButtonClicked(AboutWindowCategory.UnregisterCommunity);

		void Close_Click(object sender, RoutedEventArgs e) => Close();

		void PartnerLink_Click(object sender, RoutedEventArgs e)
		{
			if (!string.IsNullOrEmpty(Model.URL2))
				System.Diagnostics.Process.Start(Model.URL2);
		}

		public class ModelImpl : ObservableBase
		{
			public event Action<AboutWindowCategory> ButtonClicked;

			internal void RaiseButtonClicked(AboutWindowCategory category) => ButtonClicked?.Invoke(category);

			string _ProductName, _VersionString, _Line1, _Line2, _Line3L, _Line3R, _Info, _PartnerLine, _URL2;
			bool _Button1, _Button2, _Button3 = true, _Red, _Extend;
			ImageSource _PartnerLogo;

			public string ProductName { get => _ProductName; set { _ProductName = value; OnPropertyChanged(); } }
			public string VersionString { get => _VersionString; set { _VersionString = value; OnPropertyChanged(); } }
			public string Line1 { get => _Line1; set { _Line1 = value; OnPropertyChanged(); } }
			public string Line2 { get => _Line2; set { _Line2 = value; OnPropertyChanged(); } }
			public string Line3L { get => _Line3L; set { _Line3L = value; OnPropertyChanged(); } }
			public string Line3R { get => _Line3R; set { _Line3R = value; OnPropertyChanged(); } }
			public string Info { get => _Info; set { _Info = value; OnPropertyChanged(); } }
			public string PartnerLine { get => _PartnerLine; set { _PartnerLine = value; OnPropertyChanged(); } }
			public string URL2 { get => _URL2; set { _URL2 = value; OnPropertyChanged(); } }
			public ImageSource PartnerLogo { get => _PartnerLogo; set { _PartnerLogo = value; OnPropertyChanged(); } }

			/// <summary>Change Key is the default button (while a trial runs).</summary>
			public bool Button1 { get => _Button1; set { _Button1 = value; OnPropertyChanged(); } }
			/// <summary>Extend Support is shown (no support, or support expired).</summary>
			public bool Button2 { get => _Button2; set { _Button2 = value; OnPropertyChanged(); } }
			/// <summary>Remove Registration is shown; the presenter hides it while support is active.</summary>
			public bool Button3 { get => _Button3; set { _Button3 = value; OnPropertyChanged(); } }
			/// <summary>The support line is red (support expired).</summary>
			public bool Red { get => _Red; set { _Red = value; OnPropertyChanged(); } }
			/// <summary>Extend Support is the default button (support expired).</summary>
			public bool Extend { get => _Extend; set { _Extend = value; OnPropertyChanged(); } }
		}
	}
}
