/*
 * Presents an UnmappedSourcePathModel in which each button sends an ItemState2 value to
 * Model.RunCommand, and a double-click on a suggested match navigates to it; failures are reported
 * through PortableGUIService.
 */
using Dravidor.GUI.Portable.Controls.Basic;
using Dravidor.GUI.Portable.Services;
using GardaTec.Debugging.FallbackDocuments;
using ZalmeZa.Debugging.FallbackDocuments;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GardaTec.Debugging.FallbackDocuments
{
	/// <summary>
	/// Interaction logic for UnmappedSourcePathModelPresenter.xaml
	/// </summary>
	public partial class UnmappedSourcePathModelPresenter : UserControl
	{
		public UnmappedSourcePathModelPresenter(UnmappedSourcePathModel model)
		{
			this.Model = model;
			InitializeComponent();
		}

		public UnmappedSourcePathModel Model { get; }

		/// <summary>
		/// The ItemState2 value acts as a command code here: Pending for locate manually, Default
		/// for configure mappings, and Complete for show disassembly.
		/// </summary>
		void RunUnmappedCommand(ItemState2 command)
		{
			try
			{
				this.Model.RunCommand(command);
			}
			catch (Exception ex) { PortableGUIService.ReportException(this, ex); }
		}

		private void LocateManually_Click(object sender, RoutedEventArgs e)
		{
			RunUnmappedCommand(ItemState2.Pending);
		}

		private void ConfigureMappings_Click(object sender, RoutedEventArgs e)
		{
			RunUnmappedCommand(ItemState2.Default);
		}

		private void ShowDisassembly_Click(object sender, RoutedEventArgs e)
		{
			RunUnmappedCommand(ItemState2.Complete);
		}

		private void SuggestedMatches_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// A double-click only acts when the ListBox has a SourceMatch selected, and a click on
			// an empty area or with no selection does nothing.
			if (sender is ListBox lb && lb.SelectedItem is SourceMatch ns)
				try { Model.NavigateToSuggestion(ns); }
				catch (Exception ex) { PortableGUIService.ReportException(this, ex); }
		}
	}
}
