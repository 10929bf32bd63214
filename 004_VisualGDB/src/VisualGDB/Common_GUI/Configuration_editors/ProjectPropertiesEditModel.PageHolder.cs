/*
 * Keeps the model's list of property pages in step with the current project configuration, and
 * reuses a live page control when the rebuilt page is equivalent to the old one. UpdatePages
 * builds a fresh set of holders and pairs each one with the old holder at the same index. It moves
 * page state across, swaps the new holder into the observable collection inside the edit scope,
 * and trims any leftover entries. PageHolder creates its page on demand through its descriptor and
 * wires up the page's events. It disposes the page unless a newer holder has taken it over.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VisualGDB;
using System.ComponentModel;
using System.Collections.ObjectModel;
using VisualGDB.Common_GUI;
using VisualGDB.Backend;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using VisualGDBExtensibility;
using System.Windows.Interop;
using VisualGDB.Common_GUI.WPF.Property_pages;

namespace VisualGDB.Common_GUI.Configuration_editors
{
	partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
	{
		protected struct ProjectContext2
		{
			public VisualGDBProjectSettings2 ProjectSettings;
			public string fallbackFileName, defaultFileName;
			public bool isNewProject, isReadOnly;
			/// <summary>
			/// Resolves in order: the settings' saved file name, then fallbackFileName, then
			/// defaultFileName. Null settings go straight to the fallback.
			/// </summary>
			public string FileName { get { return ProjectSettings?.SavedFileName ?? fallbackFileName ?? defaultFileName; } }
		}

		/// <summary>
		/// A null configuration is replaced by one built from the stored project settings, with the
		/// current config passed in.
		/// </summary>
		private void UpdatePages(ProjectConfiguration configuration, EditScope scope)
		{
			if (onDemandPages == null)
				onDemandPages = new ObservableCollection<IOnDemandPropertyPage>();
			if (buildRunner == null)
				buildRunner = new BuildRunner(Configuration);
			if (configuration == null)
				configuration = new ProjectConfiguration(projectContext2.ProjectSettings, currentConfig, CollectIDELevelInfo(), false, null, ContextFlags.Default, debuggerSetup);

			currentConfig = configuration;
			// Stays true when there is no build subsystem, so the pages are then created as if
			// building is supported.
			bool subsystemOption = true;
			BuildSubsystemBase buildSubsystem = currentConfig.GetSubsystem<BuildSubsystemBase>(false);
			if (buildSubsystem != null)
				subsystemOption = buildSubsystem.SupportsBuild;

			List<PageHolder> pages = CreatePageHolders(currentConfig, subsystemOption, debuggerSetup);
			for (int i = 0; i < pages.Count; i++)
			{
				PageHolder page = pages[i];
				// An index past the old count has nothing to reuse, so the new holder is simply
				// appended.
				if (onDemandPages.Count <= i)
				{
					onDemandPages.Add(page);
					continue;
				}

				PageHolder oldPage = onDemandPages[i] as PageHolder;
				// The using disposes the old holder after the transfer. A successful transfer has
				// already cleared its Page, so only a page that was not reused gets disposed.
				using (oldPage)
					page.TransferStateFrom(oldPage, currentConfig, PageRoute);

				using (scope.ReplacePage(oldPage, page))
					onDemandPages[i] = page;
			}

			// For example, with 5 old pages and 3 new ones, the last two entries are removed.
			while (onDemandPages.Count > pages.Count)
				onDemandPages.RemoveAt(onDemandPages.Count - 1);
		}

		#region IDisposable Members

		public void Dispose()
		{
			if (onDemandPages == null)
				return;

			// Takes a snapshot and swaps in an empty collection first, so disposal works only on
			// the copied holders.
			IOnDemandPropertyPage[] pages = onDemandPages.ToArray();
			onDemandPages = new ObservableCollection<IOnDemandPropertyPage>();
			foreach (var p in pages)
				(p as PageHolder)?.Dispose();
		}

		#endregion

		private RouteEntry PageRoute => new RouteEntry { Destination = Configuration, Source = Configuration.Target };

		private abstract partial class PageHolder : IDisposable, IOnDemandPropertyPage, INotifyPropertyChanged
		{
			public IPropertyPageDescriptor Definition;
			protected IComponentHost2 Page;
			private PageHost host;
			private bool hideScrollBars;
			private string caption;
			private PropertyChangedEventHandler propertyChanged;

			public event PropertyChangedEventHandler PropertyChanged
			{
				add { propertyChanged += value; }
				remove { propertyChanged -= value; }
			}

			public abstract void Import(PathSegments source, VisualGDBProjectSettings2 settings);
			public abstract ExportResult Export(PathSegments source, VisualGDBProjectSettings2 settings);

			public override string ToString()
			{
				return Definition.Title;
			}

			public virtual void CreatePageIfMissing(ProjectConfiguration configuration, SettingsChangedHandler settingsChanged, ProjectPropertiesEditModel model, RouteEntry route)
			{
				PageEventRelay relay = new PageEventRelay();
				relay.Owner = model;
				// Returns early when a page already exists, for example one taken over by
				// TransferStateFrom, so its earlier event wiring stays in place.
				if (Page != null) return;
				HideScrollBars = false;
				Page = Definition.CreatePropertyPage(configuration, route);
				IProjectChangeRequester gg = Page as IProjectChangeRequester;
				if (gg != null)
				{
					gg.OneWayTransformRequested += relay.ApplyTransform;
					gg.RequestCloseWindowAndRunProjectAction += relay.CloseAndRun;
				}
				Page.SettingsChanged += settingsChanged;
				host = new PageHost(this, Page.WPFControl, Page.AutoSizeMode);
			}

			public bool HideScrollBars { get { return hideScrollBars; } private set { hideScrollBars = value; } }

			public string Text => Definition?.Title ?? "Error";

			public void TransferStateFrom(PageHolder other, ProjectConfiguration configuration, RouteEntry route)
			{
				// The page is taken over only if the holder types, the descriptor types and
				// descriptor equivalence all match, and the page accepts the new context.
				// Otherwise this holder keeps no page, and CreatePageIfMissing builds one later.
				if (other == null || other.GetType() != GetType()) return;
				if (other.Page == null || other.Definition == null || Definition == null) return;
				if (Definition.GetType() != other.Definition.GetType()) return;
				if (!Definition.IsEquivalentTo(other.Definition)) return;
				if (!other.Page.TryUpdateProjectContext(configuration, route)) return;

				Page = other.Page;
				host = other.host;
				// Clearing the old holder's fields gives ownership to this holder, so the old
				// holder's Dispose leaves the shared page alone.
				other.Page = null;
				other.host = null;
			}

			public void Dispose()
			{
				(Page as IDisposable)?.Dispose();
			}

			/// <summary>
			/// Sorts ascending by the descriptors' SortOrder. Both holders need a non-null
			/// Definition.
			/// </summary>
			public static int CompareSortOrder(PageHolder first, PageHolder second) => first.Definition.SortOrder.CompareTo(second.Definition.SortOrder);

			public void OnWindowLevelOKPressed()
			{
				(Page as IRefreshable)?.Refresh();
			}

			/// <summary>
			/// Null until CreatePageIfMissing has run or a transfer has supplied the host.
			/// </summary>
			public virtual System.Windows.UIElement WPFControl { get { return host?.Control; } }

			public Enum Icon { get { return Definition?.Icon ?? VisualGDB.Backend.Subsystems.ProjectPropertyPageIcon.None; } }
		}
	}
}
