
/*
 * A saved undo point: restore it, or ask whether edits followed.
 */
namespace ZalmeZa.Editor
{
    public interface IUndoStateReference
    {
        void RevertToState();
        bool HasEditsSince { get; }
    }
}
