/// <summary>
/// Chooses a binding for an element and its source: when the element is an ItemContainer, the
/// source's runtime type picks a value, collection or reference binding, tried in that order so the
/// first match wins. Other elements, and sources matching none of these, go to the base factory.
/// </summary>
internal class BindingFactory : BindingFactoryBase
{
    public override Binding CreateBinding(BindableElement element, BrowseSource source)
    {
        ItemContainer container = element as ItemContainer;
        if (container != null)
        {
            CMakeTargetModel.ValueDescriptor descriptor = source as CMakeTargetModel.ValueDescriptor;
            // A descriptor failing the ItemContainer.j check is not bound as a value here and
            // falls through to the remaining type tests.
            if (descriptor != null && ItemContainer.j(descriptor))
            {
                return new ValueBinding(container, descriptor);
            }

            ImageBuilder<BindableElement, VisualGDB.CMakeClient.CMakeImageIndex, CMakeTargetModel.CMakeTarget>.ResolverEntry entry =
                source as ImageBuilder<BindableElement, VisualGDB.CMakeClient.CMakeImageIndex, CMakeTargetModel.CMakeTarget>.ResolverEntry;
            if (entry != null)
            {
                // Unlike the other two cases, this binding takes the original element plus this
                // factory itself.
                return new CollectionBinding(element, entry, this);
            }

            CMakeTargetModel.CMakeTarget target = source as CMakeTargetModel.CMakeTarget;
            if (target != null)
            {
                return new ReferenceBinding(container, target);
            }
        }
        // Also reached when an ItemContainer's source matched none of the three cases.
        return base.CreateBinding(element, source);
    }

    public BindingFactory()
    {
    }
}
