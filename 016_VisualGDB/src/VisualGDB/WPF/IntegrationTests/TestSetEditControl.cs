/*
 * Edits a test set in two columns. The left column lists the tests above the record and remove
 * buttons, and the right column shows the selected test's name box above a read-only description
 * of its steps. Assigning TestSet selects the first test and clears IsUnsaved. Selection changes
 * refill the right column through ShowSelectedTest, and the _ShowingTest flag stops that refill
 * from being taken as a rename. A rename changes the loaded test in place and a removal replaces
 * the set's Tests array; both set IsUnsaved. Recording is only signalled to the owner through
 * RecordNewTest.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.Backend.Embedded.IntegrationTests;
using Step = VisualGDB.Backend.Embedded.IntegrationTests.EmbeddedIntegrationTest.TestStep;

namespace VisualGDB.WPF.IntegrationTests
{
	/// <summary>
	/// The editor of a test set file (TestSetEditorPane): the tests of the set, the steps of the
	/// selected one, and the test's name to edit. Renaming or removing a test marks the set unsaved;
	/// "Record new test" asks the pane to record one more test into the file. Code tags are looked
	/// up relative to BaseDir, the test set's directory, and a step whose file is not there says so.
	/// </summary>
	public class TestSetEditControl : UserControl
	{
		readonly ListBox _Tests = new ListBox { Margin = new Thickness(4) };
		readonly ListBox _Steps = new ListBox { Margin = new Thickness(4) };
		readonly TextBox _Name = new TextBox { Margin = new Thickness(4) };
		readonly Button _Remove = new Button { Content = "Remove test", Margin = new Thickness(4) };
		VisualGDBTestSet _TestSet;
		/// <summary>
		/// This is true only while ShowSelectedTest writes _Name.Text, so the TextChanged event
		/// raised by that write neither renames the test nor marks the set unsaved.
		/// </summary>
		bool _ShowingTest;

		/// <summary>
		/// The record button raises this event; this control records nothing itself.
		/// </summary>
		public event EventHandler RecordNewTest;

		public string BaseDir { get; set; }

		/// <summary>
		/// The control sets this on a rename or a removal and clears it only when TestSet is
		/// assigned.
		/// </summary>
		public bool IsUnsaved { get; set; }

		/// <summary>
		/// Setting a (freshly loaded) test set shows it and clears IsUnsaved.
		/// </summary>
		public VisualGDBTestSet TestSet
		{
			get => _TestSet;
			set
			{
				_TestSet = value;
				IsUnsaved = false;
				ShowTests(0);
			}
		}

		public TestSetEditControl()
		{
			var record = new Button { Content = "Record new test...", Margin = new Thickness(4) };
			record.Click += (s, e) => RecordNewTest?.Invoke(this, EventArgs.Empty);
			_Remove.Click += (s, e) => RemoveSelectedTest();
			_Tests.SelectionChanged += (s, e) => ShowSelectedTest();
			_Name.TextChanged += (s, e) => RenameSelectedTest();

			var buttons = new StackPanel { Orientation = Orientation.Horizontal };
			buttons.Children.Add(record);
			buttons.Children.Add(_Remove);

			var left = new DockPanel();
			DockPanel.SetDock(buttons, Dock.Bottom);
			left.Children.Add(buttons);
			left.Children.Add(_Tests);

			var right = new DockPanel();
			DockPanel.SetDock(_Name, Dock.Top);
			right.Children.Add(_Name);
			right.Children.Add(_Steps);

			var grid = new Grid();
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(2, GridUnitType.Star) });
			Grid.SetColumn(right, 1);
			grid.Children.Add(left);
			grid.Children.Add(right);
			Content = grid;

			// Until TestSet is assigned, this shows an empty list with no selection and disables
			// the name box and the remove button.
			ShowTests(0);
		}

		void ShowTests(int selectedIndex)
		{
			// A null set or a null Tests array is shown as a set with no tests.
			var tests = _TestSet?.Tests ?? new VisualGDBTestSet.Test[0];
			_Tests.ItemsSource = tests.Select(t => t?.Name ?? "(unnamed test)").ToArray();
			// The requested index is clamped to the last test. For example, after removing row 3
			// of 4, ShowTests(3) selects row 2 of the 3 that remain; an empty set selects -1.
			_Tests.SelectedIndex = tests.Length == 0 ? -1 : Math.Min(selectedIndex, tests.Length - 1);
			// This is called directly as well, so the right column is refreshed even when setting
			// SelectedIndex raised no SelectionChanged event.
			ShowSelectedTest();
		}

		VisualGDBTestSet.Test SelectedTest
		{
			get
			{
				var tests = _TestSet?.Tests;
				int index = _Tests.SelectedIndex;
				// Returns null when no row is selected or when the row falls outside the Tests
				// array.
				return tests != null && index >= 0 && index < tests.Length ? tests[index] : null;
			}
		}

		void ShowSelectedTest()
		{
			var test = SelectedTest;
			_ShowingTest = true;
			try
			{
				_Name.Text = test?.Name ?? "";
				// With no test selected, both controls are disabled, so renaming and removing act
				// only on a real test.
				_Name.IsEnabled = _Remove.IsEnabled = test != null;
				// Only an EmbeddedIntegrationTest has steps; any other test, or no test, shows an
				// empty step list.
				_Steps.ItemsSource = ((test as EmbeddedIntegrationTest)?.Steps ?? new Step[0]).Select(Describe).ToArray();
			}
			finally
			{
				_ShowingTest = false;
			}
		}

		void RenameSelectedTest()
		{
			var test = SelectedTest;
			// Skips the refill done by ShowSelectedTest and any edit that leaves the name
			// unchanged, so selecting a test alone never marks the set unsaved.
			if (_ShowingTest || test == null || test.Name == _Name.Text)
				return;
			test.Name = _Name.Text;
			IsUnsaved = true;
			int index = _Tests.SelectedIndex;
			// Rebuilds the name list so it shows the new name, then puts back the selection, which
			// replacing ItemsSource can lose.
			_Tests.ItemsSource = _TestSet.Tests.Select(t => t?.Name ?? "(unnamed test)").ToArray();
			_Tests.SelectedIndex = index;
		}

		void RemoveSelectedTest()
		{
			// The index is read before the array changes, so ShowTests can reselect the same
			// position afterwards.
			int index = _Tests.SelectedIndex;
			if (SelectedTest == null)
				return;
			// Removes by position rather than by reference, so only the selected entry goes even
			// if the same test object appears at two positions.
			_TestSet.Tests = _TestSet.Tests.Where((t, i) => i != index).ToArray();
			IsUnsaved = true;
			ShowTests(index);
		}

		string DescribeTag(string relativeFilePath, string tagName)
		{
			string text = $"tag {tagName} in {relativeFilePath}";
			// The file check runs only when both BaseDir and the relative path are known; a
			// missing file still shows the tag, with a note added.
			if (BaseDir != null && relativeFilePath != null && !File.Exists(Path.Combine(BaseDir, relativeFilePath)))
				text += " (file not found)";
			return text;
		}

		string Describe(EmbeddedIntegrationTest.BreakpointRequest request)
		{
			switch (request)
			{
				case EmbeddedIntegrationTest.BreakpointRequest.Function function:
					return "function " + function.Name;
				case EmbeddedIntegrationTest.BreakpointRequest.CodeTag tag:
					return DescribeTag(tag.RelativeFilePath, tag.Name);
				default:
					return "(no location)";
			}
		}

		string Describe(Step step)
		{
			switch (step)
			{
				case Step.CreateBreakpoint create:
					return $"Set breakpoint #{create.BreakpointNumber} at {Describe(create.BreakpointRequest)}";
				case Step.ModifyBreakpoint modify:
					return $"{modify.Action} breakpoint #{modify.BreakpointNumber}";
				case Step.ResumeExecution resume:
					// A null ExpectedBreakpoint means the resume is expected to end in a stop that
					// is not a breakpoint.
					return $"{resume.Type}, then expect " + (resume.ExpectedBreakpoint.HasValue ? $"breakpoint #{resume.ExpectedBreakpoint.Value}" : "a stop that is not a breakpoint");
				case Step.RunGDBCommand command:
					return $"Run \"{command.Command}\"" + (string.IsNullOrEmpty(command.OptionalReplyRegex) ? "" : $", a reply line matching \"{command.OptionalReplyRegex}\"");
				case Step.SetNextStatement next:
					return "Set next statement to " + DescribeTag(next.RelativeFilePath, next.TagName);
				case Step.SetExpressionValue set:
					return $"Set {set.Expression} = {set.Value}";
				case Step.CheckCondition check:
					return "Check " + check.Condition;
				case Step.VerifyLocation location:
					return "Verify call stack: " + string.Join(" < ", location.CallStackFunctions ?? new string[0]);
				case Step.CreateTimeLabel label:
					return $"Time label #{label.LabelNumber}" + (string.IsNullOrEmpty(label.LabelName) ? "" : $" ({label.LabelName})");
				case Step.VerifyTimeLabel verify:
					// LabelNumber -1 means the interval since the stop before the last one, and a
					// bound of 0 is left out. For example, label 2 with MinTicks 100 and MaxTicks
					// 0 reads "Verify cycles since time label #2, at least 100".
					return "Verify cycles since " + (verify.LabelNumber == -1 ? "the stop before the last one" : $"time label #{verify.LabelNumber}") +
						(verify.MinTicks != 0 ? $", at least {verify.MinTicks}" : "") + (verify.MaxTicks != 0 ? $", at most {verify.MaxTicks}" : "");
				default:
					// Any other step type is shown by its class name, and a null step as "(empty
					// step)".
					return step?.GetType().Name ?? "(empty step)";
			}
		}
	}
}
