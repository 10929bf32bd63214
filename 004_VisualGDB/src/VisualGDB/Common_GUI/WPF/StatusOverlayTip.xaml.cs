namespace VisualGDB.Common_GUI.WPF {
	using System.Windows;
	using System.Windows.Controls;

	/// <summary>
	/// Interaction logic for StatusOverlayTip.xaml
	/// </summary>
	public partial class StatusOverlayTip : UserControl {
		/// <summary>
		/// All content and layout come from the XAML.
		/// </summary>
		public StatusOverlayTip() {
			InitializeComponent();
		}
	}
}
