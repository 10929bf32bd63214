using System;
using System.ComponentModel;
using System.Linq;

namespace VisualGDB.Common_GUI.Configuration_editors
{
	partial class ProjectPropertiesEditModel : INotifyPropertyChanged, IDisposable
	{
		#region Public API

		/// <summary>
		/// Builds any optional page not yet created, using the current configuration and the
		/// required features.
		/// </summary>
		public void CreatePages()
		{				
			// OfType skips entries that are not PageHolder, and nulls too.
			foreach (PageHolder model in onDemandPages.OfType<PageHolder>())
				model.CreatePageIfMissing(currentConfig, new SettingsChangedHandler(ProjectQuery), this, requiredFeatures);
		}

		#endregion
	}
}
