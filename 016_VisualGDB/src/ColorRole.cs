/// <summary>
/// The editor's colour indexes, value for value: Automatic and Background are the user text
/// foreground and background (0 and 1, which the system text colours share), the fixed colours
/// run from Black (2) to Cyan (17); Accent shares Maroon's value.
/// </summary>
public enum ColorRole
{
    Automatic = 0,
    SystemTextForeground = 0,
    Background = 1,
    SystemTextBackground = 1,
    SystemBackground = 1,
    Black = 2,
    White = 3,
    Maroon = 4,
    Accent = 4,
    DarkGreen = 5,
    Brown = 6,
    DarkBlue = 7,
    Purple = 8,
    Aquamarine = 9,
    LightGray = 10,
    DarkGray = 11,
    Red = 12,
    LightGreen = 13,
    Yellow = 14,
    Blue = 15,
    Magenta = 16,
    Cyan = 17,
    SelectionForeground = 18,
    SelectionBackground = 19,
    InactiveSelectionForeground = 20,
    InactiveSelectionBackground = 21,
    MarginBackground = 22,
    PlainTextForeground = 23,
    PlainTextBackground = 24,
    PaletteSize = 25,
    ForbidCustomization = 26,
}
