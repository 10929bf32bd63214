namespace CppEngine.Statements
{
    /// <summary>
    /// Whether the formatted code already existed or is being typed or inserted; the line-break
    /// settings have a separate value for each.
    /// </summary>
    public enum Dialect
    {
        ExistingCode,
        NewCode,
    }
}
