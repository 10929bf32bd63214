using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

//This class provides a helper method to efficiently store dictionaries where integer indexing is a typical pattern. It efficiency stems from storing the data as ranges using the RLE (Run Length Encoding) algorithm.
//In comparison to a regular dictionary, this class is faster where adjacent indexes are frequently added or removed. It also stores any dictionary more efficiently where the values for adjacent indexes are equal.
//Consider the following example. If you store values for indexes 0, 1, 2, 3, 4, 5, 7, 8 and 9, this class will store this dictionary as 2 ranges (0-5 and 7-9), while Dictionary or List would use 9 elements.
public class RunLengthMap<TValue>
{
    //The information for a single range.
    public struct Run2
    {
        public Run2(int start, int length, TValue value)
        {
            Start = start;
            Length = length;
            Value = value;
        }

        /// <summary>
        /// End is exclusive: a run with Start 3 and Length 4 covers keys 3 to 6 and has End 7.
        /// </summary>
        public int End { get { return Start + Length; } }

        public int Start;
        public int Length;
        public TValue Value;
    }

    //The information for a single element in the range structure. Not used in public methods.
    private class RunNode
    {
        /// <summary>
        /// Run2 is a struct, so it is held in a class node to let callers assign node.Value.Run or
        /// change its fields in place.
        /// </summary>
        public Run2 Run;
    }

    //The default value for elements not stored in the list.
    private TValue UNSPECIFIED_VALUE;

    //The comparer used to compare values.
    private IEqualityComparer<TValue> comparer = EqualityComparer<TValue>.Default;

    //The range list element.
    private readonly LinkedList<RunNode> ranges = new LinkedList<RunNode>();

    //Whether the dictionary is empty
    public bool IsEmpty { get { return ranges.Count == 0; } }

    //Adds all of the elements in the list at once.
    public void SetFromPairs(IEnumerable<KeyValuePair<int, TValue>> elements)
    {
        ranges.Clear();
        foreach (Run2 rng in ConvertToRanges(elements))
            ranges.AddLast(new RunNode { Run = rng });
    }

    //Groups consecutive elements with equal values into ranges.
    private IEnumerable<Run2> ConvertToRanges(IEnumerable<KeyValuePair<int, TValue>> elements)
    {
        // Length 0 marks that no run is open yet, so the Start value of -1 is never emitted.
        int rangeStart = -1;
        int rangeLength = 0;
        TValue rangeValue = default(TValue);

        // Keys are expected in ascending order; a key that is not exactly one past the open run
        // always starts a new run, even if it is out of order or duplicated.
        foreach (KeyValuePair<int, TValue> current in elements)
        {
            if (rangeLength == 0)   //First element
            {
                rangeStart = current.Key;
                rangeLength = 1;
                rangeValue = current.Value;
                continue;
            }

            // Keys 4, 5, 6 holding A, A, B give the runs (4, 2, A) and (6, 1, B).
            if (current.Key == rangeStart + rangeLength && comparer.Equals(current.Value, rangeValue))
            {
                rangeLength++;
                continue;   //Element fits in range!
            }

            yield return new Run2(rangeStart, rangeLength, rangeValue);
            rangeStart = current.Key;
            rangeLength = 1;
            rangeValue = current.Value;
        }

        // An empty input yields no runs.
        if (rangeLength > 0)
            yield return new Run2(rangeStart, rangeLength, rangeValue);
    }

