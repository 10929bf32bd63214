/*
 * Builds a popup that lets the user switch between a symbol's quick info and the code-jump
 * searches its starter offers, and shows whichever is current. The constructor lays out one button
 * per plane, a solution-scope checkbox, a Code Explorer button, a filter box and a result list,
 * then shows the starter's initial plane. ShowPlane detaches and cancels the previous search
 * before starting the next, so only one search feeds the view at a time. OnSearchChanged brings
 * that search's notifications onto the UI thread and calls ShowResults, which rebuilds the status
 * text and list from the search's current state. OpenSelected acts on the chosen row, and
 * RequestClosePopup asks the owner to close the popup.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using CppProjectEngine.Interfaces;
using VisualGDB.Backend.CodeSense;
using VisualGDB.Backend.CodeSense.CodeJumps;
using ZalmeZa.Editor.Coordinates;

namespace CppProjectEngine.CodeJumps
{
	/// <summary>
	/// The code jumps popup (CodeJumpsService.PopupFactory): a row of the search planes that the
	/// starter offers (quick info, references, each reference kind), the quick info of the symbol
	/// (its documentation summary) or the running search of the chosen plane: its progress or
	/// message, then the found references (filterable, double-click opens the line) or relations
	/// (click runs the entity). Its size stays within the Bounds of the code jumps settings.
	/// </summary>
	public class CodeJumpPopup : UserControl, ICodeJumpsPopup
	{
		/// <summary>
		/// The constructor always copies the minimums into the control; a maximum of zero or less
		/// is skipped, so that dimension keeps no limit.
		/// </summary>
		public class Bounds
		{
			public int MinWidth, MinHeight, MaxWidth, MaxHeight;
		}

		readonly CodeJumpContext _Context;
		readonly StackPanel _Planes = new StackPanel { Orientation = Orientation.Horizontal };
		readonly TextBlock _Status = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2) };
		readonly TextBox _Filter = new TextBox { Margin = new Thickness(2), Visibility = Visibility.Collapsed };
		readonly ListBox _Results = new ListBox { BorderThickness = new Thickness(0) };
		/// <summary>
		/// The search being shown, or null while quick info is shown or when the starter returned
		/// none; OnSearchChanged compares senders against it to ignore searches that have been
		/// replaced.
		/// </summary>
		ICodeJumpsSearchOperation _Search;

		public event Action<DependencyObject> VisualParentChanged;
		/// <summary>
		/// Raised just before a non-quick-info plane starts its search; never raised for quick
		/// info.
		/// </summary>
		public event Action SearchStarting;
		public event Action RequestClosePopup;

		public CodeJumpPopup(EditorTheme theme, CodeJumpContext context, Bounds bounds)
		{
			_Context = context;
			MinWidth = bounds.MinWidth;
			MinHeight = bounds.MinHeight;
			if (bounds.MaxWidth > 0)
				MaxWidth = bounds.MaxWidth;
			if (bounds.MaxHeight > 0)
				MaxHeight = bounds.MaxHeight;
			if (theme.Font != null)
				FontFamily = theme.Font.FontFamily;
			if (theme.FontSize > 0)
				FontSize = theme.FontSize;

			var starter = context.SearchStarter;
			// Quick info comes first, Distinct drops a repeat of it from AvailablePlanes, and null
			// planes get no button; each button keeps its plane in Tag for the click handler.
			foreach (var plane in new[] { starter.QuickInfoPlane }.Concat(starter.AvailablePlanes ?? new ICodeJumpPlane[0]).Where(p => p != null).Distinct())
			{
				var button = new Button { Content = plane.Name, Margin = new Thickness(2), Padding = new Thickness(4, 0, 4, 0), Tag = plane };
				button.Click += (s, e) => ShowPlane((ICodeJumpPlane)((Button)s).Tag);
				_Planes.Children.Add(button);
			}

			var solutionWide = new CheckBox { Content = "Entire solution", IsChecked = starter.SearchEntireSolution, Margin = new Thickness(6, 2, 2, 2), VerticalAlignment = VerticalAlignment.Center };
			solutionWide.Click += (s, e) =>
			{
				starter.SearchEntireSolution = solutionWide.IsChecked == true;
				// Changing the scope reruns the shown search so its results match the new setting;
				// quick info has no search to rerun.
				if (_Search != null && !_Search.Plane.IsQuickInfo)
					ShowPlane(_Search.Plane);
			};
			var explorer = new Button { Content = "Code Explorer", Margin = new Thickness(2), Padding = new Thickness(4, 0, 4, 0) };
			explorer.Click += (s, e) =>
			{
				starter.GoToCodeExplorer();
				RequestClosePopup?.Invoke();
			};
			var top = new DockPanel();
			DockPanel.SetDock(explorer, Dock.Right);
			DockPanel.SetDock(solutionWide, Dock.Right);
			top.Children.Add(explorer);
			top.Children.Add(solutionWide);
			top.Children.Add(_Planes);

			_Filter.TextChanged += (s, e) =>
			{
				// The filter is stored on the references object and the list is rebuilt from its
				// records, so typing does nothing while no references are shown.
				var refs = _Search?.References;
				if (refs != null)
				{
					refs.Filter = _Filter.Text;
					ShowResults();
				}
			};
			_Results.MouseDoubleClick += (s, e) => OpenSelected();
			_Results.KeyDown += (s, e) =>
			{
				if (e.Key == Key.Enter)
					OpenSelected();
				else if (e.Key == Key.Escape)
					RequestClosePopup?.Invoke();
			};

			var layout = new DockPanel();
			DockPanel.SetDock(top, Dock.Top);
			DockPanel.SetDock(_Status, Dock.Top);
			DockPanel.SetDock(_Filter, Dock.Top);
			layout.Children.Add(top);
			layout.Children.Add(_Status);
			layout.Children.Add(_Filter);
			layout.Children.Add(_Results);
			Content = layout;

			// chosen is false here, so opening the popup does not report the initial plane to the
			// starter as a user choice.
			ShowPlane(starter.InitialPlane ?? starter.QuickInfoPlane, false);
		}

		protected override void OnVisualParentChanged(DependencyObject oldParent)
		{
			base.OnVisualParentChanged(oldParent);
			VisualParentChanged?.Invoke(VisualParent);
		}

		/// <summary>
		/// chosen: the user picked the plane (choosing quick info is then passed on to the starter,
		/// which makes later popups open on it again); the initial plane is only shown.
		/// </summary>
		void ShowPlane(ICodeJumpPlane plane, bool chosen = true)
		{
			if (_Search != null)
			{
				// Unsubscribing first stops late notifications from the old search redrawing over
				// the new plane; an already completed search is not cancelled.
				_Search.PropertyChanged -= OnSearchChanged;
				if (!_Search.SearchCompleted)
					_Search.Cancel();
			}

			_Search = null;
			_Results.ItemsSource = null;
			_Filter.Visibility = Visibility.Collapsed;
			// A null plane is shown as quick info. With no long label, a short label "foo" and a
			// URL "u", the status becomes "foo\nu"; with no labels, it is just "u", without a
			// leading newline.
			if (plane == null || plane.IsQuickInfo)
			{
				if (chosen)
					_Context.SearchStarter.StartSearch(plane);
				var doc = _Context.DocumentationSummary;
				_Status.Text = doc.LongLabel ?? doc.ShortLabel ?? "";
				if (doc.URL != null)
					_Status.Text += (_Status.Text == "" ? "" : "\n") + doc.URL;
				return;
			}

			SearchStarting?.Invoke();
			_Search = _Context.SearchStarter.StartSearch(plane);
			// With no search returned, nothing is subscribed and the result list stays empty.
			if (_Search == null)
				return;
			_Search.PropertyChanged += OnSearchChanged;
			ShowResults();
		}

		void OnSearchChanged(object sender, PropertyChangedEventArgs e)
		{
			// Notifications may arrive on another thread: the call is reposted to the dispatcher
			// and checked again there.
			if (!Dispatcher.CheckAccess())
				Dispatcher.BeginInvoke(new Action(() => OnSearchChanged(sender, e)));
			else if (sender == _Search)
				ShowResults();
		}

		/// <summary>
		/// The message wins over the progress, and the results show once neither is there (as the
		/// search operation hands them out).
		/// </summary>
		void ShowResults()
		{
			var search = _Search;
			if (search == null)
				return;
			if (search.Message != null)
				_Status.Text = search.Message.Exception?.Message ?? search.Message.ToString();
			else if (search.Progress != null)
				_Status.Text = search.Progress.PrimaryText + (string.IsNullOrEmpty(search.Progress.SecondaryText) ? "" : "\n" + search.Progress.SecondaryText);
			else if (search.References != null)
			{
				_Status.Text = search.References.Summary ?? "";
				_Filter.Visibility = Visibility.Visible;
				// Reference rows are indented four spaces under their file rows; a row's text
				// joins its blocks' text, and the record in Tag is what OpenSelected acts on.
				_Results.ItemsSource = search.References.LinearRecords.Select(r => new ListBoxItem { Content = (r is FoundReferences.ReferenceRecord ? "    " : "") + string.Concat(r.Blocks.Select(b => b.Text)), Tag = r }).ToArray();
			}
			else if (search.Relations != null)
			{
				var rel = search.Relations;
				_Status.Text = rel.Summary ?? "";
				// Left entities are listed before right ones, marked with a left and a right
				// arrow.
				var left = (rel.Left ?? new FoundRelations.Entity[0]).Select(en => new ListBoxItem { Content = "\u2190 " + en.LongUserFriendlyName, Tag = en });
				var right = (rel.Right ?? new FoundRelations.Entity[0]).Select(en => new ListBoxItem { Content = "\u2192 " + en.LongUserFriendlyName, Tag = en });
				_Results.ItemsSource = left.Concat(right).ToArray();
			}
		}

		void OpenSelected()
		{
			var tag = (_Results.SelectedItem as ListBoxItem)?.Tag;
			if (tag is IClickableEntity entity)
			{
				entity.HandleClick();
				RequestClosePopup?.Invoke();
			}
			else if (tag is FoundReferences.FileRecord file)
			{
				file.IsExpanded = !file.IsExpanded;
				ShowResults();
			}
			else if (tag is FoundReferences.ReferenceRecord reference && _Search is CodeJumpsService.CodeJumpsSearch search)
			{
				search.Document.GoToSource(reference.File.FilePath, SourceRange.MakeSingleLine(reference.LineNumber, 0, 0));
				RequestClosePopup?.Invoke();
			}
		}
	}
}
