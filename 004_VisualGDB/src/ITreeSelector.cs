/*
 * Declares a tree node container whose selected node, typed by a common base, can be read and set.
 */
using System.Xml.Serialization;

public interface ITreeSelector<TCommonBase> : ITreeNodeContainer
{
    TCommonBase SelectedNode { get; set; }
}