    //Sets whatever value is stored at the provided index.
    public void SetAt(int key, TValue value)
    {
        // Negative keys are silently ignored.
        if (key < 0)
            return;

        // The scan relies on the runs being sorted by Start and not overlapping.
        for (LinkedListNode<RunNode> node = ranges.First; node != null; node = node.Next)
        {
            Run2 currentRange = node.Value.Run;

            if (key >= currentRange.Start && key < (currentRange.Start + currentRange.Length))  //In the middle of the current range!
            {
                if (comparer.Equals(value, currentRange.Value))
                    return; //Value is already set.

                // A single-key run can take the new value in place, but it is not merged with
                // equal neighbours here.
                if (key == currentRange.Start && currentRange.Length == 1) //Constant range matching the key - can be updated right away.
                   node.Value.Run.Value = value;
                else if (key == currentRange.Start)                        //Need to update the start of the range as the key has been modified
                {
                    // Shrinking the old run first keeps the list sorted before the new one-key run
                    // is placed in front, where it may merge with the previous run.
                    node.Value.Run = new Run2(currentRange.Start + 1, currentRange.Length - 1, currentRange.Value);
                    InsertRangeBefore(node, new Run2(currentRange.Start, 1, value));
                }
                else if (key == (currentRange.Start + currentRange.Length - 1))            //Need to update the end of the range as the key has been modified
                {
                    node.Value.Run = new Run2(currentRange.Start, currentRange.Length - 1, currentRange.Value);
                    InsertRangeAfter(node, new Run2(key, 1, value));
                }
                else                                                                    //Need to split the current range into three
                {
                    // For a run (10, 5, A) and key 12: keyOffset is 2, leftoverLength is 2, giving
                    // (10, 2, A), (12, 1, value) and (13, 2, A).
                    int keyOffset = key - currentRange.Start;
                    int leftoverLength = currentRange.Length - keyOffset - 1;
                    // The middle piece reuses the existing node, so both insertions are made
                    // relative to it and the order stays left, key, right.
                    node.Value.Run = new Run2(key, 1, value);
                    InsertRangeBefore(node, new Run2(currentRange.Start, keyOffset, currentRange.Value));
                    InsertRangeAfter(node, new Run2(key + 1, leftoverLength, currentRange.Value));
                }

                return;
            }
            else if (key < currentRange.Start)	//It should be before the current range.
            {
                InsertRangeBefore(node, new Run2(key, 1, value));
                return;
            }
        }

        // The key lies past every run, or the list is empty, so it is appended and may merge with
        // the last run.
        InsertRangeAfter(null, new Run2(key, 1, value));
    }

    //Places a range of elements with the proveded values into the dictionary.
    public void ReplaceSpan(int start, int count, TValue[] values)
    {
        //First, we need to update the range that contains or is followed by the elements to we clear the values we're going to replace.
        //The new set should go to the position where the previous one was. Once that is done, we can construct range for the values we're setting 
        //(of they form a constant range, it will fit right into that location) and add it there.
        LinkedListNode<RunNode> truncationPlace = TruncateAfterRange(start, count);

        //Now prepare the list of ranges for the new elemets. This may include one or multiple entries, depending whether every element follows at the same start or is less equal than this.
        IEnumerable<Run2> newRanges = ConvertToRanges(
            Enumerable.Range(0, values.Length).Where(i => !comparer.Equals(values[i], UNSPECIFIED_VALUE)).Select(x => new KeyValuePair<int, TValue>(start + x, values[x])));

        // Elements equal to UNSPECIFIED_VALUE are left out of newRanges, so they are not stored at
        // all.
        if (truncationPlace == null)                                        //They go to the end. Append them there!
        {
            foreach (Run2 rng in newRanges)
                InsertRangeAfter(null, rng);
        }
        else                                                                //We need to merge into somewhere here...
        {
            //First, we need to move the following elements accordingly.
            int delta = values.Length - count;

            // Runs from truncationPlace onward are shifted by the change in span length: replacing
            // 2 keys with 5 values moves them up by 3. When truncationPlace is null, no runs
            // follow and nothing is shifted.
            if (delta != 0)
            {
                for (LinkedListNode<RunNode> following = truncationPlace; following != null; following = following.Next)
                    following.Value.Run.Start += delta;
            }

            LinkedListNode<RunNode> newPosition = null;

            //Then we add the new ranges to the proper places and merge.
            foreach (Run2 rng in newRanges)
            {
                // Only the first new run goes through InsertRangeBefore so it can merge with the
                // run before it; later runs are added directly after it without merging.
                if (newPosition == null) //First new range.
                    newPosition = InsertRangeBefore(truncationPlace, rng);
                else
                    newPosition = ranges.AddAfter(newPosition, new RunNode { Run = rng });
            }
        }
    }

