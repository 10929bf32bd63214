/*
 * Registers a document pane for .csv files through the generic pane provider, shown in an
 * interactive graph viewer control.
 */
using VisualGDB.GUI.AdvancedAnalysis.GUI;
using VisualGDB.VSPackage;

[System.Runtime.InteropServices.Guid("CBA47FF4-25DB-4465-BF54-2C4AC1D2EA8C")]
public class CsvViewerPaneFactory : EditorPaneProvider<InteractiveGraphViewerControl>
{
    public const string CsvExtension = ".csv";

    public CsvViewerPaneFactory(VisualGDBPackageCommon Package) : base(Package, CsvExtension)
    {
    }
}
