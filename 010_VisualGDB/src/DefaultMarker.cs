using VisualGDBExtensibility;

/// <summary>
/// Where a code address lies: its function, source line and module. The default value is an
/// unresolved location (Address 0); CodeContext fills it on first use.
/// </summary>
struct DefaultMarker
{
    public ulong Address;
    public FunctionSymbol Function;
    public RawSourceLocation Source;
    public string Module;
    /// <summary>
    /// The one-based last line of the statement when it spans more than Source's line.
    /// </summary>
    public int? EndLine;
}
