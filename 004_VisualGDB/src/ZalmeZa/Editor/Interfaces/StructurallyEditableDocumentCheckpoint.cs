using System.Xml.Serialization;
using ZalmeZa.Parsing.SemanticOutline;

namespace ZalmeZa.Editor.Interfaces
{
    /// <summary>
    /// A document's state saved before an edit: the undo state to go back to, the whole text at
    /// that moment and the outline the edits were computed against.
    /// </summary>
    public struct StructurallyEditableDocumentCheckpoint
    {
        [XmlIgnore]
        public IUndoStateReference UndoState;
        public string AllText;
        [XmlIgnore]
        public RootedSemanticOutlineNode[] OldOutline;

        public StructurallyEditableDocumentCheckpoint(IUndoStateReference undoState, string allText, RootedSemanticOutlineNode[] oldOutline)
        {
            UndoState = undoState;
            AllText = allText;
            OldOutline = oldOutline;
        }
    }
}
