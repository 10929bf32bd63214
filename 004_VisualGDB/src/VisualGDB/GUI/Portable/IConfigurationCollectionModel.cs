/*
 * Model for a configuration list: observable entries with a selection, a display noun, a reset
 * text, and a flag that marks platform lists. Property changes are raised through
 * INotifyPropertyChanged.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace VisualGDB.GUI.Portable
{
    public interface IConfigurationCollectionModel : INotifyPropertyChanged
    {
        ObservableCollection<AdvancedConfigurationManagerDialog.ModelImpl.ConfigurationEntry> Entries { get; }

        AdvancedConfigurationManagerDialog.ModelImpl.ConfigurationEntry SelectedEntry { get; set; }

        string Noun { get; }

        string ResetText { get; }

        bool IsPlatformList { get; }
    }
}
