/*
 * Declares two marker classes, each tagged with its own GUID and implementing
 * ILanguageServiceExtensions. Each exposes one shared static Instance and adds no state or
 * behaviour.
 */
using System.Runtime.InteropServices;

[Guid("B2F072B0-ABC1-11D0-9D62-00C04FD9DFD9")]
public class ToolWindowMarker : ILanguageServiceExtensions
{
    public ToolWindowMarker()
    {
    }

    public static readonly ToolWindowMarker Instance = new ToolWindowMarker();
}

[Guid("F92A9961-F535-4F5C-A350-3C929D33C8F8")]
public class EditorFactoryMarker : ILanguageServiceExtensions
{
    public EditorFactoryMarker()
    {
    }

    public static readonly EditorFactoryMarker Instance = new EditorFactoryMarker();
}
