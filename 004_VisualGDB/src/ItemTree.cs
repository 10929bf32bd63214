/// <summary>
/// Holds a tree of groups, where each group has a name, child groups and labelled items carrying a
/// TBody payload. The XmlType attributes give the nested structs the XML type names "Item" and
/// "Group". TreeItemRecord copies an item's Id, Label and Body into a class with a parameterless
/// constructor, leaving out the check state and description.
/// </summary>
public class ItemTree<TBody>
{
    public TreeGroup Root;

    [System.Xml.Serialization.XmlType(TypeName = "Item")]
    public struct TreeItem
    {
        public System.Guid Id;
        public string Label;
        public TBody Body;
        public bool IsChecked;
        public string Description;
        public override string ToString() => Label;
    }

    [System.Xml.Serialization.XmlType(TypeName = "Group")]
    public struct TreeGroup
    {
        public string Name;
        public TreeGroup[] Groups;
        public TreeItem[] Items;
        public override string ToString() => Name;
    }

    public class TreeItemRecord
    {
        public System.Guid Id;
        public string Label;
        public TBody Body;

        public TreeItemRecord()
        {
        }

        public TreeItemRecord(TreeItem src)
        {
            Id = src.Id;
            Label = src.Label;
            Body = src.Body;
        }

        public override string ToString() => Label;
    }
}
