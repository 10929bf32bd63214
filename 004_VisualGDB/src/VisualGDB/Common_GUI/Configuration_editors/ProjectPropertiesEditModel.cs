using System;
using System.ComponentModel;
using System.Linq;
using System.Collections.ObjectModel;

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

		public IOnDemandPropertyPage SelectedPage
		{
			get { return _SelectedPage; }
			set { _SelectedPage = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedPage))); }
		}

		/// <summary>
		/// The configuration the pages show now; the editors inside the properties screen find it
		/// through the screen (IProjectContextProvider).
		/// </summary>
		public ProjectConfiguration GetProjectContext() => currentConfig;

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
			#region Helper types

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
