/// <summary>
/// Defines the error raised before an instance is initialized, plus a cast helper for SourceObject.
/// </summary>
public class NotInitializedException : System.Exception {
    public NotInitializedException() : base("VisualGDB instance not initialized yet") {
    }
}
public static class ObjectCastExtensions {
    public static BuildTarget3 AsKnownType(this SourceObject source) {
        // The as cast returns null, rather than throwing, when source is null or is not a
        // BuildTarget3.
        return (object)source as BuildTarget3;
    }
}
