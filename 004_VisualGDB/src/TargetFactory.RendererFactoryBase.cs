/// <summary>
/// Chooses a build target for a render source: a library node typed "STATIC_LIBRARY" becomes a
/// static library target, a resource descriptor becomes an executable target, and anything else is
/// left to the base factory.
/// </summary>
internal class TargetFactory : RendererFactoryBase
{
  public override BuildTarget CreateTarget(HostContext b, RenderSource a)
  {
    // The direct cast throws if the host context is not a BuildContext, even for sources that end
    // up in the base factory.
    BuildContext context = (BuildContext) b;
    Markup.LibraryNode library = a as Markup.LibraryNode;
    if (library == null)
    {
      ResourceDescriptor resource = a as ResourceDescriptor;
      if (resource == null)
        return base.CreateTarget(b, a);
      else
        return new ExecutableTarget(context, resource);
    }
    else
    {
      // This is an exact, case-sensitive string match, so any other library type goes to the base
      // factory.
      if (!(library.h.type == "STATIC_LIBRARY"))
        return base.CreateTarget(b, a);
      else
        return new StaticLibraryTarget(context, library, false);
    }
  }
}
