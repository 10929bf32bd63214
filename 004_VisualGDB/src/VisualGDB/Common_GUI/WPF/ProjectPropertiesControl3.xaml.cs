/*
 * Hosts project property editing, offering its bound edit model as project context to elements
 * that look the control up in its resources.
 */
using System.Windows.Controls;
using VisualGDB.Common_GUI.Configuration_editors;
using System.Windows;

namespace VisualGDB.Common_GUI.WPF
{
    partial class ProjectPropertiesControl3 : UserControl, IProjectContextProvider, IProjectPropertiesHost
    {
        public ProjectPropertiesControl3()
        {
            InitializeComponent();
            Resources["DravidorProjectContextProvider"] = this;
        }

        /// <summary>
        /// A DataContext of any other type reads back as null.
        /// </summary>
        public ProjectPropertiesEditModel Model { get { return DataContext as ProjectPropertiesEditModel; } set { DataContext = value; } }

        public bool CanCreateProjectContext { get { return Model != null; } }

        public ProjectConfiguration GetMostRecentProjectContext()
        {
            // Returns null when no model is set, the case CanCreateProjectContext reports as
            // false.
            return Model?.GetProjectContext();
        }
    }
}
