/// <summary>
/// Picks a build target for a project item by testing its runtime type in order: library entry,
/// program, resource, reference, module. Items matching none of these go to the base factory.
/// </summary>
internal class TargetNodeFactory : NodeFactoryBase
{
    public override BuildTarget CreateTarget(BuildContextBase context, ProjectItem item)
    {
        // The cast throws InvalidCastException when the context is not a BuildContext.
        BuildContext buildContext = (BuildContext)context;

        LibraryModel.LibraryEntry library = item as LibraryModel.LibraryEntry;
        if (library != null)
        {
            if (library.g.type == "STATIC_LIBRARY")
                return new StaticLibraryTarget(buildContext, library, false);
            // Library entries whose type is not "STATIC_LIBRARY" return here, so they never reach
            // the checks below.
            return base.CreateTarget(context, item);
        }

        ProgramItem program = item as ProgramItem;
        if (program != null)
            return new ExecutableTarget(buildContext, program);

        ResourceItem resource = item as ResourceItem;
        if (resource != null)
            return new ResourceTarget(buildContext, resource);

        ReferenceItem reference = item as ReferenceItem;
        if (reference != null)
            return buildContext.i1(reference);

        ModuleItem module = item as ModuleItem;
        if (module != null)
        {
            ModuleInfo info;
            // All three conditions must hold, including a key match in o1.l. The found info is
            // unused.
            if (module.g1.c != null && buildContext.o1 != null && buildContext.o1.l.TryGetValue(module.g1.c, out info))
                return new KeyedModuleTarget(buildContext, module);
            return new ModuleTarget(buildContext, module, false);
        }

        return base.CreateTarget(context, item);
    }
}
