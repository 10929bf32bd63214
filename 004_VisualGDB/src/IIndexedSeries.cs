/*
 * A blob source searchable by index: Locate finds a position for an index value, and IndexAt goes
 * from a position back to an index.
 */
using MeldeTia.Tasks;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Terminal.LowLevel;
using System;

public interface IIndexedSeries<TIndex> : IBlobSource
{
    int Locate(TIndex index, ToggleState3 state, bool exact, out bool found);
    int Count { get; }
    int Length { get; }
    TIndex IndexAt(int position, ToggleState3 state);
}
