/*
 * Holds the serializable regex used to match VirtualBox network interface names.
 */
using MeldeTia;

namespace VirtualMachineController.Engines.VirtualBox
{
    public struct VirtualBoxRegexes
    {
        public SerializableRegex NetworkInterfaceName;
    }
}
