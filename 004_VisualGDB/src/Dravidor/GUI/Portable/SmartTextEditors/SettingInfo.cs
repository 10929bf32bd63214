namespace Dravidor.GUI.Portable.SmartTextEditors
{
	/// <summary>
	/// A setting that a smart text box offers for completion: the name it inserts and whether its
	/// value is fixed or computed each time it is used.
	/// </summary>
	public class SettingInfo
	{
		public string VariableName;
		public SettingKind Type;
	}
}
