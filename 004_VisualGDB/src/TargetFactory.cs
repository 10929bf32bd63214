/// <summary>
/// Picks a build target for each descriptor by its runtime type, after casting the node to
/// BuildContext. Static-library definitions, references, content, groups and outputs get their own
/// targets. Output items whose key appears in the previous outputs get an incremental target.
/// Everything else, including other definition types, goes to the base factory.
/// </summary>
internal class TargetFactory : TargetFactoryBase
{
    public override IBuildTarget CreateTarget(IBuildNode node, IItemDescriptor descriptor)
    {
        // Throws InvalidCastException if the node is not a BuildContext.
        BuildContext context = (BuildContext)node;

        if (descriptor is TargetDefinition definition)
        {
            if (definition.Data.type == "STATIC_LIBRARY")
                return new StaticLibraryTarget(context, definition, false);
        }
        else if (descriptor is ReferenceItem reference)
        {
            return new ReferenceTarget(context, reference);
        }
        else if (descriptor is ContentItem content)
        {
            return new ContentTarget(context, content);
        }
        else if (descriptor is GroupItem group)
        {
            return context.CreateGroupTarget(group);
        }
        else if (descriptor is OutputItem output)
        {
            // Both the key and PreviousOutputs must be non-null before the lookup; otherwise the
            // item gets a default output target.
            if (output.Output.Key != null && context.PreviousOutputs != null && context.PreviousOutputs.Entries.TryGetValue(output.Output.Key, out OutputEntry entry))
                return new IncrementalOutputTarget(context, output);

            return new DefaultOutputTarget(context, output, false);
        }

        return base.CreateTarget(node, descriptor);
    }
}
