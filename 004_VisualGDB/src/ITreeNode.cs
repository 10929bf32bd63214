/*
 * Expandable, change-notifying node that says whether it starts expanded and raises an event when
 * the user changes its expansion.
 */
using System;

public interface ITreeNode : ExpandableNode, IChangeNotifier2
{
    bool IsDefaultExpanded { get; }
    event ArgsEventHandler<ITreeNode, EventArgs> NodeExpandedChangedByUser;
}
