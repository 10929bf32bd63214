namespace VisualGDBProjectHelpers
{
	/// <summary>
	/// A custom action on an Android device (through adb); the Android edition runs them.
	/// </summary>
	public abstract class AndroidCustomAction : CustomActionBase
	{
		public string AndroidDeviceName;
	}
}
