/*
 * Groups a terminal's display settings (name, banner, font, colours, wrapping, line ending, hex
 * and character display, scrolling) as plain fields with no behaviour.
 */
using MeldeTia.Tasks;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Terminal.LowLevel;
using VisualTTY.DeviceTerminal;
using System;

/// <summary>
/// As a struct, a profile is copied on assignment, so setting a field on a copy leaves the
/// original's field unchanged.
/// </summary>
public struct TerminalProfile
{
    public bool WrapLines;
    public string Font;
    public string Banner;
    public string Name;
    public DeviceTerminalSettings.TerminalColors Colors;
    public DeviceTerminalSettings.LineEndingType LineEnding;
    public DeviceTerminalSettings.HexTerminalSettings Hex;
    public DeviceTerminalSettings.CharacterDisplayMode DisplayMode;
    public bool AutoScroll;
}
