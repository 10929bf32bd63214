/*
 * A sealed presenter variant built with a null first argument and only the
 * ReuseRegularTextBoxColors flag. It turns the line number bar off in its constructor, so callers
 * get a plain editor without that bar.
 */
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
using Dravidor.GUI.Portable.Tools;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Coordinates;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    public sealed class AdvancedEditorPresenterWithSystemColors : AdvancedEditorPresenter
    {
        public AdvancedEditorPresenterWithSystemColors() : base(null, AdvancedEditorPresenterFlags.ReuseRegularTextBoxColors)
        {
            ShowLineNumberBar = false;
        }
    }
}
