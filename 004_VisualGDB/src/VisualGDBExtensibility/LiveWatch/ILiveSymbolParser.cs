namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// Looks up global variables and types in the debug symbols. Both return null for a name the
    /// symbols do not have.
    /// </summary>
    public interface ILiveSymbolParser
    {
        IPinnedVariable LookupVariable(string name);
        IPinnedVariableType LookupType(string name);
    }
}
