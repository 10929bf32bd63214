/// <summary>
/// Treats a virtual machine as active when its observer reports Running, Starting or Paused; any
/// other reported state counts as inactive.
/// </summary>
public static class VirtualMachineExtensions
{
    public static bool IsActive(this VirtualMachineController.Interfaces.IMachineCommandObserver observer)
    {
        var state = observer.VirtualMachineState;
        return state == VirtualMachineController.Interfaces.VirtualMachineState.Running ||
            state == VirtualMachineController.Interfaces.VirtualMachineState.Starting ||
            state == VirtualMachineController.Interfaces.VirtualMachineState.Paused;
    }
}