    //Removes or cuts the ranges that overlap the selected range. Returns the first range that follows the selected range, or null if there is none.
    private LinkedListNode<RunNode> TruncateAfterRange(int start, int count)
    {
        // The cleared span is the half-open interval [start, end).
        int end = start + count;
        LinkedListNode<RunNode> node = ranges.First;
        while (node != null)
        {
            Run2 rng = node.Value.Run;

            int rngStart = rng.Start;
            int rngEnd = (rng.Start + rng.Length);

            if (end <= rngStart)       //Current range goes further, all mathing ranges have already been found.
                return node;
            else if (start >= rngEnd)  //Current range ends before the range we're clearing.
                node = node.Next;
            else
            {
                // For a run (0, 10, A) with start 3 and count 4, this gives (0, 3, A) and (7, 3,
                // A), and the second one is returned.
                if (start > rngStart && end < rngEnd)                           //The cleared range is inside the current one, split it in two.
                {
                    ranges.AddAfter(node, new RunNode { Run = new Run2(end, rngEnd - end, rng.Value) });
                    node.Value.Run = new Run2(rngStart, start - rngStart, rng.Value);
                    return node.Next;
                }

                // Removal moves to the next node without returning, since later runs may also lie
                // within the span.
                if (start <= rngStart && end >= rngEnd)                         //Remove entire range!
                {
                    LinkedListNode<RunNode> next = node.Next;
                    ranges.Remove(node);
                    node = next;
                }

                else if (start > rngStart)                                      //Range end is included, cut it and go to the next one.
                {
                    node.Value.Run = new Run2(rngStart, start - rngStart, rng.Value);
                    node = node.Next;
                }

                else															//Range start is included, cut the start and return.
                {
                    // Any later run starts past this one, so no further run can overlap and the
                    // scan stops here.
                    node.Value.Run = new Run2(end, rngEnd - end, rng.Value);

                    return node;
                }
            }
        }

        // No run starts at or after end.
        return null;
    }

    //Inserts the new range before an existing one and attempts to merge ranges in its vicinity.
    private LinkedListNode<RunNode> InsertRangeBefore(LinkedListNode<RunNode> node, Run2 range)
    {
        Run2 mergedRange;

        //Merging with the current range, easy case.
        if (TryMergeRanges(range, node.Value.Run, out mergedRange))
        {
            // After merging with the following run, the result may also meet the previous run, so
            // both are collapsed into this node.
            Run2 fullRange;
            if (node.Previous != null && TryMergeRanges(node.Previous.Value.Run, mergedRange, out fullRange))
            {
                node.Value.Run = fullRange;
                ranges.Remove(node.Previous);
            }
            else
                node.Value.Run = mergedRange;

            return node;
        }
        
        //Maybe we can merge with the previous range
        if (node.Previous != null && TryMergeRanges(node.Previous.Value.Run, range, out mergedRange))
        {
            node.Previous.Value.Run = mergedRange;
            return node.Previous;
        }

        // No merge was possible, so the returned node is the newly created one; in every case the
        // result holds the first inserted run.
        return ranges.AddBefore(node, new RunNode { Run = range });
    }

    //Inserts a new range after an existing one and tries to merge the new range with ranges before and after it.
    private void InsertRangeAfter(LinkedListNode<RunNode> node, Run2 range)
    {
        if (node == null)
        {
            if (ranges.Count == 0)  //No elements in the list? Just add thos range
            {
                ranges.AddLast(new RunNode { Run = range });
                return;
            }

            // A null node means the range is appended after the last run.
            node = ranges.Last;
        }

        Run2 mergedRange;

        //Merging with the current range, easy case.
        if (TryMergeRanges(node.Value.Run, range, out mergedRange))
        {
            // Merging with the following run as well lets one key close the gap between two equal
            // runs.
            if (node.Next != null && TryMergeRanges(mergedRange, node.Next.Value.Run, out mergedRange))
            {
                node.Value.Run = mergedRange;
                ranges.Remove(node.Next);
            }
            else
                node.Value.Run = mergedRange;
        }
        else if (node.Next != null && TryMergeRanges(range, node.Next.Value.Run, out mergedRange))    //Maybe we can merge with the next range
            node.Next.Value.Run = mergedRange;
        else
            ranges.AddAfter(node, new RunNode { Run = range });
    }

    //Attempts to merge two ranges. Returns false if ranges are not adjacent or if either of range values is not equal to the other.
    private bool TryMergeRanges(Run2 before, Run2 after, out Run2 result)
    {
        // Runs merge only if they touch exactly and their values match under comparer; overlapping
        // runs are never merged.
        if (before.End == after.Start && comparer.Equals(before.Value, after.Value))
        {
            result = new Run2(before.Start, before.Length + after.Length, before.Value);
            return true;
        }
            
        result = default(Run2);
        return false;
    }

    
    //Converts the stored ranges to the form used by this interface.
    public IEnumerable<Run2> GetRuns()
    {
        // Runs come out in ascending Start order, and the query is evaluated lazily over the live
        // list.
        return ranges.Select(x => x.Run);
    }

    public override string ToString()
    {
        return string.Format("({0} ranges)", ranges.Count);
    }
}
