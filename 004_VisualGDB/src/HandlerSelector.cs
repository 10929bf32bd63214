/// <summary>
/// Picks a build task for each project item by its runtime type: static-library project nodes get a
/// library task, files and resources get their own compile tasks, module references are passed to
/// the context, and imported items get a cached task when their key is found. Anything else goes to
/// the base policy.
/// </summary>
internal class HandlerSelector : ItemPolicy
{
    public override IViewNode CreateHandler(BuildInput input, ProjectItem item)
    {
        // The cast throws InvalidCastException if the input is not a CompileContext.
        var context = (CompileContext)input;
        if (item is ProjectNode projectNode)
        {
            if (projectNode.q1.type == "STATIC_LIBRARY")
                return new LibraryBuildTask(context, projectNode, false);

            return base.CreateHandler(input, item);
        }

        if (item is FileReference fileReference)
            return new FileCompileTask(context, fileReference);

        if (item is ResourceReference resourceReference)
            return new ResourceCompileTask(context, resourceReference);

        if (item is ModuleReference moduleReference)
            return context.d1(moduleReference);

        if (item is ImportedItem importedItem)
        {
            if (importedItem.j.e != null)
            {
                // A lookup hit only selects the cached task; the found value itself is not used.
                if (context.y != null && context.y.d.TryGetValue(importedItem.j.e, out CachedItem cachedItem))
                    return new CachedCompileTask(context, importedItem);
            }

            return new ItemCompileTask(context, importedItem, false);
        }

        return base.CreateHandler(input, item);
    }
}
