/*
 * Holds a set of include entries together with a label.
 */
using MeldeTia.Tasks;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Terminal.LowLevel;
using System;

public struct SourceBundle
{
    /// <summary>
    /// Null in a default-constructed bundle.
    /// </summary>
    public IncludeEntry[] Entries;
    public string Label;
}
