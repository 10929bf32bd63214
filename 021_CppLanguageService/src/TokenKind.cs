/*
 * Enumerates text decoration kinds from Normal to Strikethrough, numbered one to five, so the
 * default value zero matches no member.
 */
using CppProjectEngine.Interfaces;
using ZalmeZa;
using ZalmeZa.Editor;
using ZalmeZa.Editor.Bufferization.Stateless;
using System.Windows.Forms;
using Microsoft.VisualStudio.TextManager.Interop;
using ZalmeZa.Editor.Coordinates;

public enum TokenKind
{
    Normal = 1,
    Bold = 2,
    Italic = 3,
    Underline = 4,
    Strikethrough = 5
}
