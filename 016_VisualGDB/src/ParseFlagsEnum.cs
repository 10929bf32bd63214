using System;

/// <summary>
/// Per-file parse options: ReparseOnSave reparses the file each time its document is saved.
/// </summary>
[Flags]
public enum ParseFlagsEnum
{
    ReparseOnSave = 1,
}
