/// <summary>
/// What an Android debug session launches (AndroidLaunchSession): the project, by a path that may
/// hold the project's variables ($(ProjectDir) and the like); the session expands it when it is
/// made and runs ndk-build and the vs-android settings lookup there.
/// </summary>
internal class LaunchTarget
{
	public string ProjectPath;
}
