/*
 * Renders a byte range as paired hex and printable-ASCII strings, optionally carrying a color
 * annotation, while the fill constructor makes placeholder text of matching widths.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using MeldeTia.Tools;

public struct HexDump
{
    public readonly string HexText;
    public readonly string AsciiText;
    public IColorMappable Annotation;

    public static string ToAsciiChar(byte value)
    {
        // Only codes 32 through 126 print as themselves, so control bytes and anything above 126
        // show as a dot.
        if (value < 32 || value > 126)
            return ".";

        return ((char)value).ToString();
    }

    public HexDump(char fill, int count)
    {
        // Two hex digits per byte keep the placeholder as wide as a real dump of count bytes.
        HexText = new string(fill, count * 2);
        AsciiText = new string(fill, count);
        Annotation = null;
    }

    public HexDump(byte[] data, int offset, int length, IColorMappable? annotation = null)
    {
        StringBuilder hex = new StringBuilder();
        // Hex is built from the last byte backward, so the bytes 0x34, 0x12 read as "1234", while
        // the ASCII text below stays in memory order.
        for (int i = length - 1; i >= 0; i--)
            hex.Append(DataExtensions.TryGet<byte>(data, offset + i).ToString("X2"));

        StringBuilder ascii = new StringBuilder();
        for (int i = 0; i < length; i++)
            ascii.Append(ToAsciiChar(DataExtensions.TryGet<byte>(data, offset + i)));

        HexText = hex.ToString();
        AsciiText = ascii.ToString();
        Annotation = annotation;
    }

    public override string ToString()
    {
        return HexText;
    }
}

