/*
 * The page asks what kind of embedded project to make (executable, static library or unit test
 * with a framework), which language standard to use and whether to produce .bin and .hex files.
 * ModelImpl holds all of these choices. Its constructor seeds them from the wizard preferences,
 * and CommitPage writes them back. The page's controls are bound to the model's properties through
 * DataContext. The wizard learns that validity may have changed whenever the project type or the
 * test framework changes, and CheckInputsAndReturnErrorIfAny then reports the result.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using Dravidor.GUI.Portable.Dialogs;
using VisualGDB.TestEngine;
using VisualGDB.Wizard.Portable.Embedded;
using VisualGDB.Wizard.Windows;

namespace VisualGDB.Wizard.Portable.CMake.GUI
{
	/// <summary>
	/// The first page of the portable embedded wizard: what kind of project to make (an
	/// executable, a static library or a unit test project with its test framework), the language
	/// standard and the extra output formats. The choices are remembered in the wizard's
	/// preferences for the next run.
	/// </summary>
	public class PortableProjectTypePage : UserControl
	{
		/// <summary>
		/// The model makes its page from its base constructor, before its own fields are set, so
		/// the controls are made once the page is shown.
		/// </summary>
		PortableProjectTypePage(ModelImpl model)
		{
			DataContext = model;
			Loaded += (s, e) =>
			{
				// WPF can raise Loaded more than once, for example when the page is re-added to
				// the visual tree, so the controls are built only on the first load.
				if (Content == null)
					CreateControls(model);
			};
		}

		void CreateControls(ModelImpl model)
		{
			var panel = new StackPanel { Margin = new Thickness(10) };

			// The buttons appear in this fixed order, and the unit test button is left out when
			// the model does not allow unit tests.
			foreach (var kind in new[] { ProjectTypeKind.NewProjectType.Executable, ProjectTypeKind.NewProjectType.StaticLibrary, ProjectTypeKind.NewProjectType.UnitTest })
			{
				if (kind == ProjectTypeKind.NewProjectType.UnitTest && !model.AllowUnitTests)
					continue;
				// Sharing one GroupName makes the buttons mutually exclusive, and the initial
				// check comes straight from the model.
				var button = new RadioButton { Content = TypeCaption(kind), GroupName = "ProjectType", Margin = new Thickness(0, 2, 0, 2), IsChecked = model.NewProjectType == kind };
				// Checked fires only when a button becomes checked, so the model always receives
				// the newly chosen kind and never the one being unchecked.
				button.Checked += (s, e) => model.NewProjectType = kind;
				panel.Children.Add(button);
			}

			var frameworks = new ComboBox { Margin = new Thickness(20, 2, 0, 8), MinWidth = 250, HorizontalAlignment = HorizontalAlignment.Left };
			frameworks.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ModelImpl.TestFrameworks)));
			frameworks.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(ModelImpl.SelectedTestFramework)) { Mode = BindingMode.TwoWay });
			// The combo is enabled only while the project type is UnitTest. This works because the
			// NewProjectType setter also raises the change notification for IsUnitTest.
			frameworks.SetBinding(IsEnabledProperty, new Binding(nameof(ModelImpl.IsUnitTest)));
			// The combo is built and bound even when unit tests are not allowed, but it is only
			// placed on the page when they are.
			if (model.AllowUnitTests)
				panel.Children.Add(frameworks);

			panel.Children.Add(new TextBlock { Text = "Language standard:", Margin = new Thickness(0, 8, 0, 2) });
			var standards = new ComboBox { MinWidth = 250, HorizontalAlignment = HorizontalAlignment.Left };
			standards.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(ModelImpl.LanguageStandards)));
			// When no standard matched the remembered name, SelectedStandard is null and the combo
			// starts with nothing selected.
			standards.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(ModelImpl.SelectedStandard)) { Mode = BindingMode.TwoWay });
			panel.Children.Add(standards);

			var bin = new CheckBox { Content = "Generate a .bin file", Margin = new Thickness(0, 8, 0, 2) };
			bin.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(ModelImpl.GenerateBin)) { Mode = BindingMode.TwoWay });
			panel.Children.Add(bin);
			var hex = new CheckBox { Content = "Generate an Intel HEX file", Margin = new Thickness(0, 2, 0, 2) };
			hex.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(nameof(ModelImpl.GenerateHex)) { Mode = BindingMode.TwoWay });
			panel.Children.Add(hex);

			Content = panel;
		}

		static string TypeCaption(ProjectTypeKind.NewProjectType kind)
		{
			switch (kind)
			{
				case ProjectTypeKind.NewProjectType.StaticLibrary:
					return "Static library";
				case ProjectTypeKind.NewProjectType.UnitTest:
					return "Unit test project";
				// Executable and any other value all get the executable caption.
				default:
					return "Executable";
			}
		}

		/// <summary>
		/// An installed test framework as the page offers it.
		/// </summary>
		public class TestFrameworkOption
		{
			public readonly TestFrameworkDefinition Definition;
			public readonly string Directory;

			public TestFrameworkOption(TestFrameworkDefinition definition, string directory)
			{
				Definition = definition;
				Directory = directory;
			}

			/// <summary>
			/// The framework's own sources include C++ files, so a project that uses it must be C++.
			/// </summary>
			public bool CPPOnly
			{
				get
				{
					// Either the Common or the Embedded part of the definition may be absent; an
					// empty array stands in for it, so the union is never null.
					var sources = (Definition.Common?.AdditionalSourceFiles ?? new string[0]).Concat(Definition.Embedded?.AdditionalSourceFiles ?? new string[0]);
					// The extension is compared in lower case, so a file named gtest-all.CC gives
					// ".cc" and marks the framework as C++ only.
					return sources.Any(f => Path.GetExtension(f).ToLower() is string ext && (ext == ".cpp" || ext == ".cc" || ext == ".cxx"));
				}
			}

			/// <summary>
			/// When the definition has no Name, its ID is shown instead.
			/// </summary>
			public override string ToString() => Definition.Name ?? Definition.ID;
		}

		public class ModelImpl : WizardPageController
		{
			readonly IWritableValueSource<ToolchainAwareWizardPreferences> _Preferences;
			ProjectTypeKind.NewProjectType _NewProjectType;
			CLanguageStandard _SelectedStandard;
			bool _GenerateBin, _GenerateHex;
			TestFrameworkOption _SelectedTestFramework;

			/// <summary>
			/// allowUnitTests: whether the page offers unit test projects (with the installed test
			/// frameworks).
			/// </summary>
			public ModelImpl(IWritableValueSource<ToolchainAwareWizardPreferences> preferences, bool allowUnitTests)
				: base("Project Type")
			{
				_Preferences = preferences;
				AllowUnitTests = allowUnitTests;
				// When no standards are known, an empty list is used, so the combo and the name
				// lookup below still work.
				LanguageStandards = KnownDataFiles.LanguageStandards.Value ?? new CLanguageStandard[0];
				// When unit tests are not allowed the list is empty, and the framework selection
				// then stays null.
				TestFrameworks = allowUnitTests ? AppHost.InstalledTestFrameworks().Select(kv => new TestFrameworkOption(kv.Key, kv.Value)).ToArray() : new TestFrameworkOption[0];

				// The page starts with what the last run chose.
				var prefs = preferences?.Current;
				if (prefs != null)
				{
					// A remembered UnitTest type is replaced by Executable when unit tests are not
					// allowed, because no radio button would show it.
					_NewProjectType = (prefs.ProjectType == ProjectTypeKind.NewProjectType.UnitTest && !allowUnitTests) ? ProjectTypeKind.NewProjectType.Executable : prefs.ProjectType;
					// A standard name that is no longer listed leaves the selection null.
					_SelectedStandard = LanguageStandards.FirstOrDefault(s => s.Name == prefs.LanguageStandard);
					_GenerateBin = prefs.GenerateBin;
					_GenerateHex = prefs.GenerateHex;
					_SelectedTestFramework = TestFrameworks.FirstOrDefault(f => f.Definition.ID == prefs.TestFrameworkID);
				}
				else
					_GenerateBin = true;
				// When nothing was remembered, or the remembered ID is no longer installed, the
				// first framework is chosen. It stays null when the list is empty.
				if (_SelectedTestFramework == null)
					_SelectedTestFramework = TestFrameworks.FirstOrDefault();
			}

			protected override UIElement CreateControl() => new PortableProjectTypePage(this);

			public bool AllowUnitTests { get; }
			public CLanguageStandard[] LanguageStandards { get; }
			public TestFrameworkOption[] TestFrameworks { get; }

			public ProjectTypeKind.NewProjectType NewProjectType
			{
				get => _NewProjectType;
				set
				{
					_NewProjectType = value;
					OnPropertyChanged(nameof(NewProjectType));
					OnPropertyChanged(nameof(IsUnitTest));
					// Validity depends on IsUnitTest, so the wizard is told to re-check the
					// inputs.
					RaiseInputsValidChangedEvent();
				}
			}

			public bool IsUnitTest => _NewProjectType == ProjectTypeKind.NewProjectType.UnitTest;

			/// <summary>
			/// Null: the toolchain's default standard.
			/// </summary>
			public CLanguageStandard SelectedStandard
			{
				get => _SelectedStandard;
				set { _SelectedStandard = value; OnPropertyChanged(nameof(SelectedStandard)); }
			}

			public bool GenerateBin
			{
				get => _GenerateBin;
				set { _GenerateBin = value; OnPropertyChanged(nameof(GenerateBin)); }
			}

			public bool GenerateHex
			{
				get => _GenerateHex;
				set { _GenerateHex = value; OnPropertyChanged(nameof(GenerateHex)); }
			}

			public TestFrameworkOption SelectedTestFramework
			{
				get => _SelectedTestFramework;
				set { _SelectedTestFramework = value; OnPropertyChanged(nameof(SelectedTestFramework)); RaiseInputsValidChangedEvent(); }
			}

			public override string CheckInputsAndReturnErrorIfAny()
			{
				// For example, choosing Unit test project with no frameworks installed leaves the
				// selection null and blocks the page with this message.
				if (IsUnitTest && _SelectedTestFramework == null)
					return "Please select a test framework. If none is listed, install one first.";
				return null;
			}

			/// <summary>
			/// Leaving the page stores its choices for the next run.
			/// </summary>
			public override void CommitPage(PageCommitMode commitMode)
			{
				base.CommitPage(commitMode);
				var prefs = _Preferences?.Fetch();
				// Without a preferences source, or when it yields nothing, the choices are not
				// stored.
				if (prefs == null)
					return;
				prefs.ProjectType = _NewProjectType;
				prefs.LanguageStandard = _SelectedStandard?.Name;
				prefs.GenerateBin = _GenerateBin;
				prefs.GenerateHex = _GenerateHex;
				// When no framework is selected, the ID stored by an earlier run is kept.
				if (_SelectedTestFramework != null)
					prefs.TestFrameworkID = _SelectedTestFramework.Definition.ID;
			}
		}
	}
}
