using System.Collections.Generic;
using VisualGDB.Android;

/// <summary>
/// The edit of an NDK project's modules (NdkProjectEditor.CreateState): the modules, changed in
/// place, that ApplyState writes back into jni/Android.mk.
/// </summary>
internal class SaveModulesCommand
{
	public List<AndroidModule> Modules;
}
