using System.Collections.Generic;
using System.IO;
using VisualGDB.Android;

/// <summary>
/// The makefiles of an NDK project (jni/Android.mk with its modules and jni/Application.mk with
/// the application-wide flags) as the settings of an Android project edit them
/// (AndroidBuildContext.CreateEditor): the pending edit is a SaveModulesCommand.
/// </summary>
internal class NdkProjectEditor : IBuildSettingsProvider
{
	readonly string _AndroidMk, _ApplicationMk;

	/// <summary>
	/// projectDirectory is the NDK project directory (the one holding the jni folder).
	/// </summary>
	public NdkProjectEditor(string projectDirectory)
	{
		_AndroidMk = Path.Combine(projectDirectory, "jni", "Android.mk");
		_ApplicationMk = Path.Combine(projectDirectory, "jni", "Application.mk");
	}

	/// <summary>
	/// The flags of jni/Application.mk; all empty when the project has none.
	/// </summary>
	public AndroidApplicationToolFlags GetApplicationSettings() => new Makefile(File.Exists(_ApplicationMk) ? _ApplicationMk : null).ReadApplicationFlags();

	public List<AndroidModule> GetModules() => new Makefile(_AndroidMk).GetAndroidModules();

	public object CreateState() => new SaveModulesCommand { Modules = GetModules() };

	/// <summary>
	/// Writes the modules of a SaveModulesCommand back into jni/Android.mk; other states change
	/// nothing.
	/// </summary>
	public void ApplyState(BuildManager manager, object state)
	{
		var command = state as SaveModulesCommand;
		if (command?.Modules == null)
			return;
		var makefile = new Makefile(_AndroidMk);
		makefile.UpdateAndroidModules(command.Modules);
		makefile.Save();
	}

	public void Dispose()
	{
	}
}
