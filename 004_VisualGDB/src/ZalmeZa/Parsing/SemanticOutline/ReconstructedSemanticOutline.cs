/*
 * Defines the enums and contracts behind a semantic outline tree: where a node is highlighted, the
 * kinds of actionable references, flag sets for visitable names and outline nodes, the
 * reconstructed outline with its top-level nodes, parser and language hint, and a saved node
 * state.
 */
using System;
using ZalmeZa.GUI;
using System.Windows;
using System.Windows.Controls;
using Dravidor;



namespace ZalmeZa.Parsing.SemanticOutline
{
    public enum SemanticTreeNodeHighlight
    {
        None,
        Bottom,
        Top
    }

    public enum ActionableReferenceKind
    {
        Unknown,
        Error,
        Warning,
    }


    [Flags]
    public enum VisitableNameFlags
    {
        None = 0,
        IsFunction = 1,
        NodeTypeAlwaysVisible = 2,
    }

    /// <summary>
    /// Each value is a separate bit, so a node can combine several; for example, DefaultExpanded |
    /// HideFromGUI is 2049, and the highest bit in use, ChildrenMayHaveAnnotations, is 65536.
    /// </summary>
    [Flags]
    public enum SemanticOutlineNodeFlags
    {
        None = 0,
        DefaultExpanded = 1,
        CanAutoSelectFromRange = 2,
        DoNotRecurse = 4,

        InlineChildren = 8,
        SuggestEditingScope = 16,

        IsImportStatement = 32,
        NoAutoSibling = 64,

        NonAutoSiblingScope = 128,
        IgnoreOnImport = 256,

        ExportedAtomically = 512,
        MatchUsingChildrenIDs = 1024,
        HideFromGUI = 2048,
        PassThroughSiblingWise = 4096,
        PassThroughForPersistentIDs = 8192,

        CreateNavigationAnnotation = 16384,
        CreateAuxiliaryScopeAnnotation = 32768,

        ChildrenMayHaveAnnotations = 65536,

    }

    public interface IReconstructedSemanticOutline
    {
        ISemanticOutlineNode[] TopLevelNodes { get; }
        ISemanticOutlineParser Parser { get; }
        string AILanguageHint { get; }
    }

    /// <summary>
    /// Records a node's expanded state by ID.
    /// </summary>
    public struct OutlineNodeState
    {
        public string ID;
        public bool IsExpanded;
    }

}
