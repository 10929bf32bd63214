/*
 * Adds a public DivertMouseClicks property that reads and writes the inherited _DivertMouseClicks
 * field of the portable GridTreeLinesPresenter.
 */
using System.Windows;
using System.Windows.Controls;
using System.Reflection;

namespace Dravidor.GUI.WPF.TreeView
{
    [Obfuscation(Exclude = true)]
    public class GridTreeLinesPresenter : Dravidor.GUI.Portable.Converters.LinearTreePresenterWithEvents.GridTreeLinesPresenter
    {
        public bool DivertMouseClicks
        {
            get { return _DivertMouseClicks; }
            set { _DivertMouseClicks = value; }
        }

    }

}
