/*
 * Editor factory whose pane is the project settings editor, built from the site's service provider
 * and the package object.
 */
using System;
using System.Runtime.InteropServices;

[Guid("9AE4A507-A241-4CD0-8803-DA73E07539F2")]
internal class ViewerEditorFactory : EditorFactoryBase
{
    public ViewerEditorFactory(VisualGDB.VSPackage.VisualGDBPackageCommon Package) : base(Package)
    { }

    protected override Microsoft.VisualStudio.Shell.WindowPane CreateWindowPane2(Microsoft.VisualStudio.Shell.ServiceProvider ServiceProvider)
    {
        return new ProjectSettingsEditorPane(ServiceProvider, packageCommon);
    }
}
