using System;

/// <summary>
/// Members are distinct powers of two and can be OR-ed, but without [Flags] a combination such as
/// Macro | Function (40) prints as a bare number.
/// </summary>
internal enum TokenFlags
{
    Declaration = 1,
    Definition = 2,
    Reference = 4,
    Macro = 8,
    Type = 16,
    Function = 32,
    Variable = 64,
    None = 0,
}
