/*
 * Feeds a target selection window with toolchain status, targets, hint texts and a title, with
 * change notifications, and can create a toolchain controller or open documentation.
 */
using System.ComponentModel;

namespace VisualGDB.Common_GUI.WPF
{
    public interface ITargetListSource : INotifyPropertyChanged
    {
        ToolchainStatus Status { get; }
        SelectableTarget[] Targets { get; }
        string PlatformListHint { get; }
        string WindowTitle { get; }
        string ToolchainPrompt { get; }
        string MissingToolchainHint { get; }
        AdvancedToolchainSelectionControl.Controller CreateToolchainController();
        void OpenToolchainDocumentation();
    }
}
