/*
 * Supplies editor styling: presentation rules come from the GUI service's icon library, and the
 * memory-view theme comes from the active package's fonts-and-colors reader, through the shared
 * Default instance.
 */
using CppProjectEngine.Interfaces;
using System.Linq;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Widgets;
using VisualGDB.VSPackage.OptionsPages;
using GardaTec;

namespace VisualGDB.VSPackage
{
    class EditorThemeProvider : IEditorStyleProvider
    {
        public IPresentationRuleCollection PresentationRules { get { return AppHost.GUIService.IconLibrary; } }

        public static readonly EditorThemeProvider Default = new EditorThemeProvider();

        public EditorTheme LoadMemoryEditorTheme()
        {
            var pkg = VisualGDBPackageCommon.ProvideActiveInstance(true);
            var theme = pkg?.FontsAndColorsReader?.GetMemoryViewTheme();
            // A missing package, reader or theme all give null. The miss is logged and the default
            // EditorTheme is returned.
            if (!theme.HasValue)
                Diagnostics2.Log.Info("Failed to load memory editor theme from package instance.");
            return theme ?? default(EditorTheme);
        }
    }
}
