/// <summary>
/// Base class for virtual machine implementations.
/// </summary>
abstract class VirtualMachineBase : VirtualMachineController.Interfaces.IKnownVirtualMachine
{
    public abstract string ContextFileDirectory { get; }

    public abstract VirtualMachineController.Interfaces.IMachineCommandConnection Open();

    /// <summary>
    /// Gets the name of the virtual machine.
    /// </summary>
    public string Name { get { return this.name; } }

    /// <summary>
    /// Gets a hint explaining the location of the virtual machine.
    /// </summary>
    public string LocationHint { get { return this.locationHint; } }

    /// <summary>
    /// Gets the display name of the virtual machine.
    /// </summary>
    public string DisplayName { get { return this.Name; } }

    private readonly string name;

    private readonly string locationHint;
    private readonly VirtualMachineController.Interfaces.IMachineCommandObserver observer;

    /// <summary>
    /// Initializes a new instance of the <see cref="VirtualMachineBase"/> class.
    /// </summary>
    /// <param name="_name">The name.</param>
    /// <param name="_locationHint">The location hint.</param>
    public VirtualMachineBase(string _name, string _locationHint)
    {
        this.name = _name;
        this.locationHint = _locationHint;
    }

    /// <summary>
    /// Gives the same text as Name and DisplayName, so any list that shows this object shows the
    /// machine name.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }

    /// <summary>
    /// Virtual so that a derived machine can supply its own state observer in place of the base
    /// field.
    /// </summary>
    public virtual VirtualMachineController.Interfaces.IMachineCommandObserver Observer
    {
        get
        {
            return this.observer;
        }
    }
}
