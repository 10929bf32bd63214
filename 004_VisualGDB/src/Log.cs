/*
 * Declares a bounds-change callback taking an index, a count and long start and end values, plus a
 * named item that can be checked or unchecked.
 */
using Dravidor;
using System.Windows.Forms;
using MeldeTia.Tasks;

public delegate void BoundsChangedHandler(int index, int count, long start, long end);

public interface INamedItem
{
    string Name { get; }
    void SetChecked(bool isChecked);
}
