/*
 * Stores entries tagged with values of an enum type, creating each as Entry2 through the base
 * class and looking them up by that value.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public class EnumKeyedStore<ContentTypeEnum> : tw2
{
    public EnumKeyedStore(string name) : base(name, typeof(ContentTypeEnum).GUID)
    { }
    protected override tw2.j CreateEntry(StreamOptions.a options, StreamOptions.a.b item)
    {
        return new EnumKeyedStore<ContentTypeEnum>.Entry2(this, options, item);
    }
    public IEnumerable<Entry2> Entries
    {
        get
        {
            // Skips any base item that is not an Entry2.
            return this.deb.OfType<Entry2>();
        }
    }
    public EnumKeyedStore<ContentTypeEnum>.Entry2 Find(ContentTypeEnum kind)
    {
        // Returns null when no entry matches, and the first one when several share a kind.
        return this.Entries.FirstOrDefault(entry => entry.Kind.Equals(kind));
    }
    public EnumKeyedStore<ContentTypeEnum>.Entry2 FindOrThrow(ContentTypeEnum kind, string message)
    {
        return this.Find(kind) ?? throw new Exception(message);
    }
    public class Entry2 : tw2.j
    {
        public Entry2(tw2 owner, StreamOptions.a options, StreamOptions.a.b item) : base(owner, options, item)
        { }
        public ContentTypeEnum Kind
        {
            get
            {
                // Goes through object so the cast to the generic type compiles.
                return (ContentTypeEnum)(object)this.n;
            }
        }
    }
}
