/// <summary>
/// Picks a builder by the spec's runtime type: static-library descriptors, application targets and
/// component targets get their own builders, and everything else goes to the base factory.
/// </summary>
internal class TargetBuilderFactory : TargetBuilderFactoryBase
{
    public override TargetBuilder CreateBuilder(BuildRequest b, TargetSpec a)
    {
        // This cast throws unless the request is a BuildContext, even for specs the base factory
        // ends up handling.
        BuildContext o = (BuildContext)b;
        gu1.TargetDescriptor descriptor = a as gu1.TargetDescriptor;
        if (descriptor == null)
        {
            ApplicationTarget applicationTarget = a as ApplicationTarget;
            if (applicationTarget != null)
            {
                return new ApplicationBuilder(o, applicationTarget);
            }
            ComponentTarget componentTarget = a as ComponentTarget;
            if (componentTarget != null)
            {
                return new ComponentBuilder(b, this, componentTarget);
            }
        }
        else if (descriptor.f1.type == "STATIC_LIBRARY")
        {
            return new StaticLibraryBuilder(o, descriptor, false);
        }
        // Reached by descriptors of any other type and by unmatched specs.
        return base.CreateBuilder(b, a);
    }
}
