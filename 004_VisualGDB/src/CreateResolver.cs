/*
 * Picks a build-target resolver by the item's runtime type: static-library entries, component
 * nodes and module nodes get their own resolutions, and all other items go to the base factory.
 */
using System.Windows.Forms;

internal class CreateResolver : NodeFactoryBase
{
    public override BuildTarget CreateResolver2(BuildContextBase context, ProjectItem item) 
    {
        // This cast runs for every item, so any context that isn't a ResolveContextImpl throws
        // here.
        ResolveContextImpl resolveContext = (ResolveContextImpl)context;
        if (item is LibraryModel.LibraryEntry)
        {
            LibraryModel.LibraryEntry entry = (LibraryModel.LibraryEntry)item;
            // Library entries of any other type fall through to the base call.
            if (entry.g.type == "STATIC_LIBRARY")
                return new StaticLibraryResolution(resolveContext, entry, false);
        }
        else if(item is ComponentNode)
            return new ComponentResolution(resolveContext, (ComponentNode)item);
        else if(item is ModuleNode)
            return new ModuleResolution(context, this, (ModuleNode)item);
        return base.CreateResolver2(context, item);
    }
}
