/*
 * Supplies editor services: the icon rule collection comes from the GUI service, and the memory
 * editor theme is read from the active package instance. When there is no instance, reader or
 * theme, the theme lookup logs the failure and falls back to the default theme value.
 */
using Dravidor.GUI.Interfaces;
using Dravidor.GUI.Portable.Configuration;
using Dravidor.GUI.Portable.Controls.RuleBased;
using Dravidor.GUI.Windows.WPF;
using System.Linq;
using System.Windows.Controls;
using VisualGDB.VSPackage;
using VisualGDBSchema;

internal class MemoryEditorServices : EditorServicesBase
{
	public IPresentationRuleCollection IconRules => PackageServices.GetGUIService().IconLibrary;
	public MemoryEditorTheme LoadMemoryEditorTheme()
	{
		var ret = VisualGDBPackageCommon.ProvideActiveInstance(true, null)?.FontsAndColorsReader?.GetMemoryEditorTheme();
		if (ret == null)
			Diagnostics2.Log.Info("Failed to load memory editor theme from package instance.");
		return ret.GetValueOrDefault();

	}

	/// <summary>
	/// Created once, when the class is first initialized.
	/// </summary>
	public static readonly MemoryEditorServices Instance = new MemoryEditorServices();
}

public abstract class SettingsPageBase : ReflectionSettingsPage
{
	protected override CppProjectEngine.Interfaces.IReflectableSettings ReflectableSettings => PackageServices.Package.GetSettings();
}
