/*
 * Kinds of setting offered for completion: static or dynamic variables.
 */
namespace Dravidor.GUI.Portable.SmartTextEditors
{
	public enum SettingKind
	{
		StaticVariable,
		DynamicVariable,
	}
}
