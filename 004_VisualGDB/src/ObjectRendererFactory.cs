/// <summary>
/// Picks a renderer for a render source by checking its runtime type in a fixed order and returning
/// the first match, handing anything unmatched to the base factory.
/// </summary>
class ObjectRendererFactory: RendererFactoryBase
{
        public override BuildTarget CreateRenderer(HostContext host, RenderSource source)
        {
            // A hard cast, so a host that is not a RenderContext throws InvalidCastException
            // before any source is examined.
            RenderContext context     =   (RenderContext)      host;

            if(  source is Markup.LibraryNode)
            {
                // Library nodes of any other type match no later branch and reach the base
                // factory.
                if ((source as Markup.LibraryNode).h.type == "STATIC_LIBRARY")
                    return    new StaticLibraryRenderer(context,  (Markup.LibraryNode)   source,  false);
            }
            else if(  source is TextNode)
                return  new TextRenderer(context,   (TextNode) source);
            else if (source is ShapeNode)
                return new ShapeRenderer(context, (ShapeNode)source);
            else if (source is GroupNode)
                return context.y((GroupNode)(source));
            else if (source is Components.ComponentNode node && node.a.c != null && context.v != null && context.v.k.TryGetValue(node.a.c, out ComponentDefinition definition))
                return new ComponentInstanceRenderer(context, node);
            else if(source is Components.ComponentNode)
                return    new ComponentRenderer(context,    (Components.ComponentNode)   source,  false);

            return base.CreateRenderer(host, source);
        }
}
