using System;
using System.Collections.Generic;
using System.Threading;


/// <summary>
/// Base class for EventArgs that describe a value.
/// </summary>
public abstract class ValueEventArgs<Ty> : EventArgs
{
    /// <summary>
    /// Carries a value and a flag that handlers can set.
    /// </summary>
    public class ValueChangedArgs : ValueEventArgs<Ty>
    {
        /// <summary>
        /// Data that is passed to this event.
        /// </summary>
        public readonly Ty Value;
        /// <summary>
        /// Starts false and can only become true, through MarkSet.
        /// </summary>
        bool m_IsSet;
        /// <summary>
        /// Returns true if one of the handlers has set the flag.
        /// </summary>
        public bool IsSet
        {
            get { return m_IsSet; }
            private set { m_IsSet = value; }
        }
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        /// <param name="value"></param>
        public ValueChangedArgs(Ty value)
        {
            Value = value;
        }
        /// <summary>
        /// Sets the flag.
        /// </summary>
        public void MarkSet()
        {
            IsSet = true;
        }
    }
    /// <summary>
    /// Carries no data.
    /// </summary>
    public class EmptyEventArgs : ValueEventArgs<Ty>
    {
    }
}

/// <summary>
/// Holds a single item and exposes an event for its changes.
/// </summary>
public class TaskSource<Ty> : IEntityContainer<Ty> where Ty : class, new()
{
    /// <summary>
    /// Every change to this field goes through a compare-and-swap in the accessors, so concurrent
    /// subscriptions are not lost.
    /// </summary>
    ArgsEventHandler<IEntityContainer<Ty>, ValueEventArgs<Ty>> m_ItemChanged;

    /// <summary>
    /// The item held by this instance.
    /// </summary>
    public Ty Item
    {
        get { return m_Item; }
    }

    /// <summary>
    /// An event that is raised when the item changes.
    /// </summary>
    public event ArgsEventHandler<IEntityContainer<Ty>, ValueEventArgs<Ty>> ItemChanged
    {
        add
        {
            // Delegates are immutable, so each attempt builds a new combined list and retries if
            // another thread replaced the field in between.
            ArgsEventHandler<IEntityContainer<Ty>, ValueEventArgs<Ty>> comparand, prev;
            comparand = m_ItemChanged;
            do
            {
                prev = comparand;
                var newValue = (ArgsEventHandler<IEntityContainer<Ty>, ValueEventArgs<Ty>>)Delegate.Combine(prev, value);
                comparand = Interlocked.CompareExchange(ref m_ItemChanged, newValue, prev);
            } while (comparand != prev);
        }
        remove
        {
            // Removing a handler that is not in the list leaves the list as it is; the loop still
            // finishes after one successful swap.
            ArgsEventHandler<IEntityContainer<Ty>, ValueEventArgs<Ty>> comparand, prev;
            comparand = m_ItemChanged;
            do
            {
                prev = comparand;
                var newValue = (ArgsEventHandler<IEntityContainer<Ty>, ValueEventArgs<Ty>>)Delegate.Remove(prev, value);
                comparand = Interlocked.CompareExchange(ref m_ItemChanged, newValue, prev);
            } while (comparand != prev);
        }
    }

    /// <summary>
    /// Created once along with the instance and never replaced, so Item is never null.
    /// </summary>
    readonly Ty m_Item = new Ty();
}
