/*
 * Two path operations, each taking one event-args object and returning nothing.
 */
namespace Dravidor.GUI.WPF.FilesAndLists
{
    public interface IPathTransformer
    {
        void MapPath(MapPathEventArgs args);
        void RebasePath(RebasePathEventArgs args);
    }
}
