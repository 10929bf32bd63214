/*
 * Declares the data model interfaces for editing CMake preset entries and for creating a new
 * preset. Every entry model derives from ICMakePresetEntryDataModel, which supplies the shared
 * OnDataChanged method. The typed variants add a string, an array of key-value strings, a bool, or
 * an integer kept as text. The preset-reference and suggestion models extend the string model with
 * a read-only array of choices. INewPresetModel collects the inputs for a new preset: its name,
 * its kind, an optional parent, a destination and export options.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using VisualGDB.CMakeClient;
using VisualGDB.Wizard.Common;
using VisualGDBProjectHelpers;

namespace VisualGDB.WPF.CMake
{
    public interface ICMakePresetEntryDataModel
    {
        void OnDataChanged();
    }

    public interface IStringEntryDataModel : ICMakePresetEntryDataModel
    {
        string StringValue { get; set; }
    }

    public interface IDictionaryEntryDataModel : ICMakePresetEntryDataModel
    {
        string[] KeyValueListValue { get; set; }
    }

    public interface IBoolEntryDataModel : ICMakePresetEntryDataModel
    {
        bool BoolValue { get; set; }
    }

    public interface IPresetReferenceEntryDataModel : ICMakePresetEntryDataModel, IStringEntryDataModel
    {
        string[] ReferencedPresetNames { get; }
    }

    public interface IStringWithSuggestionsEntryDataModel : ICMakePresetEntryDataModel, IStringEntryDataModel
    {
        string[] Suggestions { get; }
    }

    public interface IIntEntryDataModel : ICMakePresetEntryDataModel
    {
        /// <summary>
        /// The value is typed as a string, so this interface itself does not parse or range-check
        /// the entry.
        /// </summary>
        string IntValue { get; set; }
    }

    public interface INewPresetModel
    {
        string Prompt { get; }
        string NewPresetName { get; set; }
        bool IsConfigurationPreset { get; }
        /// <summary>
        /// These are the choices offered for ConfigurationPreset.
        /// </summary>
        string[] ConfigurationPresets { get; }
        string ConfigurationPreset { get; set; }

        bool ShouldInheritPreset { get; set; }
        /// <summary>
        /// These are the choices offered for InheritedPreset when ShouldInheritPreset is set.
        /// </summary>
        string[] PossibleParents { get; }
        string InheritedPreset { get; set; }
        /// <summary>
        /// These are the choices offered for SelectedDestination.
        /// </summary>
        CMakePresetCollection.NewPresetDestination[] Destinations { get; }
        CMakePresetCollection.NewPresetDestination SelectedDestination { get; set; }
        bool ExportToolchainVariables { get; set; }

        /// <summary>
        /// This read-only property pairs with CreateBuildTypedPresets below.
        /// </summary>
        bool CanCreateBuildTypedPresets { get; }
        bool CreateBuildTypedPresets { get; set; }
    }
}
