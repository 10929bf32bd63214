using System.Collections.Immutable;
using Dravidor.ObjectSystem;
using Dravidor.GUI.Portable.Converters;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Dravidor.ObjectSystem.Keyboard;
using Dravidor.GUI.Portable;
using Dravidor.GUI.Portable.Abstractions;
using Dravidor.GUI.Portable.AttachedProperties;
using Dravidor.GUI.Portable.Commands;
using Dravidor.GUI.Portable.Tools;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;
using ZalmeZa.Editor.DebuggerTips;
using ZalmeZa.Editor.Declarations;
using ZalmeZa.Editor.Intellisense;
using ZalmeZa.Editor.ObjectTips;
using ZalmeZa.Editor.Search;
using ZalmeZa.Editor.StructuredText;
using ZalmeZa.Editor.StructuredText.Styling;
using ZalmeZa.Editor.StructuredText.Styling.Token;
using Dravidor.GUI.Portable.Thread;
using ZalmeZa.UIElements;
using ZalmeZa.HotSpots;
using Dravidor.ObjectSystem.Keyboard.Model;
using VisualGDBCore.Editor.Intellisense;
using ZalmeZa.Editor.StructuredText.HighlightingDatabases;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>
    /// Presenter that reuses regular text box colours and hides the line number bar. It passes null
    /// as the first base argument.
    /// </summary>
    public sealed class AdvancedEditorPresenterWithSystemColors : AdvancedEditorPresenter
    {
        public AdvancedEditorPresenterWithSystemColors() : base(null, AdvancedEditorPresenterFlags.ReuseRegularTextBoxColors)
        {
            // Set after the base constructor, so it overrides whatever value the base sets.
            ShowLineNumberBar = false;
        }
    }
}
