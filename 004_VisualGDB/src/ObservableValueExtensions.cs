/*
 * Presents a writable value source of a derived type as one of its base type. AsBase wraps the
 * original in a private adapter that passes Current, Version, Fetch, Reset and Refresh straight to
 * it. The adapter also re-raises the inner Changed event with itself as sender.
 */
using System;
using System.Linq;

public static class ObservableValueExtensions
{
    //Returns an instance of IWritableValueSource that is a one-to-one map to this IWritableValueSource except that it has a base type instead of derived one.
    public static IWritableValueSource<TBase> AsBase<TValue, TBase>(this IWritableValueSource<TValue> original) where TValue : class, TBase where TBase : class
    {
        return new ObservableValueExtensions.ObservableBaseAdapter<TValue, TBase>(original);
    }

    private class ObservableBaseAdapter<TValue, TBase> : IWritableValueSource<TBase>, IValueSource<TBase> where TValue : class, TBase where TBase : class
    {
        private readonly IWritableValueSource<TValue> inner;

        public ObservableBaseAdapter(IWritableValueSource<TValue> inner)
        {
            this.inner = inner;
            // The inner source keeps a reference to this adapter through the handler, so each
            // AsBase call adds one more subscriber to it.
            this.inner.Changed += HandleInnerChange;
        }

        void HandleInnerChange(IValueSource<TValue> sender, ValueChangedEventArgs<TValue> e)
        {
            // Changed is null while nothing subscribes to the adapter. The value converts to TBase
            // through the TValue : TBase constraint, and Index passes through unchanged.
            if (Changed != null)
                Changed(this, new ValueChangedEventArgs<TBase>(e.Value, e.Index));
        }

        public TBase Current
        {
            get { return inner.Current; }
        }

        public int Version
        {
            get { return inner.Version; }
        }

        public event ArgsEventHandler<IValueSource<TBase>, ValueChangedEventArgs<TBase>> Changed;

        public TBase Fetch()
        {
            return inner.Fetch();
        }

        public void Reset()
        {
            inner.Reset();
        }

        public void Refresh()
        {
            inner.Refresh();
        }
    }
}
