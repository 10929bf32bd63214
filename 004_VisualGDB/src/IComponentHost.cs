/*
 * Declares a host over one context type that registers components or forwarder factories built
 * from a component context, and returns its root context source.
 */
using System;
using System.Xml.Serialization;
using Dravidor;

public interface IComponentHost<TContext>
{
    [ProvidesChunk]
    void AddComponent<Ty>(Ty query) where Ty : class, IComponent<TContext>;

    [ProvidesChunk]
    void AddFactory<Ty>(Func<ComponentContext, Ty> resultFactory) where Ty : ContextForwarder<TContext>;

    IContextSource2<TContext> GetRoot();
}
