/// <summary>
/// Chooses a binding: for an ItemHost element, the request's type selects an item-host, callback or
/// target binding; other elements go to the base factory.
/// </summary>
class ElementFactory : ElementFactoryBase
{
    public override ElementBinding CreateBinding(Element a, BindingRequest b)
    {
        if (a as ItemHost is ItemHost o)
        {
            if (b as ItemRequest is var w && w != null && ItemHost.k(w))
            {
                return new ItemHostBinding(o, w);
            }
            else if (b as KeyedDispatcher<Element, ud.ImageIndex, TargetDescriptor>.KeyedCallback is var x && x != null)
                return new CallbackBinding(a, x, this);
            else if (b as TargetDescriptor is var aj && aj != null)
                return new TargetBinding(o, aj);
        }

        // Also reached when an ItemHost's request matches none of the three branches.
        return base.CreateBinding(a, b);
    }
}
