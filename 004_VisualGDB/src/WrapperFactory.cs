/// <summary>
/// Chooses a wrapper for a node from its descriptor's runtime type, for container nodes only.
/// Checks run in order: record, indexed entry, enum. Anything else, including non-container nodes,
/// goes to the base provider.
/// </summary>
internal class WrapperFactory : WrapperProviderBase
{
    public override ElementWrapper CreateWrapper(Node node, Descriptor descriptor)
    {
        ContainerNode container = node as ContainerNode;
        if (container != null)
        {
            TypeInfos.RecordTypeInfo recordInfo = descriptor as TypeInfos.RecordTypeInfo;
            // A record descriptor that ContainerNode.b rejects is not wrapped here and falls
            // through to the later checks.
            if (recordInfo != null && ContainerNode.b(recordInfo))
            {
                return new RecordWrapper(container, recordInfo);
            }

            IndexedMap<Node, ez.ImageIndex, TypeInfos.EnumTypeInfo>.IndexedEntry indexedEntry = descriptor as IndexedMap<Node, ez.ImageIndex, TypeInfos.EnumTypeInfo>.IndexedEntry;
            if (indexedEntry != null)
            {
                // Passes this factory along with the uncast node.
                return new IndexedWrapper(node, indexedEntry, this);
            }

            TypeInfos.EnumTypeInfo enumInfo = descriptor as TypeInfos.EnumTypeInfo;
            if (enumInfo != null)
            {
                return new EnumWrapper(container, enumInfo);
            }
        }

        return base.CreateWrapper(node, descriptor);
    }
}
