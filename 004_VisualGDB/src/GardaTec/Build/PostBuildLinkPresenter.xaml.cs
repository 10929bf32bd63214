/*
 * Shows an array of post-build links and runs a link's action when an element bound to that link
 * is clicked.
 */
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Services;
using ZalmeZa.Building;
using System.Windows;
using System.Windows.Controls;

namespace GardaTec.Build
{
	/// <summary>
	/// Interaction logic for PostBuildLinkPresenter.xaml
	/// </summary>
	public partial class PostBuildLinkPresenter : UserControl
	{
		public PostBuildLinkPresenter()
		{
			InitializeComponent();
		}
		public static readonly StyledProperty<PostBuildLink[]> LinksProperty = PortablePropertyFactory<PostBuildLink[]>.Register<PostBuildLinkPresenter>(nameof(Links));
		public PostBuildLink[] Links { get => LinksProperty.GetValue(this); set => LinksProperty.SetValue(this, value); }

		private void HandlePostBuildLink_Click(object sender, RoutedEventArgs e)
		{
			// Clicks on elements whose DataContext is not a PostBuildLink are ignored.
			if (((sender as FrameworkElement)?.DataContext is PostBuildLink link))
				try
				{
					// Any exception from the link's action is reported through PortableGUIService
					// instead of leaving the click handler.
					link.ClickAction();
				}
				catch (System.Exception ex)
				{
					PortableGUIService.ReportException(this, ex);
				}
		}
	}
}
