/*
 * Declares an item that exposes a unique string identifier.
 */
using System.Windows.Forms;

public interface IIdentifiable
{
    string UniqueID { get; }
}
