/*
 * Defines a configuration prompt contract, with text, blocking flag and actions, plus a
 * regex-holding struct.
 */
using System.Windows.Forms;
using MeldeTia;

namespace VirtualMachineController.Interfaces
{
	public interface IVirtualMachineConfigPrompt
	{
		bool IsBlocking { get; }
		string Text { get; }
		IVirtualMachineConfigAction[] Actions { get; }
	}
	
	public struct VirtualBoxRegexes
	{
		public SerializableRegex NetworkInterfaceName;
	}
}
