namespace VisualGDBExtensibility.LiveWatch
{
    /// <summary>
    /// The kind and width of a scalar value in target memory. Unknown asks for the type to be
    /// found from the symbols; Void is no scalar (a struct); Undefined is raw bytes of no
    /// particular type.
    /// </summary>
    public enum ScalarVariableType
    {
        Unknown,
        Void,
        Undefined,
        Bool8,
        SignedInteger8,
        UnsignedInteger8,
        SignedInteger16,
        UnsignedInteger16,
        FixedPoint16,
        SignedInteger32,
        UnsignedInteger32,
        Float32,
        FixedPoint32,
        SignedInteger64,
        UnsignedInteger64,
        Float64,
        FixedPoint64,
    }
}
