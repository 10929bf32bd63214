namespace Dravidor.GUI.WPF.Dialogs
{
	//Marks controls that integrate with the OK/Cancel wrapper
	public interface IOKCancelContent
	{
		/// <summary>
		/// Title shown on the window that hosts this content.
		/// </summary>
		string WindowTitle { get; }
		void Validate();
	}
}
