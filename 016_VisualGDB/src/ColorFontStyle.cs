using System;

/// <summary>
/// Bold | Italic is 3; Normal is the absence of both bits.
/// </summary>
[Flags]
public enum ColorFontStyle
{
    Normal = 0,
    Bold = 1,
    Italic = 2,
}
