/*
 * Presents an mbed project as a component reference. The assigned path serves as its name, and its
 * configuration serves as its owning index. The mapped source comes from a virtual property that
 * yields null unless a subclass overrides it.
 */
using System;

partial class ExternalProject : ComponentReference
{
    private readonly string _assignedPath;
    public readonly MbedConfiguration Configuration;
    readonly MbedProjectSubsystem collector;

    public string Name { get { return _assignedPath; } }
    public ExternalProject(string assignedPath, MbedConfiguration configuration, MbedProjectSubsystem collector)
    {
        _assignedPath = assignedPath;
        Configuration = configuration;
        this.collector = collector;
    }

    public bool IsSupported { get { return true; } }

    /// <summary>
    /// MappedTo forwards to this property, so overriding Source is the only way to change what the
    /// reference maps to.
    /// </summary>
    public virtual CodeModel2.ComponentSource Source { get { return null; } }

    /// <summary>
    /// The project's configuration is the index (the file) that holds it.
    /// </summary>
    IItemIndex ComponentReference.Owner { get { return Configuration; } }

    CodeModel2.ComponentSource ComponentReference.MappedTo { get { return Source; } }

    public void Reset()
    {
        // Every call throws, so callers cannot reset this reference.
        throw new NotSupportedException();
    }
}
