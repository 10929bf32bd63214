/*
 * Bundles category-based filters with a summary text and an array of global commands.
 */
using Dravidor.GUI.WPF.Controls.Specialized;

namespace Dravidor.GUI.Portable.Controls.Specialized
{
    public interface ICategoryBasedFilterCollection
    {
        ICategoryBasedFilter[] Filters { get; }
        string Summary { get; }
        ICategoryBasedFilterCommand[] GlobalCommands { get; }
    }
}
