/*
 * An outline entry with display text, a flag for whether it can be selected, and the references it
 * can act on.
 */
using MeldeTia.Tasks;
using Dravidor.ObjectSystem.Keyboard;
using ZalmeZa.Terminal.LowLevel;
using System;

public interface IOutlineNode
{
    bool IsSelectable { get; }
    string Text { get; }
    ZalmeZa.Parsing.SemanticOutline.ActionableReference[] ActionableReferences { get; }
}
