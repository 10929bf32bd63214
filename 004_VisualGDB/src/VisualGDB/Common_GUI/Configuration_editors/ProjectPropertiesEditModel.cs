using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using VisualGDB.Common_GUI.WPF.Property_pages;

namespace VisualGDB.Common_GUI.Configuration_editors
{
	partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
	{
		#region Fields

		/// <summary>
		/// The pages in the order the page list gives them; a page holder creates its page on demand.
		/// </summary>
		ObservableCollection<IOnDemandPropertyPage> onDemandPages;
		/// <summary>
		/// The configuration the pages show. Applying a page rebuilds it from the edited settings.
		/// </summary>
		ProjectConfiguration currentConfig;
		BuildRunner buildRunner;
		/// <summary>
		/// The settings being edited and the files they are read from and saved to.
		/// </summary>
		protected ProjectContext2 projectContext2;
		AlternateDebuggerSetup debuggerSetup;
		/// <summary>
		/// The project configuration being edited: its project, configuration name and device.
		/// </summary>
		protected IProjectDescriptor Configuration;
		protected VisualGDB.Interfaces.Plugins.IProjectEditContext projectContext;
		PageHolder currentPageHolder;
		/// <summary>
		/// Set while the open page holds edits that Save has to apply first.
		/// </summary>
		bool isReadOnly;
		/// <summary>
		/// Cleared by editors of projects whose build subsystem cannot be replaced.
		/// </summary>
		protected bool isSubsystemChangeAllowed = true;
		bool _Unsaved;
		IOnDemandPropertyPage _SelectedPage;

		public event PropertyChangedEventHandler PropertyChanged;

		public bool SaveAttempted { get; private set; }

		public bool Unsaved
		{
			get { return _Unsaved; }
			set { _Unsaved = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Unsaved))); }
		}

		/// <summary>
		/// The page shown. Leaving a page that holds edits applies them first (a failure keeps the
		/// page); a page is created, with the settings it edits, when it is first shown.
		/// </summary>
		public IOnDemandPropertyPage SelectedPage
		{
			get { return _SelectedPage; }
			set
			{
				try
				{
					ActivatePage(value);
				}
				catch (OperationCanceledException)
				{
				}
				catch (Exception ex)
				{
					Dialogs2.ReportException(ex);
				}
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedPage)));
			}
		}

		/// <summary>
		/// The pages of the configuration, in their sort order.
		/// </summary>
		public ObservableCollection<IOnDemandPropertyPage> Pages => onDemandPages;

		/// <summary>
		/// The configuration the pages show now; the editors inside the properties screen find it
		/// through the screen (IProjectContextProvider).
		/// </summary>
		public ProjectConfiguration GetProjectContext() => currentConfig;

		#endregion

		#region Construction

		/// <summary>
		/// Reads the settings of the configuration (LookupSettingsFile) and lists its pages, showing
		/// the one of initialPageType (a page descriptor type) when the configuration has it, else the
		/// first. The pages of an alternate debugger setup edit that setup's debugger alone.
		/// </summary>
		public ProjectPropertiesEditModel(IProjectDescriptor configuration, bool isClonedConfiguration, VisualGDB.Interfaces.Plugins.IProjectEditContext context, AlternateDebuggerSetup debuggerSetup, Type initialPageType)
		{
			Configuration = configuration;
			projectContext = context;
			this.debuggerSetup = debuggerSetup;
			projectContext2 = LookupSettingsFile(configuration);

			using (var scope = new EditScope(this))
				UpdatePages(null, scope);

			SelectedPage = onDemandPages.OfType<PageHolder>().FirstOrDefault(p => initialPageType != null && p.Definition?.GetType() == initialPageType) ?? onDemandPages.FirstOrDefault();
			// A cloned configuration has no settings file of its own yet, so its settings are
			// unsaved even before they are edited.
			Unsaved = isClonedConfiguration;
		}

		/// <summary>
		/// The model of a configuration made as a copy of this one, with the same edit context.
		/// </summary>
		protected virtual ProjectPropertiesEditModel CreateModelForClonedConfiguration(IProjectDescriptor descriptor)
		{
			return new ProjectPropertiesEditModel(descriptor, true, projectContext, debuggerSetup, null);
		}

		/// <summary>
		/// What the IDE knows of the configuration that the pages show (its output, linker script and
		/// solution).
		/// </summary>
		protected virtual VisualGDB.Backend.Subsystems.IDELevelProjectInfoForPropertyEditing CollectIDELevelInfo()
		{
			return DebugInfoBuilder.GetPropertyEditingInfo(Configuration?.Target);
		}

		#endregion

		#region Page requests

		/// <summary>
		/// A page asks the window that shows the model to close, keeping the settings, and then to run
		/// the project action it gives.
		/// </summary>
		public event EventHandler<Action> CloseRequested;

		/// <summary>
		/// Makes the change of the project file that a page asks for, in the configuration being
		/// edited; it is not undone when the properties are cancelled.
		/// </summary>
		void ApplyOneWayTransform(OneWayTransform transform)
		{
			var project = new ProjectContext();
			transform.Apply(new TransformContext { Configuration = Configuration.Configuration }, project, new ProjectTransformContext { Project = Configuration });
		}

		#endregion

		#region Public API

		/// <summary>
		/// Builds any optional page not yet created, using the current configuration and the
		/// required features.
		/// </summary>
		public void CreatePages()
		{				
			// OfType skips entries that are not PageHolder, and nulls too.
			foreach (PageHolder model in onDemandPages.OfType<PageHolder>())
				model.CreatePageIfMissing(currentConfig, new SettingsChangedHandler(ProjectQuery), this, PageRoute);
		}

		#endregion
		#region Pages

		/// <summary>
		/// The pages of the configuration, in their sort order: those that its project, build and
		/// debug subsystems add. The build subsystem's pages are left out when VisualGDB does not
		/// build the project itself, and an alternate debugger setup is edited on the debug pages
		/// alone.
		/// </summary>
		static List<PageHolder> CreatePageHolders(ProjectConfiguration configuration, bool supportsBuild, AlternateDebuggerSetup debuggerSetup)
		{
			var result = new List<PageHolder>();
			foreach (SubsystemKind kind in new[] { SubsystemKind.Project, SubsystemKind.Build, SubsystemKind.Debug })
			{
				if (debuggerSetup != null && kind != SubsystemKind.Debug)
					continue;
				if (kind == SubsystemKind.Build && !supportsBuild)
					continue;

				var pages = new PropertyPageList(configuration);
				configuration.GetSubsystem(kind)?.Process(pages);
				foreach (IPropertyPageDescriptor page in pages)
					result.Add(new SubsystemPageHolder(kind, page));
			}

			// List.Sort is not stable; the index keeps pages of one sort order in the order they came.
			return result.Select((p, i) => new { p, i }).OrderBy(x => x.p, Comparer<PageHolder>.Create(PageHolder.CompareSortOrder)).ThenBy(x => x.i).Select(x => x.p).ToList();
		}

		/// <summary>
		/// Shows the page: the edits of the page that is left are applied first (outside of a rebuild
		/// of the pages), which rebuilds the pages, so the page asked for is taken from the same place.
		/// </summary>
		void ActivatePage(IOnDemandPropertyPage page)
		{
			if (editScopeDepth == 0 && isReadOnly && currentPageHolder != null && page != currentPageHolder)
			{
				int index = onDemandPages.IndexOf(page);
				using (var scope = new EditScope(this))
					SaveProjectSettings(currentPageHolder, scope);
				isReadOnly = false;
				if (index >= 0)
					page = onDemandPages[index];
			}

			currentPageHolder = page as PageHolder;
			currentPageHolder?.CreatePageIfMissing(currentConfig, new SettingsChangedHandler(ProjectQuery), this, PageRoute);
			_SelectedPage = page;
		}

		/// <summary>
		/// A page that one of the configuration's subsystems adds. It edits that subsystem's part of
		/// the settings (the project, build or debug settings); what it exports beyond them stays
		/// pending in the configuration (ProjectConfiguration.Settings) until the subsystem applies it
		/// to the project (ProjectConfiguration.EditProject).
		/// </summary>
		class SubsystemPageHolder : PageHolder
		{
			readonly SubsystemKind _Kind;

			public SubsystemPageHolder(SubsystemKind kind, IPropertyPageDescriptor definition)
			{
				_Kind = kind;
				Definition = definition;
			}

			object GetSettings(VisualGDBProjectSettings2 settings)
			{
				switch (_Kind)
				{
					case SubsystemKind.Project:
						return settings.Project;
					case SubsystemKind.Build:
						return settings.Build;
					default:
						return settings.Debug;
				}
			}

			object GetPendingChanges(PathSegments source)
			{
				ReferenceTriple pending = (source as ProjectConfiguration)?.Settings;
				switch (_Kind)
				{
					case SubsystemKind.Project:
						return pending?.First;
					case SubsystemKind.Build:
						return pending?.Second;
					default:
						return pending?.Third;
				}
			}

			void SetPendingChanges(PathSegments source, object changes)
			{
				ReferenceTriple pending = ((ProjectConfiguration)source).Settings;
				switch (_Kind)
				{
					case SubsystemKind.Project:
						pending.First = changes;
						break;
					case SubsystemKind.Build:
						pending.Second = changes;
						break;
					default:
						pending.Third = changes;
						break;
				}
			}

			/// <summary>
			/// A page is filled with the settings (and the changes still pending) when it is made.
			/// </summary>
			public override void CreatePageIfMissing(ProjectConfiguration configuration, SettingsChangedHandler settingsChanged, ProjectPropertiesEditModel model, RouteEntry route)
			{
				if (Page != null)
					return;
				base.CreatePageIfMissing(configuration, settingsChanged, model, route);
				using (new EditScope(model))
					Import(configuration, model.projectContext2.ProjectSettings);
			}

			public override void Import(PathSegments source, VisualGDBProjectSettings2 settings)
			{
				Page?.ImportSettings(GetSettings(settings), GetPendingChanges(source));
			}

			/// <summary>
			/// Null for a page that was never shown (it holds no edits).
			/// </summary>
			public override ExportResult Export(PathSegments source, VisualGDBProjectSettings2 settings)
			{
				if (Page == null)
					return null;

				var ectx = new BuildEventArgs(GetPendingChanges(source));
				Page.ExportSettings(GetSettings(settings), ectx);

				var result = new ExportResult { ToolchainChanged = ectx.ToolchainDependentSettingsInvalidated };
				foreach (object changes in ectx.PendingChanges)
				{
					if (changes is IBuildSubsystemConverter converter)
						result.SubsystemConverter = converter;
					else
						SetPendingChanges(source, changes);
				}
				return result;
			}
		}

		#endregion

		#region Helper types

		/// <summary>
		/// What saving starts beside the settings file: the toolchain test, whose results go to an
		/// output pane of the IDE (opened on first use), and the update of the configuration's
		/// IntelliSense settings from a tested toolchain (read on first use and written back by
		/// SaveIntelliSenseSettings).
		/// </summary>
		class BuildRunner
		{
			readonly IProjectDescriptor _Configuration;
			ILineSink _Output;
			IConfigurationContext _IntelliSenseSettings;

			public BuildRunner(IProjectDescriptor configuration)
			{
				_Configuration = configuration;
			}

			public RunnerState State { get; private set; }

			public ILineSink Output
			{
				get
				{
					if (_Output == null)
					{
						_Output = AppHost.ActionRunner.ActiveSession?.CreateOutputSink(NodeExpansionMode.Expanded, true);
						State = RunnerState.Running;
					}
					return _Output;
				}
			}

			/// <summary>
			/// Null for a configuration that is no make configuration.
			/// </summary>
			public IConfigurationContext IntelliSenseSettings => _IntelliSenseSettings ?? (_IntelliSenseSettings = IConfigurationContext.Load(_Configuration));

			/// <summary>
			/// Ends what the output shows: the message (if any) is its last line; Idle closes it, so
			/// that the next test opens a new one.
			/// </summary>
			public void Complete(string message, RunnerState state)
			{
				if (_Output != null && message != null)
					_Output.WriteMessage(message);
				if (state == RunnerState.Idle)
					_Output?.OnFinished();
				if (state == RunnerState.Idle)
					_Output = null;
				State = state;
			}

			/// <summary>
			/// Writes the IntelliSense settings back once they were read (a tested toolchain updates
			/// them).
			/// </summary>
			public void SaveIntelliSenseSettings(IProjectDescriptor configuration)
			{
				_IntelliSenseSettings?.Save(configuration);
			}
		}

		enum RunnerState
		{
			Idle,
			Running,
		}

		/// <summary>
		/// Hands the requests of a page (IProjectChangeRequester) to the model that shows it.
		/// </summary>
		class PageEventRelay
		{
			public ProjectPropertiesEditModel Owner;

			public void ApplyTransform(object sender, OneWayTransform transform)
			{
				Owner.ApplyOneWayTransform(transform);
			}

			public void CloseAndRun(object sender, Action projectAction)
			{
				Owner.CloseRequested?.Invoke(Owner, projectAction);
			}
		}

		/// <summary>
		/// What a project visitor reports back while the saved settings are migrated.
		/// </summary>
		class MigrationContext : IContextInfo
		{
			public bool IncludeSettingsChanged { get; set; }
		}

		/// <summary>
		/// What saving one page did: whether the toolchain was tested on the way.
		/// </summary>
		struct SaveResult
		{
			public bool ToolchainTested;
		}

		/// <summary>
		/// What a page's export asks for beyond the settings it wrote: a changed toolchain that
		/// has to be tested (the pages mark it through BuildEventArgs).
		/// </summary>
		class ExportResult
		{
			public bool ToolchainChanged;
			/// <summary>
			/// Set when the page replaces the build subsystem: the build settings are converted.
			/// </summary>
			public IBuildSubsystemConverter SubsystemConverter;
		}

		/// <summary>
		/// Opened while the model itself rebuilds or saves pages: the pages' SettingsChanged
		/// raised meanwhile are no user edits, and a page that replaces the selected one becomes
		/// the selected page.
		/// </summary>
		class EditScope : IDisposable
		{
			readonly ProjectPropertiesEditModel _Model;

			public EditScope(ProjectPropertiesEditModel model)
			{
				_Model = model;
				_Model.editScopeDepth++;
			}

			public IDisposable ReplacePage(IOnDemandPropertyPage oldPage, IOnDemandPropertyPage newPage) => new PageReplacement(_Model, oldPage, newPage);

			public void Dispose()
			{
				_Model.editScopeDepth--;
			}

			class PageReplacement : IDisposable
			{
				readonly ProjectPropertiesEditModel _Model;
				readonly IOnDemandPropertyPage _NewPage;
				readonly bool _WasSelected;

				public PageReplacement(ProjectPropertiesEditModel model, IOnDemandPropertyPage oldPage, IOnDemandPropertyPage newPage)
				{
					_Model = model;
					_NewPage = newPage;
					_WasSelected = oldPage != null && model.SelectedPage == oldPage;
				}

				public void Dispose()
				{
					if (_WasSelected)
						_Model.SelectedPage = _NewPage;
				}
			}
		}

		/// <summary>
		/// The frame a page's control is shown in (PropertyPageAutoSizeMode): as it is for a page
		/// that sizes itself, else docked on top inside a scroll viewer.
		/// </summary>
		class PageHost
		{
			public readonly System.Windows.UIElement Control;

			public PageHost(PageHolder holder, System.Windows.UIElement page, VisualGDB.Backend.Subsystems.PropertyPageAutoSizeMode mode)
			{
				if (mode == VisualGDB.Backend.Subsystems.PropertyPageAutoSizeMode.Stretch || holder.HideScrollBars)
				{
					Control = page;
					return;
				}

				var panel = new System.Windows.Controls.DockPanel { LastChildFill = false };
				System.Windows.Controls.DockPanel.SetDock(page, System.Windows.Controls.Dock.Top);
				panel.Children.Add(page);
				Control = new System.Windows.Controls.ScrollViewer
				{
					Content = panel,
					VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
					HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
				};
			}
		}

		#endregion

		/// <summary>
		/// Nonzero while an EditScope is open.
		/// </summary>
		int editScopeDepth;

		/// <summary>
		/// A page reports an edit: the open page now holds changes that Save has to apply, and the
		/// dialog has unsaved changes. Changes raised while the model rebuilds its pages are none.
		/// </summary>
		/// <summary>
		/// Writes the edited settings to the settings file, with the configuration they belong to.
		/// </summary>
		protected virtual void SaveSettingsFile(string fileName)
		{
			VisualGDBProjectSettings2 settings = projectContext2.ProjectSettings;
			UpdateStoredConfigurationName(settings);
			settings.SaveAsOrThrow(fileName, true);
		}

		protected virtual void UpdateStoredConfigurationName(VisualGDBProjectSettings2 settings)
		{
			settings.ConfigurationName = Configuration?.Config.Name;
		}

		void ProjectQuery(object sender, EventArgs e)
		{
			if (editScopeDepth > 0)
				return;
			isReadOnly = true;
			Unsaved = true;
		}
	}
}
