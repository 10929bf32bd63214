/*
 * Declares retry menu kinds and an interface that pairs one kind with its display text.
 */
namespace ObroVex.GUI.Models
{
    public enum RetryMenuItemKind
    {
        None,
        Replay,
        Restore,
        Plan
    }

    public interface IRetryMenuElement
    {
        RetryMenuItemKind Kind { get; }
        string Text { get; }
    }
}
