/*
 * A read-only, fixed-size list that always holds exactly one value, exposed through both the
 * generic and non-generic list interfaces. Count is always 1, and the indexers accept only index
 * 0, throwing IndexOutOfRangeException otherwise. Every member that would add, remove or replace
 * an element throws NotSupportedException. Lookups such as Contains and IndexOf compare with
 * EqualityComparer<T>.Default, so IndexOf returns 0 on a match and -1 otherwise. Enumeration goes
 * through a small enumerator that yields the value once.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal sealed class SingleItemList2<T> : System.Collections.IList, System.Collections.Generic.IList<T>
{
    private readonly T _Value;
    public SingleItemList2(T single) => _Value = single;

    private sealed class SingleItemEnumerator : System.Collections.IEnumerator, IEnumerator<T>
    {
        private readonly T _Value;
        /// <summary>
        /// Records whether MoveNext has already run: the first call returns true and every later
        /// call returns false. Reset clears it so the value can be enumerated again.
        /// </summary>
        bool _Called;
        public SingleItemEnumerator(T value) => _Value = value;
        public object Current => _Value;
        T IEnumerator<T>.Current => _Value;
        
        public bool MoveNext()
        {
            if (_Called)
                return false;
            else
                return _Called = true;
        }

        public void Reset() => _Called = false;
        public void Dispose() { }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => new SingleItemEnumerator(_Value);
    int System.Collections.ICollection.Count => 1;
    bool System.Collections.ICollection.IsSynchronized => false;
    object System.Collections.ICollection.SyncRoot => this;
    /// <summary>
    /// Copies the single value into the given slot. Range and type checks are left to
    /// Array.SetValue.
    /// </summary>
    void System.Collections.ICollection.CopyTo(Array array, int index) => array.SetValue(_Value, index);
    object System.Collections.IList.this[int index]
    {
        get
        {
            if (index != 0)
                throw new IndexOutOfRangeException();
            return _Value;
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    bool System.Collections.IList.IsFixedSize => true;
    bool System.Collections.IList.IsReadOnly => true;
    int System.Collections.IList.Add(object value) { throw new NotSupportedException(); }
    void System.Collections.IList.Clear() { throw new NotSupportedException(); }
    /// <summary>
    /// The non-generic lookups cast the argument to T before comparing, so the argument must be
    /// convertible to T by a cast.
    /// </summary>
    bool System.Collections.IList.Contains(object value) => EqualityComparer<T>.Default.Equals(_Value, (T)value);

    int System.Collections.IList.IndexOf(object value)
    {
        if (!EqualityComparer<T>.Default.Equals(_Value, (T)value))
            return -1;
        return 0;
    }

    void System.Collections.IList.Insert(int index, object value) { throw new NotSupportedException(); }
    void System.Collections.IList.Remove(object value) { throw new NotSupportedException(); }
    void System.Collections.IList.RemoveAt(int index) { throw new NotSupportedException(); }
    IEnumerator<T> IEnumerable<T>.GetEnumerator() => new SingleItemEnumerator(_Value);
    int ICollection<T>.Count => 1;
    bool ICollection<T>.IsReadOnly => true;
    void ICollection<T>.Add(T item) { throw new NotSupportedException(); }
    void ICollection<T>.Clear() { throw new NotSupportedException(); }
    bool ICollection<T>.Contains(T item) => EqualityComparer<T>.Default.Equals(_Value, item);
    
    void ICollection<T>.CopyTo(T[] array, int arrayIndex)
    {
        // Writes only the one slot at arrayIndex. An index outside the array throws the array's
        // own exception.
        array[arrayIndex] = _Value;
    }

    bool ICollection<T>.Remove(T item) { throw new NotSupportedException(); }

    T IList<T>.this[int index]
    {
        get
        {
            if (index != 0)
                throw new IndexOutOfRangeException();
            return _Value;
        }
        set
        {
            throw new NotSupportedException();
        }
    }

    int IList<T>.IndexOf(T item)
    {
        if (!EqualityComparer<T>.Default.Equals(_Value, item))
            return -1;
        return 0;
    }

    void IList<T>.Insert(int index, T item) { throw new NotSupportedException(); }
    void IList<T>.RemoveAt(int index) { throw new NotSupportedException(); }
}
