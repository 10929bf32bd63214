namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// What a pinned variable is: a scalar, a struct, or an element of an array whose length is
    /// known only at run time.
    /// </summary>
    public enum PinnedVariableType
    {
        Scalar,
        Struct,
        DynamicArrayElement,
    }
}
