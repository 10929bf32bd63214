namespace Dravidor.GUI.Portable.SmartTextEditors
{
	/// <summary>
	/// One edit of a text box: at Offset, RemovedLength characters were replaced by AddedLength new
	/// ones.
	/// </summary>
	public struct PortableTextChange
	{
		public int Offset;
		public int AddedLength;
		public int RemovedLength;
	}
}
