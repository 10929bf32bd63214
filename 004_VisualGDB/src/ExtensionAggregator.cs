/*
 * Pairs every attached object with every registered extension provider, in whichever order the two
 * are added. The constructor of each tracker or subscription crosses itself with all current
 * members of the other set, and its Dispose undoes that, calling OnChanging before either set is
 * modified. For each object, the aggregate comes lazily from extensionGetter, and each provider's
 * Extend result is registered through BeginExtension. The disposable returned by BeginExtension is
 * kept per subscription. When an object's last extension is removed, its aggregate is disposed and
 * cleared, so the next attach fetches it again.
 */
using System;
using System.Collections.Generic;

// Associates external objects with aggregate extension objects and attaches every registered extension provider to each of them.
public class ExtensionAggregator<TObject, TExtension, TAggregateExtensionIface, TAggregateExtensionObject> : IExtensionScopeProvider<TAggregateExtensionIface, TExtension>
    where TExtension : IDisposable where TAggregateExtensionObject : class, IExtensionScope<TExtension>, TAggregateExtensionIface
{
    readonly Func<TObject, TAggregateExtensionObject> extensionGetter;

    public ExtensionAggregator(Func<TObject, TAggregateExtensionObject> extensionGetter)
    {
        this.extensionGetter = extensionGetter;
    }

    protected virtual void OnChanging()
    {
    }

    /// <summary>
    /// These hold the live trackers and subscriptions; entries leave only through their own
    /// Dispose.
    /// </summary>
    HashSet<ObjectExtensionTracker> processedObjects = new HashSet<ObjectExtensionTracker>();
    HashSet<ExtensionSubscription> extensionFactories = new HashSet<ExtensionSubscription>();

    public IDisposable BeginScope(IExtensionProvider<TAggregateExtensionIface, TExtension> extensionFactory)
    {
        return new ExtensionSubscription(this, extensionFactory);
    }

    public IDisposable Attach(TObject obj)
    {
        return new ObjectExtensionTracker(this, obj);
    }

    class ExtensionSubscription : IDisposable
    {
        readonly ExtensionAggregator<TObject, TExtension, TAggregateExtensionIface, TAggregateExtensionObject> registry;
        public readonly IExtensionProvider<TAggregateExtensionIface, TExtension> ExtensionFactory;

        public ExtensionSubscription(ExtensionAggregator<TObject, TExtension, TAggregateExtensionIface, TAggregateExtensionObject> registry, IExtensionProvider<TAggregateExtensionIface, TExtension> factory)
        {
            this.registry = registry;
            this.ExtensionFactory = factory;
            registry.OnChanging();
            registry.extensionFactories.Add(this);
            // A new subscription is applied at once to every object already attached.
            foreach(var obj in registry.processedObjects)
                obj.AttachSubscription(this);
        }

        public void Dispose()
        {
            registry.OnChanging();
            registry.extensionFactories.Remove(this);
            // Objects that never received an extension from this subscription are skipped by
            // Detach's lookup.
            foreach (var obj in registry.processedObjects)
                obj.Detach(this);
        }
    }

    class ObjectExtensionTracker : IDisposable
    {
        ExtensionAggregator<TObject, TExtension, TAggregateExtensionIface, TAggregateExtensionObject> registry;
        readonly TObject origObject;

        Dictionary<ExtensionSubscription, IDisposable> extensions = new Dictionary<ExtensionSubscription, IDisposable>();
        TAggregateExtensionObject aggregateObject;

        public ObjectExtensionTracker(ExtensionAggregator<TObject, TExtension, TAggregateExtensionIface, TAggregateExtensionObject> registry, TObject obj)
        {
            this.registry = registry;
            this.registry.OnChanging();
            // The tracker is registered before it attaches, so subscriptions created later also
            // reach it.
            this.registry.processedObjects.Add(this);
            this.origObject = obj;
            foreach (var factory in registry.extensionFactories)
                AttachSubscription(factory);
        }

        public void Dispose()
        {
            registry.OnChanging();
            registry.processedObjects.Remove(this);
            foreach (var factory in registry.extensionFactories)
                Detach(factory);
        }

        public void AttachSubscription(ExtensionSubscription factory)
        {
            // The aggregate is fetched once and cached. If the getter returns null, the object
            // simply gets no extensions.
            if(aggregateObject == null)
                aggregateObject = registry.extensionGetter(origObject);
            if (aggregateObject == null)
                return;
            var ext = factory.ExtensionFactory.Extend(aggregateObject);
            // A provider declines an object by returning null; no entry is recorded, and a later
            // Detach ignores that pair.
            if (ext == null)
                return;
            extensions[factory] = aggregateObject.BeginExtension(ext);
        }

        public void Detach(ExtensionSubscription factory)
        {
            if (!extensions.TryGetValue(factory, out var ext))
                return;

            extensions.Remove(factory);
            ext.Dispose();
            // The aggregate is released only when the last extension is gone. The next
            // AttachSubscription calls extensionGetter again whenever this leaves the field null.
            if (extensions.Count == 0)
                ActionDisposable.DisposeAndClear(ref aggregateObject);
        }
    }

}
