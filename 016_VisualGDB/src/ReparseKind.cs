using System;

/// <summary>
/// How an open source file is reparsed: a plain reparse (put off while the file is inactive unless
/// Force is given), or with its language extension recreated or dropped first.
/// </summary>
[Flags]
public enum ReparseKind
{
    None = 0,
    RecreateExtension = 1,
    DropExtension = 2,
    Force = 4,
}
