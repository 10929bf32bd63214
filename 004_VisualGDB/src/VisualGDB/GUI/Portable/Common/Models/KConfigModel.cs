/*
 * KConfig node contracts: any node can be flagged as a favorite, and menu nodes may also carry a
 * checkbox and its state.
 */
namespace VisualGDB.GUI.Portable.Common.Models
{
    public interface IKConfigNodeWithFavoriteFlag
    {
        bool IsFavorite { get; set; }
    }

    public interface IKConfigMenuNode : IKConfigNodeWithFavoriteFlag
    {
        bool HasCheckbox { get; }

        bool IsChecked { get; set; }
    }
}
