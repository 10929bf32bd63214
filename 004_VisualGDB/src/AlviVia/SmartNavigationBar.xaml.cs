/*
 * A WPF bar docked above a text editor lets the user pick a scope and one of its leaves, jump to
 * targets, and see which main source file and inclusion stack give the current file its context,
 * plus a parse-timing report. The host fills it through SetScopeList, SetTargetList, SetContext
 * and SetClangFormatFile, and keeps the selection in sync through UpdateActiveScope. Two flags
 * keep those programmatic selection changes from coming back to the host as user events. User
 * actions reach the host through the public events, and a few buttons change project settings
 * directly and reload the project.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.ComponentModel;
using System.Windows.Input;
using GalleRio.GUI;
using System.Runtime.InteropServices;
using MeldeTia.Tools;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Markup;
using GalleRio.CppEngine;
using GalleRio.IntelliSense;
using System.Windows.Controls.Primitives;
using Dravidor.GUI.WPF.Controls.ComboBoxes;

namespace AlviVia
{
	public partial class SmartNavigationBar: UserControl, ISmartNavigationBar, INotifyPropertyChanged
	{
		[DllImport("comctl32.dll")]
		public static extern bool ImageList_Destroy(IntPtr himl);
		public IImageListHolder IconList { get; set; }
		IViewConfiguration _ViewConfiguration;
		List<IScopeItem> _AllScopes;
		/// <summary>
		/// True only while SetScopeList runs, so that selection changes caused by replacing the
		/// combo box items raise no SelectedScopeChanged and don't move focus.
		/// </summary>
		bool _InitializationInProgress;
		/// <summary>
		/// True while UpdateActiveScope sets the selection from code; both selection handlers check
		/// it so a host-driven change is not reported back as a user change.
		/// </summary>
		bool _ScopeUpdateInProgress;
		System.Windows.Controls.Control _HostControl;
		/// <summary>
		/// Starts with a no-op subscriber, so the event always has at least one handler.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = (f, h) =>
		{
		};

		public FormattedCodeQuote[] InclusionStack { get; set; } = new FormattedCodeQuote[0];

		/// <summary>
		/// DataContext is set to the control itself so that its XAML bindings resolve against this
		/// class's properties. The Dock attached property only takes effect when the parent is a
		/// DockPanel.
		/// </summary>
		public SmartNavigationBar(IFontsAndColorsReader service, IImageListHolder imageList, System.Windows.Controls.Control hostControl)
		{
			InitializeComponent();
			DataContext = this;
			_HostControl = hostControl;
			_Service = service;
			IconList = imageList;
			ApplyVisualSettings();
			DockPanel.SetDock(this, Dock.Top);
		}

		/// <summary>
		/// A default (unset) System.Drawing.Color selects the fallback brush; any other colour is
		/// copied channel by channel, alpha included.
		/// </summary>
		public static SolidColorBrush MakeBrush(System.Drawing.Color color, SolidColorBrush defaultBrush) => color == default(System.Drawing.Color) ? defaultBrush : new SolidColorBrush(System.Windows.Media.Color.FromArgb(color.A, color.R, color.G, color.B));

		public IViewConfiguration ViewConfiguration
		{
			get => _ViewConfiguration;
			private set
			{
				_ViewConfiguration = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ViewConfiguration)));
			}
		}
		readonly IFontsAndColorsReader _Service;
		string _FullProjectPath;
		string _ClangFormatFile;

		/// <summary>
		/// Overwrites two brush entries in this control's resource dictionary, falling back to blue
		/// for keywords and brown for string literals.
		/// </summary>
		internal void ApplyVisualSettings()
		{
			var settings = _Service.GetCodeVisualSettings();
			Resources["KeywordColor"] = MakeBrush(settings.Keyword, Brushes.Blue);
			Resources["StringLiteralColor"] = MakeBrush(settings.String, Brushes.Brown);
		}

		void OnPropertyChanged(string prop)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(prop));
		}

		/// <summary>
		/// The list copy is what UpdateActiveScope indexes into, so scope indexes from the host
		/// must follow the order of this sequence. The finally block clears the flag even if
		/// binding throws.
		/// </summary>
		public void SetScopeList(IEnumerable<IScopeItem> scopes, IViewConfiguration cfg)
		{
			try
			{
				_InitializationInProgress = true;
				_AllScopes = scopes.ToList();
				cmbScopes.ItemsSource = scopes.Cast<ILeafItem>();
				OnPropertyChanged("AllScopes");
				ViewConfiguration = cfg;
			}
			finally
			{
				_InitializationInProgress = false;
			}
		}

		public event ScopeChangedEventHandler SelectedScopeChanged;
		public event QuickButtonPressedHandler QuickButtonPressed;
		public event LeafChangedEventHandler SelectedLeafChanged;
		public event GoToLineRequestedHandler GoToLineRequested;
		public event Action ToggleCodeJumpsAnnotations;

		public void Dispose()
		{
			var panel = Parent as Panel;
			if (panel != null)
				panel.Children.Remove(this);
		}

		/// <summary>
		/// Selects scope -1 to clear both boxes. The scope is selected first because its selection
		/// handler loads that scope's leaves into cmbLeaves before a leaf is chosen from them. A
		/// leaf index outside the leaf array clears only the leaf box: scope 2 with leaf 5 and
		/// three leaves selects scope 2 and no leaf. An out-of-range scope index, or a call before
		/// SetScopeList, throws, and the exception is swallowed.
		/// </summary>
		public void UpdateActiveScope(int scope, int leaf)
		{
			try
			{
				_ScopeUpdateInProgress = true;
				if (scope == -1)
				{
					cmbScopes.SelectedItem = null;
					cmbLeaves.SelectedItem = null;
				}
				else
				{
					cmbScopes.SelectedItem = _AllScopes[scope];
					if (leaf < 0 || _AllScopes[scope].Leaves == null || leaf >= _AllScopes[scope].Leaves.Length)
						cmbLeaves.SelectedItem = null;
					else
						cmbLeaves.SelectedItem = _AllScopes[scope].Leaves[leaf];
				}
			}
			catch
			{
			}
			finally
			{
				_ScopeUpdateInProgress = false;
			}
		}

		/// <summary>
		/// Always reloads the leaf list for the new scope. It raises SelectedScopeChanged only for
		/// a user change after the control has loaded. During initialization FocusTextEditor
		/// returns at once, so only UpdateActiveScope keeps focus where it is.
		/// </summary>
		private void cmbScopes_SelectedIndexChanged(object sender, SelectionChangedEventArgs e)
		{
			var scope = cmbScopes.SelectedItem as IScopeItem;
			if (scope != null)
			{
				cmbLeaves.ItemsSource = scope.Leaves;
				if (!_ScopeUpdateInProgress && !_InitializationInProgress && IsLoaded)
					SelectedScopeChanged?.Invoke(this, scope);
			}
			if (!_ScopeUpdateInProgress)
				FocusTextEditor();
		}

		/// <summary>
		/// The leaf index comes from Array.IndexOf on the scope's leaves. A null leaf array is
		/// treated as empty, giving -1.
		/// </summary>
		private void cmbLeaves_SelectedIndexChanged(object sender, SelectionChangedEventArgs e)
		{
			if (_ScopeUpdateInProgress || _InitializationInProgress || !IsLoaded)
				return;
			var scope = cmbScopes.SelectedItem as IScopeItem;
			var leaf = cmbLeaves.SelectedItem as ILeafItem;
			if (scope != null && leaf != null)
				SelectedLeafChanged?.Invoke(this, scope, Array.IndexOf(scope.Leaves ?? new ILeafItem[0], leaf));
			FocusTextEditor();
		}

		/// <summary>
		/// Reads the host's Content property through reflection, expects a Grid, and focuses the
		/// first child whose type name is WpfTextView. A missing property or a non-Grid content
		/// (null after the cast) throws, and the empty catch silently skips focusing.
		/// </summary>
		private void FocusTextEditor()
		{
			try
			{
				if (_HostControl == null || _InitializationInProgress)
					return;

				var g = _HostControl.GetType().GetProperty("Content").GetValue(_HostControl, new object[0]) as System.Windows.Controls.Grid;
				foreach (System.Windows.Controls.Control ctl in g.Children)
				{
					if (ctl.GetType().Name == "WpfTextView")
					{
						ctl.Focus();
						break;
					}
				}
			}
			catch
			{
			}
		}

		public Visibility MasterSourceFileVisibility
		{
			get { return _MasterSourceFile == null ? Visibility.Collapsed : Visibility.Visible; }
		}

		public string MasterSourceFileName
		{
			get
			{
				try
				{
					if (_MasterSourceFile == null)
						return null;
					return Path.GetFileName(_MasterSourceFile);
				}
				catch
				{
					return null;
				}
			}
		}

		public string MasterSourceMessage
		{
			get
			{
				return "Showing in the context of " + _MasterSourceFile;
			}
		}

		Visibility _ClangFormatVisibility = Visibility.Collapsed;
		public Visibility ClangFormatVisibility
		{
			get => _ClangFormatVisibility;
			set
			{
				_ClangFormatVisibility = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ClangFormatVisibility)));
			}
		}

		string _MasterSourceFile;
		/// <summary>
		/// The three derived properties have no setters, so this setter raises change notifications
		/// for all of them along with its own.
		/// </summary>
		public string MasterSourceFullPath
		{
			get { return _MasterSourceFile; }
			set
			{
				_MasterSourceFile = value;
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MasterSourceFullPath)));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MasterSourceFileName)));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MasterSourceFileVisibility)));
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MasterSourceMessage)));
			}
		}
				
		/// <summary>
		/// Sends the selected target, which may be null when the target list is empty.
		/// </summary>
		private void Button_Click(object sender, RoutedEventArgs e)
		{
			QuickButtonPressed?.Invoke(this, QuickButtonType.Go, (ILeafItem)cmbTargets.SelectedItem);
		}

		public void SetTargetList(IEnumerable<ILeafItem> targetItems)
		{
			cmbTargets.ItemsSource = targetItems;
			// Preselects the first target so the Go and lookup buttons have an item to send.
			cmbTargets.SelectedIndex = 0;
		}

		public AnalyzedParseTimingReport TimingReport { get; set; }

		/// <summary>
		/// The format-file button is shown only when a non-empty path is given.
		/// </summary>
		public void SetClangFormatFile(string clangFormatFile)
		{
			_ClangFormatFile = clangFormatFile;
			ClangFormatVisibility = string.IsNullOrEmpty(clangFormatFile) ? Visibility.Collapsed : Visibility.Visible;
		}

		/// <summary>
		/// The master file is shown only when both a main source file and a non-empty inclusion
		/// stack are supplied. The timing blob is turned into display entries; a deserialization
		/// failure, or any later exception, is swallowed and leaves whatever report was built so
		/// far.
		/// </summary>
		public void SetContext(string fullProjectPath, string mainSourceFile, CodeQuote[] inclusionStack, byte[] timingReport)
		{
			_FullProjectPath = fullProjectPath;
			if (string.IsNullOrEmpty(mainSourceFile) || inclusionStack == null || inclusionStack.Length == 0)
			{
				MasterSourceFullPath = null;
			}
			else
			{
				MasterSourceFullPath = mainSourceFile;
				InclusionStack = inclusionStack.Select(q => new FormattedCodeQuote(q)).ToArray();
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(InclusionStack)));
			}

			TimingReport = null;

			try
			{
				if (timingReport != null)
				{
					var report = RawBlockReader.Deserialize<ParseTimingData>(timingReport, 0, RawBlockWriter.SerializeOptions.None);
					TimingReport = new AnalyzedParseTimingReport();

					// A ReuseReason of -1 is the case where precompiled data was used without
					// reparsing.
					if (report.ReuseReason == -1)
						TimingReport.ReparseReason = "Precompiled data was reused";
					else
						TimingReport.ReparseReason = "Reparsed " + report.ReuseReasonText + " due to " + report.ReparseCause;

					// Time spent opening ASTs is summed and subtracted from the main-file entry.
					// With MainSourceFile 3000 and OpenOrReopenAST 1200, the main entry shows 1800
					// msec.
					int precompiledHeaders = 0;
					foreach (var e in report.Entries.EnsureNotNull())
						if (e.Type == ParseTimingData.TimingEntryKind.OpenOrReopenAST)
							precompiledHeaders += e.MsecTaken;

					int minTime = int.MaxValue, maxTime = int.MinValue;
					foreach (var e in report.Entries.EnsureNotNull())
					{
						// Up-to-date checks and AST loads under 100 msec are dropped. The min and
						// max that follow use the unadjusted MsecTaken of the entries that were
						// kept.
						if (e.MsecTaken < 100 && (e.Type == ParseTimingData.TimingEntryKind.CompareFileTimes || e.Type == ParseTimingData.TimingEntryKind.OpenOrReopenAST))
							continue;
						TimingReport.Entries.Add(new AnalyzedParseTimingReport.Entry(e, e.Type == ParseTimingData.TimingEntryKind.MainSourceFile ? precompiledHeaders : 0));
						minTime = Math.Min(minTime, e.MsecTaken);
						maxTime = Math.Max(maxTime, e.MsecTaken);

						if (e.Type == ParseTimingData.TimingEntryKind.AnalysisOfReferences && e.MsecTaken > 1000)
							TimingReport.ReferencesHint = "Enable lightweight reference analysis";
					}
					foreach (var e in TimingReport.Entries)
						e.CalibrateHeight(minTime, maxTime);
					// Dividing TotalTicks by 10000 treats it as 100-ns ticks and gives
					// milliseconds.
					TimingReport.ReportHeader = $"IntelliSense parsed source file in {report.TotalTicks / 10000ul} msec";
					if (precompiledHeaders > 1000)
						TimingReport.PCHHint = "Improve parsing performance by precompiling headers";

					// A report with no kept entries becomes null. The notification below is raised
					// in every case, so bindings also see the cleared value.
					if (TimingReport.Entries.Count == 0)
						TimingReport = null;
				}
			}
			catch
			{
			}

			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TimingReport)));
		}

		/// <summary>
		/// A view model for the timing panel: the hint strings stay null unless their thresholds
		/// were exceeded, and Entries holds one bar per kept timing entry.
		/// </summary>
		public class AnalyzedParseTimingReport
		{
			public string ReparseReason { get; set; }
			public string PCHHint { get; set; }
			public string ReferencesHint { get; set; }
			public string ReportHeader { get; set; }
			public List<Entry> Entries { get; } = new List<Entry>();

			public class Entry
			{
				public string Text { get; private set; }
				public string Time { get; private set; }
				private int _RawTime;
				public Brush ColorCategory { get; private set; }
				public double Height { get; private set; } = Height_16;

				/// <summary>
				/// msecToSubtract is nonzero only for the main-file entry. The sec-or-msec choice
				/// uses the unadjusted MsecTaken while the shown value uses the adjusted time, with
				/// integer division, so 12500 is shown as "12 sec". The colour follows the adjusted
				/// time: below 1000 green, below 10000 yellow, otherwise red.
				/// </summary>
				public Entry(ParseTimingData.TimingEntry entry, int msecToSubtract = 0)
				{
					switch (entry.Type)
					{
						case ParseTimingData.TimingEntryKind.AreUpToDate:
						case ParseTimingData.TimingEntryKind.CompareFileTimes:
							Text = "Checking up-to-date state";
							break;
						case ParseTimingData.TimingEntryKind.CompiledPrecompiledHeader:
							Text = "Precompiling " + entry.EntityFileName;
							break;
						case ParseTimingData.TimingEntryKind.MainSourceFile:
							Text = "Parsing main file";
							break;
						case ParseTimingData.TimingEntryKind.AnalysisOfReferences:
							Text = "Analyzing references";
							break;
						case ParseTimingData.TimingEntryKind.LightweightAnalysisOfReferences:
							Text = "Analyzing references (lightweight)";
							break;
						case ParseTimingData.TimingEntryKind.OpenOrReopenAST:
							Text = "Parsing " + NativePath.GetFileName(entry.EntityFileName);
							break;
						default:
							Text = "???";
							break;
					}
					_RawTime = entry.MsecTaken - msecToSubtract;
					if (entry.MsecTaken > 10000)
						Time = String.Format("{0} sec", _RawTime / 1000);
					else
						Time = String.Format("{0} msec", _RawTime);
						if (_RawTime < 1000)
						ColorCategory = Brushes.Green;
					else if (_RawTime < 10000)
						ColorCategory = Brushes.Yellow;
					else
						ColorCategory = Brushes.Red;
				}

				/// <summary>
				/// Entries under 500 msec get the minimum height of 24. Others scale linearly from
				/// 24 to 48 between minTime and maxTime: with min 1200 and max 3000, a raw time of
				/// 1800 gives pos 0.333 and height 32. When min equals max, pos is 0. The clamp
				/// covers adjusted times that fall below minTime.
				/// </summary>
				public void CalibrateHeight(int minTime, int maxTime)
				{
					if (_RawTime < 500)
					{
						Height = Height_16 * 1.5;
						return;
					}
					var pos = maxTime > minTime ? (double)(_RawTime - minTime) / (maxTime - minTime) : 0d;
					pos = Math.Max(0d, Math.Min(1d, pos));
					Height = Math.Round(Height_16 * 1.5 + Height_16 * 1.5 * pos);
				}
				/// <summary>
				/// The base height unit; every bar measures between 1.5 and 3 times this.
				/// </summary>
				private const double Height_16 = 16d;
			}
		}

		/// <summary>
		/// The clicked row's Grid carries its FormattedCodeQuote as DataContext; the jump goes to
		/// that line at column 0.
		/// </summary>
		private void InclusionStack_MouseDown(object sender, MouseButtonEventArgs e)
		{
			var f = (sender as Grid)?.DataContext as FormattedCodeQuote;
			if (f != null)
				GoToLineRequested?.Invoke(this, f.FullPath, f.Line, 0);
		}

		/// <summary>
		/// Line keeps the zero-based number for navigation, while FileAndLine shows it one-based.
		/// Either the two directive properties are set or OtherText is set, never both.
		/// </summary>
		public class FormattedCodeQuote
		{
			public string FullPath;
			public int Line;

			public FormattedCodeQuote(CodeQuote quote)
			{
				FullPath = quote.FileName;
				Line = quote.LineNumber;

				FileAndLine = String.Format("{0}:{1} ", Path.GetFileName(quote.FileName), quote.LineNumber + 1);
				var m = IncludeRegex.Match(quote.LineContent ?? "");
				if (m.Success)
				{
					DirectiveText = "#include ";
					DirectiveArgument = m.Groups[1].Value;
				}
				else
					OtherText = quote.LineContent ?? "";
			}

			public string FileAndLine { get; set; }
			public string DirectiveText { get; set; }
			public string DirectiveArgument { get; set; }
			public string OtherText { get; set; }

			/// <summary>
			/// Group 1 captures the included name with its delimiters: "#include &lt;stdio.h&gt; //
			/// x" gives "&lt;stdio.h&gt;". Any trailing text goes to group 2, which is not used.
			/// </summary>
			static Regex IncludeRegex = new Regex("#[ \t]*include[ \t]*([\"<][^\"<>]+[\">])(.*)");
		}

		/// <summary>
		/// An empty filter matches every item. Otherwise the match is a case-insensitive substring
		/// test on the leaf text, and an item that isn't an ILeafItem, or has null text, never
		/// matches.
		/// </summary>
		private void DoFilterLeafItem(object sender, SearchableComboBox.FilterItemEventArgs e)
		{
			if (e.Filter.IsNullOrEmpty())
			{
				e.Match = true;
				return;
			}
			e.Match = ((e.Item as ILeafItem)?.Text?.IndexOf(e.Filter, StringComparison.InvariantCultureIgnoreCase) ?? -1) != -1;
		}

		/// <summary>
		/// Opens the project settings writable, fills in a default header name if none is set, and
		/// creates that header beside the project file only when it doesn't exist yet, so an
		/// existing one is kept. The reload and the opening of the header with a full reparse come
		/// after the settings object has been disposed. Any failure is shown to the user.
		/// </summary>
		private void CreatePCH_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var prj = AppHost.ActionRunner.SolutionManager.FindAssociatedVisualGDBProject(_FullProjectPath);
				if (prj == null)
					throw new Exception("Could not find " + _FullProjectPath);
				string pchName, tmp;
				using (var settings = prj.OpenSettings(true))
				{
					pchName = settings.ProjectSettings.CodeSense.ExtraSettings.IntelliSenseOnlyPCH;
					if (pchName.IsNullOrEmpty())
						settings.ProjectSettings.CodeSense.ExtraSettings.IntelliSenseOnlyPCH = pchName = "CodeSensePCH.h";
					tmp = Path.Combine(Path.GetDirectoryName(_FullProjectPath), pchName);
					if (!File.Exists(tmp))
						File.WriteAllText(tmp, "#pragma once\r\n//This file will be automatically precompiled and used by Clang IntelliSense\r\n//as if every source file in your project started with '#include <" + pchName + ">'\r\n//TODO: include commonly used headers here to improve IntelliSense performance\r\n");
				}
				AppHost.ActionRunner.SolutionManager.ReloadProject(_FullProjectPath);
				AppHost.ActionRunner.SolutionManager.ViewOrOpenDocument(tmp, -1, -1, ReparseRequestKind.Full);
			}
			catch (Exception ex)
			{
				Dialogs2.ReportException(ex);
			}
		}

		/// <summary>
		/// Turns the setting on, reloads the project after the settings object is disposed, and
		/// then tells the user how to turn it off again.
		/// </summary>
		private void EnableLightweightReferences_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				var prj = AppHost.ActionRunner.SolutionManager.FindAssociatedVisualGDBProject(_FullProjectPath);
				if (prj == null)
					throw new Exception("Could not find " + _FullProjectPath);

				using (var settings = prj.OpenSettings(true))
					settings.ProjectSettings.CodeSense.ExtraSettings.SupportLightweightReferenceAnalysis = true;
				AppHost.ActionRunner.SolutionManager.ReloadProject(_FullProjectPath);
				Dialogs2.ShowInformation("Lightweight reference analysis mode is now enabled for " + Path.GetFileNameWithoutExtension(_FullProjectPath) + ". You can turn it back off via VisualGDB Project Properties -> IntelliSense Settings", new object[0]);
			}
			catch (Exception ex)
			{
				Dialogs2.ReportException(ex);
			}
		}

		private void EditClangFormatFile_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				// A null or missing path fails this check, so the user gets the message instead of
				// an open attempt.
				if(!File.Exists(_ClangFormatFile))
					throw new IOException(_ClangFormatFile + " does not exist. Reformat the current document to automatically generate the default style.");
				AppHost.ActionRunner.SolutionManager.ViewOrOpenDocument(_ClangFormatFile, -1, -1, ReparseRequestKind.None);
					
			}
			catch (Exception ex)
			{
				Dialogs2.ReportException(ex);
			}
		}

		private void LookupSymbol_Click(object sender, RoutedEventArgs e)
		{
			QuickButtonPressed?.Invoke(this, QuickButtonType.CodeExplorer, (ILeafItem)cmbTargets.SelectedItem);
		}

		private void ToggleAnnotations_Click(object sender, RoutedEventArgs e)
		{
			ToggleCodeJumpsAnnotations?.Invoke();
		}
	}

	/// <summary>
	/// Returning itself from ProvideValue lets XAML use the converter inline without declaring a
	/// resource. Non-bool values pass through unchanged, and ConvertBack reuses Convert because
	/// negation undoes itself.
	/// </summary>
	public class BoolInverter : MarkupExtension, System.Windows.Data.IValueConverter
	{
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			return this;
		}

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is bool)
				return !(bool)value;// using the "!" operator for invert 
			return value;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return Convert(value, targetType, parameter, culture);
		}
	}
}
