/*
 * Describes one filter category, with a name, icon, indent and tri-state enabled value, and a
 * collection exposing all filters, a summary text and global commands.
 */
namespace Dravidor.GUI.WPF.Controls.Specialized
{
    public interface ICategoryBasedFilter
    {
        string Name { get; }
        bool? IsEnabled { get; set; }
        object Icon { get; }
        int Indent { get; }
        void SetEnabled(bool value, bool isExplicit = false);
    }

    public interface ICategoryBasedFilterCollection
    {
        ICategoryBasedFilter[] Filters { get; }
        string Summary { get; }
        ICategoryBasedFilterCommand[] GlobalCommands { get; }
    }
}
