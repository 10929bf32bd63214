using System;
using System.Runtime.InteropServices;

namespace VisualGDB
{
    /// <summary>
    /// Base of the objects handed to the IDE over COM (debug engine objects, editor factories,
    /// document data). Its nested classes implement the IEnumXxx pattern of the debugger
    /// interfaces; a subclass forwards each interface member to the method of the same name.
    /// </summary>
    [ComVisible(true)]
    public class ComHelperBase
    {
        public abstract class EnumeratorBase<T, TEnum> : ComHelperBase where T : class where TEnum : class
        {
            private uint m_Position;

            protected abstract T[] Items { get; }

            /// <summary>
            /// Copies up to celt items from the current position. S_FALSE (1) when fewer were
            /// left than asked for.
            /// </summary>
            public int Next(uint celt, T[] rgelt, ref uint pceltFetched)
            {
                T[] items = Items;
                uint fetched = 0;
                while (fetched < celt && m_Position < items.Length)
                    rgelt[fetched++] = items[m_Position++];
                pceltFetched = fetched;
                return fetched == celt ? 0 : 1;
            }

            public int Skip(uint celt)
            {
                uint count = (uint)Items.Length;
                if (m_Position + celt > count)
                {
                    m_Position = count;
                    return 1;
                }
                m_Position += celt;
                return 0;
            }

            public int Reset()
            {
                m_Position = 0;
                return 0;
            }

            /// <summary>
            /// The copy holds the same items and starts at the same position.
            /// </summary>
            public int Clone(out TEnum ppEnum)
            {
                ppEnum = (TEnum)MemberwiseClone();
                return 0;
            }

            public int GetCount(out uint pcelt)
            {
                pcelt = (uint)Items.Length;
                return 0;
            }
        }

        /// <summary>
        /// Enumerates the array in Elements, handing each element out as T.
        /// </summary>
        public class ArrayEnumerator<T, TSource, TEnum> : EnumeratorBase<T, TEnum> where T : class where TSource : T where TEnum : class
        {
            public TSource[] Elements;

            protected override T[] Items => Elements == null ? new T[0] : Array.ConvertAll(Elements, x => (T)x);
        }

        /// <summary>
        /// Enumerates the one object in Item (nothing when it is null).
        /// </summary>
        public class SingleItemEnumerator<T, TEnum> : EnumeratorBase<T, TEnum> where T : class where TEnum : class
        {
            public T Item;

            protected override T[] Items => Item == null ? new T[0] : new[] { Item };
        }

        /// <summary>
        /// Enumerates the one object in m_context (nothing when it is null).
        /// </summary>
        public class SingleContextEnumerator<T, TEnum> : EnumeratorBase<T, TEnum> where T : class where TEnum : class
        {
            public T m_context;

            protected override T[] Items => m_context == null ? new T[0] : new[] { m_context };
        }
    }
}
