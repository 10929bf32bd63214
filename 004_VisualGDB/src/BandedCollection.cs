/*
 * Splits one shared range collection into consecutive bands, where a band's start index is always
 * recomputed as the sum of the item counts of the bands created before it. Bands form a
 * backward-linked chain from the newest band through Previous. AddItems, Clear2 and RemoveWhere
 * only touch the band's own block, and later bands stay in place because they recompute their
 * start on demand. When keepItems is set, each band keeps a shadow list, and Validate compares
 * every band with the shared collection before and after each change, throwing
 * InvalidOperationException on a mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MeldeTia.Tools;

// Splits a flat range collection into consecutive bands.
// Each band owns a contiguous block of items that starts right after the items of the previous bands.
public class BandedCollection<Ty>
{
    /// <summary>
    /// This is the most recently created band and the head of the Previous chain; it stays null
    /// until the first CreateBand.
    /// </summary>
    BandNode lastNode;
    readonly bool keepItems;
    readonly IRangeCollection<Ty> owner;

    private void Validate()
    {
        if (!keepItems)
            return;
        // Walks from the newest band back to the first, so every band is checked.
        for (var n = lastNode; n != null; n = n.Previous)
            n.Validate();
    }

    public BandedCollection(IRangeCollection<Ty> owner, bool keepItems)
    {
        this.owner = owner;
        this.keepItems = keepItems;
    }

    public IBand<BandItemTy> CreateBand<BandItemTy>() where BandItemTy : Ty
    {
        var node = new Band<BandItemTy>(this, lastNode, keepItems);
        lastNode = node;
        return node;
    }

    abstract class BandNode
    {
        public readonly BandNode Previous;
        public int ItemCount { get; protected set; }

        protected BandNode(BandNode previous)
        {
            this.Previous = previous;
            // The first band gets depth 1 and each later band one more; the value only shows up in
            // ToString.
            depth = (previous?.depth ?? 0) + 1;
        }
        protected readonly int depth;
        public abstract void Validate();
    }

    class Band<BandItemTy> : BandNode, IBand<BandItemTy> where BandItemTy : Ty
    {
        readonly BandedCollection<Ty> owner;
        List<BandItemTy> uiItems;
        public Band(BandedCollection<Ty> owner, BandNode previous, bool keepItems) : base(previous)
        {
            this.owner = owner;
            if (keepItems)
                uiItems = new List<BandItemTy>();
        }

        public void AddItems(IEnumerable<BandItemTy> items)
        {
            owner.Validate();
            uiItems?.AddRange(items);

            // Inserting at the band's start plus its count places the items right after its
            // existing block. For example, with bands A(3) and B(2), adding 2 items to A inserts
            // at index 3, and B then starts at 5 without being touched.
            var myOffset = GetStartIndex();
            // The items are enumerated up to three times here (AddRange, Count, Cast), so the
            // sequence must yield the same items each time.
            var itemCount = items.Count();
            owner.owner.InsertRange(myOffset + ItemCount, items.Cast<Ty>());
            ItemCount += itemCount;
            owner.Validate();
        }

        public void Clear2()
        {
            owner.Validate();
            uiItems?.Clear();
            var myOffset = GetStartIndex();
            owner.owner.RemoveRange(myOffset, ItemCount);
            ItemCount = 0;
            owner.Validate();
        }

        public void RemoveWhere(Predicate<BandItemTy> predicate)
        {
            owner.Validate();
            // The predicate is applied to the items read back from the shared collection, and
            // duplicates are collapsed by the set before the count is subtracted.
            HashSet<BandItemTy> itemsToRemove = this.Where(i => predicate(i)).ToHashSet(null);
            uiItems?.RemoveAll(itemsToRemove.Contains);
            owner.owner.AddChildren(itemsToRemove);
            ItemCount -= itemsToRemove.Count;
            owner.Validate();
        }

        /// <summary>
        /// Each call walks the whole chain of earlier bands, so its cost grows with the number of
        /// bands created before this one.
        /// </summary>
        public int GetStartIndex()
        {
            int total = 0;
            for (var p = Previous; p != null; p = p.Previous)
                total += p.ItemCount;

            return total;
        }

        public IEnumerator<BandItemTy> GetEnumerator()
        {
            var offset = GetStartIndex();
            for (int i = 0; i < ItemCount; i++)
                yield return (BandItemTy)owner.owner[offset + i];
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

        public override void Validate()
        {
            if (uiItems == null)
                return;

            var myOffset = GetStartIndex();
            for (int i = 0; i < ItemCount; i++)
            {
                // Position i of the shadow list must equal the shared item at the band's start
                // plus i, as judged by the default equality comparer.
                if (!EqualityComparer<BandItemTy>.Default.Equals(uiItems[i], (BandItemTy)owner.owner[myOffset + i]))
                    throw new InvalidOperationException($"Validation failed: item mismatch at index {(myOffset + i)}");
            }
        }

        /// <summary>
        /// This replaces the shadow list Validate compares against; passing null turns off checks
        /// for this band.
        /// </summary>
        public void SetItems(List<BandItemTy> fake)
        {
            uiItems = fake;
        }

        public override string ToString()
        {
            return $"Band #{depth} with {ItemCount} items";
        }
    }

    public interface IBand<BandItemTy> : IEnumerable<BandItemTy> where BandItemTy : Ty
    {
        void AddItems(IEnumerable<BandItemTy> items);
        void Clear2();
        void RemoveWhere(Predicate<BandItemTy> predicate);
        int GetStartIndex();
    }
}
