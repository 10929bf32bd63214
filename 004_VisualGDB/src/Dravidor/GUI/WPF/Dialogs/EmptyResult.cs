namespace Dravidor.GUI.WPF.Dialogs
{
	/// <summary>
	/// The result of an OK/Cancel dialog whose OK does the work itself and hands nothing back
	/// (GenericOKCancelWindow.Run&lt;EmptyResult&gt;).
	/// </summary>
	public class EmptyResult
	{
	}
}
