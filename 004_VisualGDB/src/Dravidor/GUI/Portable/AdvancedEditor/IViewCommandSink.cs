namespace Dravidor.GUI.Portable.AdvancedEditor
{
	/// <summary>
	/// Marks the object through which an editor takes its document's view commands.
	/// </summary>
	public interface IViewCommandSink
	{
	}
}
