using System.Collections.Generic;

/// <summary>
/// One setting of a Vitis app's configuration (a property rule's statement): its name, the app's
/// settings it is read from and written through, and how its value splits into items. It is the
/// variable source of the rule that named it.
/// </summary>
internal partial class ProjectItem : ComponentReference, VariableModel.IVariableSource
{
    private readonly string m_Name;
    public readonly RegistryValueSource Source;
    public readonly XilinxVitisProject Project;
    public ItemKind Kind;
    VariableModel.IPropertyContainer m_Value;

    /// <summary>
    /// Name and Source are fixed once set here.
    /// </summary>
    public ProjectItem(string name, RegistryValueSource source, XilinxVitisProject project)
    {
        m_Name = name;
        Source = source;
        Project = project;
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
    public virtual CodeModel2.ComponentSource Parent
    {
        get { return null; }
    }

    /// <summary>
    /// Explicit implementation, reached only through the interface, and gives the registry source.
    /// </summary>
    IItemIndex ComponentReference.Owner
    {
        get { return Source; }
    }

    CodeModel2.ComponentSource ComponentReference.MappedTo => Parent;

    public void Initialize()
    {
    }

    /// <summary>
    /// How a setting's value splits into items: at semicolons, at semicolons with each item a path
    /// (kept in the workspace's Eclipse form), or at spaces.
    /// </summary>
    public enum ItemKind
    {
        List,
        PathList,
        SpaceList,
    }

    /// <summary>
    /// What the item of a setting is made from when a rule first names it.
    /// </summary>
    public class Factory
    {
        public string Name;
        public ItemKind Kind;
    }

    /// <summary>
    /// The setting's value as a list property; made again after the settings were brought in step
    /// with the workspace, so it is read anew.
    /// </summary>
    public VariableModel.IPropertyContainer Value => m_Value ?? (m_Value = Source.CreateValue(m_Name, Kind));

    internal void Reset()
    {
        m_Value = null;
    }

    IEnumerable<ComponentReference> VariableModel.IVariableSource.Modules => new ComponentReference[] { this };

    IEnumerable<KeyValuePair<string, VariableModel.IPropertyContainer>> VariableModel.IVariableSource.Registers => new[] { new KeyValuePair<string, VariableModel.IPropertyContainer>("", Value) };

    VariableModel.IPropertyContainer VariableModel.IVariableSource.GetVariables(string name, bool create) => string.IsNullOrEmpty(name) ? Value : null;
}
