namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// A type of the debug symbols; ToString gives its name.
    /// </summary>
    public interface IPinnedVariableType
    {
    }
}
