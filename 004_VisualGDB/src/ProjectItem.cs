internal partial class ProjectItem : ComponentReference
{
    private readonly string m_Name;
    public readonly RegistryValueSource Source;

    /// <summary>
    /// Name and Source are fixed once set here.
    /// </summary>
    public ProjectItem(string name, RegistryValueSource source, XilinxVitisProject project)
    {
        m_Name = name;
        Source = source;
        this.d = project;
    }

    public string Name
    {
        get { return m_Name; }
    }

    public bool IsVisible
    {
        // Always true; no item is ever hidden.
        get { return true; }
    }

    /// <summary>
    /// Null here; virtual so a subclass can supply a parent.
    /// </summary>
    public virtual ComponentSource Parent
    {
        get { return null; }
    }

    /// <summary>
    /// Explicit implementation, reached only through the interface, and gives the registry source.
    /// </summary>
    IItemIndex ComponentReference.Target2
    {
        get { return Source; }
    }

    CodeModel2.ComponentSource ComponentReference.MappedTo => Parent;

    public void Initialize()
    {
    }
}
