/*
 * Holds a primary and secondary color and builds a brush pair from them, passing each to
 * GUITools.ToBrush with the matching active background or foreground.
 */
using Dravidor.GUI.Portable.Controls.Specialized;
using Microsoft.Win32;
using System.Windows.Media;
using Dravidor.GUI.Portable.Tools;

public struct ColorPair
{
    public Color Primary;
    public Color Secondary;

    public ColoredTextBlockBrushes.BrushPair ToBrushPair(Color activeBackground, Color activeForeground)
    {
        return new ColoredTextBlockBrushes.BrushPair(GUITools.ToBrush(Primary, activeBackground), GUITools.ToBrush(Secondary, activeForeground));
    }
}
