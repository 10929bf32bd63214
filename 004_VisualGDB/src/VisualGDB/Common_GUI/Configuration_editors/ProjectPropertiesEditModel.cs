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
		/// What a page's export asks for beyond the settings it wrote: a new build subsystem
		/// (SubsystemConverter) or a changed toolchain that has to be tested.
		/// </summary>
		class ExportResult
		{
		}

		class EditScope : IDisposable
		{
			public EditScope(ProjectPropertiesEditModel model) { }
			public void Dispose() { }
		}

		class PageHost
		{
		}

		class BuildRunner
		{
		}

		#endregion
	}
}
