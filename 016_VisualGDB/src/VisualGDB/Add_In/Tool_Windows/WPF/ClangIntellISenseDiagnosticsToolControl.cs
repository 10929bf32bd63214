using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Dravidor.GUI.WPF.Controls.Specialized;
using GalleRio.GUI;
using VisualGDB.VSPackage;

namespace VisualGDB.Add_In.Tool_Windows.WPF
{
	/// <summary>
	/// The C/C++ engine's status console (Tools > Clang IntelliSense Diagnostics Console): the
	/// state of the language service's engine, its memory use and the file it parses, above the
	/// engine's colourised log. It shows the status of the language service that the package made;
	/// the package calls UpdateDataContext on the open console when it makes the service later.
	/// </summary>
	public class ClangIntellISenseDiagnosticsToolControl : UserControl, IToolWindowBase
	{
		/// <summary>
		/// The console that was opened last; null while none is open.
		/// </summary>
		public static ClangIntellISenseDiagnosticsToolControl Instance { get; private set; }

		internal ClangIntellISenseDiagnosticsToolControl(EditorThemeProvider themeProvider)
		{
			var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
			header.Children.Add(BoundText("State", "Engine: {0}"));
			header.Children.Add(BoundText("MemoryUsage", "Memory: {0}"));
			header.Children.Add(BoundText("ActiveTULabel", "{0}"));

			var log = new FastLogTextBox { IsReadOnly = true };
			log.SetBinding(DataContextProperty, new Binding("Log"));
			// The log is shown in the font of the IDE's memory windows when the theme gives one.
			var theme = themeProvider?.LoadMemoryEditorTheme();
			if (theme?.Font != null)
			{
				log.FontFamily = theme.Value.Font.FontFamily;
				if (theme.Value.FontSize > 0)
					log.FontSize = theme.Value.FontSize;
			}

			var panel = new DockPanel();
			DockPanel.SetDock(header, Dock.Top);
			panel.Children.Add(header);
			panel.Children.Add(log);
			Content = panel;

			Instance = this;
			UpdateDataContext();
		}

		static TextBlock BoundText(string property, string format)
		{
			var text = new TextBlock { Margin = new Thickness(0, 0, 12, 0) };
			text.SetBinding(TextBlock.TextProperty, new Binding(property) { StringFormat = format });
			return text;
		}

		/// <summary>
		/// Shows the status of the package's current language service (nothing while there is none).
		/// </summary>
		public void UpdateDataContext()
		{
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(new Action(UpdateDataContext));
				return;
			}
			DataContext = VisualGDBPackageCommon.ProvideActiveInstance(true)?.GetCppLanguageServiceInstance()?.Status;
		}

		public event EventHandler<TitleChangedEventArgs> TitleChanged;

		bool IToolWindowBase.IsEnabled => IsEnabled;

		public void OnToolWindowActivating()
		{
		}

		public void OnWindowDisablingFromArbitraryThread()
		{
		}

		public void OnShownViaMenuCommand()
		{
		}

		/// <summary>
		/// A closed console no longer follows the language service.
		/// </summary>
		public void OnToolWindowClosed()
		{
			if (Instance == this)
				Instance = null;
			DataContext = null;
		}

		public void OnToolWindowVisibilityChanged(bool isVisible)
		{
		}

		public void SetLoadInProgressStatus(bool loadInProgress)
		{
		}
	}
}
