/*
 * Three formats a number editor can use for its text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Dravidor.GUI.WPF.SmartTextEditors;

namespace Dravidor.GUI.WPF.FilesAndLists
{
    public enum SimpleNumberEditorFormat
    {
        Decimal,
        HexWithPrefix,
        Suffixed,
    }
}
