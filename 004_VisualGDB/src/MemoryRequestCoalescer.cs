/*
 * Splits memory reads and writes for a live-memory evaluator into aligned word-sized requests,
 * runs them, and can merge nearby requests into fewer, larger transfers. SplitIntoAligned cuts a
 * byte range into requests whose word sizes come from the target's supported access sizes.
 * ExecuteCoalesced sorts requests by address and folds compatible neighbours into RequestGroup
 * objects. It then runs one combined request per group and copies data and completion status back
 * into each original request. ExecuteDirect is the shared executor: it tries the evaluator's batch
 * interface first, then bulk transfers, then word-by-word access.
 */
using System;

using System.Collections.Generic;
using System.Linq;
using BSPEngine;
using MeldeTia.Tools;

/// <summary>
/// Limits for merging requests that do not touch: a gap is accepted only if it is at most
/// MaxGapBytes and keeps the group's accumulated gap bytes within MaxOverheadPercent of its
/// requested bytes.
/// </summary>
public struct CoalesceOptions
{
    /// <summary>
    /// All fields are zero, and a MaxOverheadPercent of 0 turns gap merging off, so only
    /// overlapping or touching requests are combined.
    /// </summary>
    public readonly static CoalesceOptions Default = default(CoalesceOptions);
    public int MaxGapBytes;
    public int MaxOverheadPercent;
}

internal class MemoryRequestCoalescer
{
    /// <summary>
    /// One run of address-sorted requests that share a word size and direction, covering
    /// StartAddress up to the exclusive EndAddress.
    /// </summary>
    private class RequestGroup
    {
        public readonly uint WordSize;
        public ulong StartAddress;
        public ulong EndAddress;
        public readonly LiveMemoryIODirection Direction;
        private List<int> _underlyingIndices = new List<int>();
        private byte[] _mergedBuffer;
        private AlignedIORequest _firstRequest;
        /// <summary>
        /// Unrequested bytes added by gap merges so far; ExecuteCoalesced reads and updates it to
        /// keep the overhead ratio cumulative.
        /// </summary>
        public ulong GapBytes;
        public int Length
        {
            get
            {
                return (int)(EndAddress - StartAddress);
            }
        }

        public byte[] MergedBuffer
        {
            get
            {
                return _mergedBuffer;
            }

            private set
            {
                _mergedBuffer = value;
            }
        }

        /// <summary>
        /// Seeds the group from one request; StartAddress never changes afterwards, because
        /// requests arrive sorted by address.
        /// </summary>
        public RequestGroup(AlignedIORequest[] requests, int index)
        {
            _firstRequest = requests[index];
            WordSize = requests[index].WordSize;
            StartAddress = requests[index].Address;
            EndAddress = requests[index].Address + (uint)requests[index].ByteCount;
            Direction = requests[index].Direction;
            AddUnderlying(requests, index);
        }

        public void AddUnderlying(AlignedIORequest[] requests, int index)
        {
            _underlyingIndices.Add(index);
            // Math.Max keeps the end when the added request lies wholly inside the group, e.g.
            // 0x1000-0x1010 plus 0x1004-0x1008 stays 0x1000-0x1010.
            EndAddress = Math.Max(EndAddress, requests[index].Address + (uint)requests[index].ByteCount);
        }

        public override string ToString()
        {
            return
                $"0x{StartAddress:x8}-0x{EndAddress:x8} (W{WordSize}) ({_underlyingIndices.Count} underlying requests)";
        }

        public bool IsMerged
        {
            get
            {
                return _underlyingIndices.Count > 1;
            }
        }

        /// <summary>
        /// Builds the single request sent to the evaluator for this group; MergedBuffer must stay
        /// set until CompleteUnderlying has copied read data out of it.
        /// </summary>
        public AlignedIORequest CreateMergedRequest(AlignedIORequest[] requests)
        {
            // A group of one passes its request through unchanged, with no copy buffer.
            if (!IsMerged)
            {
                return _firstRequest;
            }

            MergedBuffer = new byte[(int)(EndAddress - StartAddress)];
            // Read buffers stay zeroed until the evaluator fills them. Write data is copied in
            // address order, so where writes overlap the later-sorted request's bytes win. Gap
            // merges never apply to writes, so a write buffer has no unfilled bytes.
            if (Direction == LiveMemoryIODirection.Write)
            {
                foreach (var index in _underlyingIndices)
                {
                    int offset = (int)(requests[index].Address - StartAddress);
                    Array.Copy(requests[index].Buffer, requests[index].BufferOffset, MergedBuffer, offset, requests[index].ByteCount);
                }
            }

            return new AlignedIORequest() {
                Direction = Direction,
                Address = StartAddress,
                WordSize = WordSize,
                WordCount = (uint)MergedBuffer.Length / WordSize,
                Buffer = MergedBuffer
            };
        }

        /// <summary>
        /// Hands the executed merged request's result back to its parts; groups and merged requests
        /// are paired by index.
        /// </summary>
        public void CompleteUnderlying(ref AlignedIORequest merged, AlignedIORequest[] requests)
        {
            if (!this.IsMerged)
            {
                // The executed request is stored back in the caller's slot so that its completion
                // state is what the caller sees.
                requests[_underlyingIndices[0]] = merged;
                return;
            }

            foreach (var index in _underlyingIndices)
            {
                // A merged transfer counts as successful only if every word was done; any
                // shortfall completes every part with 0 words and the merged error text.
                if (merged.WordsDone == merged.WordCount)
                {
                    if (merged.Direction == LiveMemoryIODirection.Read || merged.Direction == LiveMemoryIODirection.PartialRead)
                    {
                        // Offset of this part inside the merged buffer, e.g. a part at 0x1008 in a
                        // group starting at 0x1000 reads from offset 8.
                        int offset = (int)(requests[index].Address - merged.Address);
                        Array.Copy(this.MergedBuffer, offset, requests[index].Buffer, requests[index].BufferOffset, requests[index].ByteCount);
                    }

                    requests[index].Complete(requests[index].WordCount, merged.ErrorDetails);
                }
                else
                {
                    requests[index].Complete(0, merged.ErrorDetails);
                }
            }
        }
    }

    /// <summary>
    /// Completes every Read, PartialRead and Write request in place. It falls back from the batch
    /// interface to bulk transfers, then to word-by-word access.
    /// </summary>
    public static void ExecuteDirect(ILiveMemoryEvaluator evaluator, AlignedIORequest[] requests)
    {
        if (requests == null || requests.Length == 0)
        {
            return;
        }

        // When the evaluator reports that it ran the whole batch itself, nothing else is done
        // here.
        if (evaluator is ILiveMemoryEvaluator2 evaluator2 && evaluator2.RunMultipleIORequests(requests))
        {
            return;
        }

        // Any negative entry in SupportedAccessSizes enables bulk transfers of a whole request in
        // one call.
        bool supportsBulkAccess = false;
        foreach (int size in evaluator.SupportedAccessSizes)
        {
            if (size < 0)
            {
                supportsBulkAccess = true;
            }
        }

        for (int i = 0; i < requests.Length; i++)
        {
            switch(requests[i].Direction)
            {
                case LiveMemoryIODirection.Read:
                case LiveMemoryIODirection.PartialRead:


                    // Bulk reads are tried only for multi-word requests with words of at least 4
                    // bytes. A short or missing result, or an exception, falls through to the
                    // word-by-word loop below.
                    if (supportsBulkAccess && requests[i].WordCount > 1 && requests[i].WordSize >= 4)
                    {
                        try
                        {
                            byte[] data = evaluator.ReadMemory(requests[i].Address, requests[i].ByteCount);
                            if (data?.Length == requests[i].ByteCount)
                            {
                                data.CopyTo(requests[i].Buffer, requests[i].BufferOffset);
                                requests[i].Complete((uint)data.Length / requests[i].WordSize, null);
                                continue;
                            }
                        }
                        catch
                        {
                        }
                    }

                    uint wordsDone = 0;
                    string error = null;
                    for (uint word = 0; word < requests[i].WordCount; word++)
                    {
                        try
                        {
                            var wordData = evaluator.ReadMemory(
                                requests[i].Address + requests[i].WordSize * word, (int)requests[i].WordSize);
                            // A null or short result for one word is turned into an exception so
                            // the catch below handles it the same way as a thrown read error.
                            if (wordData?.Length != requests[i].WordSize)
                            {
                                throw new Exception(
                                    $"Failed to read data at 0x{requests[i].Address:x8}");
                            }

                            wordData.CopyTo(requests[i].Buffer,
                                requests[i].BufferOffset + word * requests[i].WordSize);
                            wordsDone++;
                        }
                        catch (Exception ex)
                        {
                            error = ex.Message;
                            // PartialRead keeps the words read before the failure. Read reports 0
                            // words on any failure.
                            if (requests[i].Direction != LiveMemoryIODirection.PartialRead)
                            {
                                wordsDone = 0;
                            }

                            break;
                        }
                    }

                    requests[i].Complete(wordsDone, error);
                    break;
                case LiveMemoryIODirection.Write:
                    // Bulk writes need more than 4 words, a higher threshold than reads; an
                    // exception falls back to word-by-word writes.
                    if (supportsBulkAccess && requests[i].WordCount > 4 && requests[i].WordSize >= 4)
                    {
                        try
                        {
                            evaluator.WriteMemory(requests[i].Address, requests[i].Buffer, requests[i].BufferOffset,
                                requests[i].ByteCount);
                            requests[i].Complete(requests[i].WordCount, null);
                            continue;
                        }
                        catch { }
                    }

                    // Word-by-word writes are all-or-nothing in the result: a failure on any word
                    // completes with 0 words, even if earlier words were written.
                    try
                    {
                        for (uint word = 0; word < requests[i].WordCount; word++)
                        {
                            evaluator.WriteMemory(requests[i].Address + requests[i].WordSize * word,
                                requests[i].Buffer, requests[i].BufferOffset + (int)(requests[i].WordSize * word),
                                (int)requests[i].WordSize);
                        }

                        requests[i].Complete(requests[i].WordCount, null);
                    }
                    catch (Exception ex)
                    {
                        requests[i].Complete(0, ex.Message);
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Cuts a byte range into requests whose word size is the largest access size that fits the
    /// remaining bytes and, for power-of-two sizes, matches the address alignment. Example with
    /// sizes {1,2,4}, address 0x1001 and 10 bytes: 1@0x1001, 2@0x1002, 4@0x1004, 2@0x1008,
    /// 1@0x100A.
    /// </summary>
    public static AlignedIORequest[] SplitIntoAligned(int[] accessSizes, ulong address, LiveMemoryIODirection direction, byte[] buffer,
        int bufferOffset, int byteCount, object tag = null)
    {
        List<AlignedIORequest> result = new List<AlignedIORequest>();
        int offset = 0;
        // Largest access size, at least 1; only words of this size are batched into multi-word
        // requests.
        int maxSize = 1;
        foreach (int size in accessSizes)
        {
            if (size > maxSize)
            {
                maxSize = size;
            }
        }

        while (offset < byteCount)
        {
            // The starting value of 1 keeps progress possible when no candidate fits, and negative
            // sizes never raise it.
            int wordSize = 1;
            foreach (int candidate in accessSizes)
            {
                if (candidate <= byteCount - offset)
                {
                    bool misaligned = false;
                    // Non-power-of-two sizes skip the alignment test.
                    if (((candidate - 1) & candidate) == 0 && ((address + (uint)offset) & (uint)(candidate - 1)) != 0)
                    {
                        misaligned = true;
                    }

                    if (!misaligned)
                    {
                        wordSize = Math.Max(wordSize, candidate);
                    }
                }
            }

            int wordCount = 1;
            // The widest size takes every whole word that remains, e.g. 11 bytes of size 4 give
            // WordCount 2. Smaller sizes emit one word so the next pass can move up to a wider
            // size. The chosen size always fits, so each pass advances offset by at least one
            // word.
            if (wordSize == maxSize)
            {
                wordCount = (byteCount - offset) / wordSize;
            }

            result.Add(new AlignedIORequest() {
                Direction = direction,
                Address = address + (uint)offset,
                Buffer = buffer,
                BufferOffset = bufferOffset + offset,
                WordCount = (uint)wordCount,
                WordSize = (uint)wordSize,
                Tag = tag
            });

            offset += wordCount * wordSize;
        }

        return result.ToArray();
    }

    /// <summary>
    /// Returns totals for the requests actually issued: the originals when nothing merged,
    /// otherwise the merged requests.
    /// </summary>
    public static RequestTotals ExecuteCoalesced(ILiveMemoryEvaluator evaluator, AlignedIORequest[] requests, CoalesceOptions options)
    {
        if (requests.Length < 2)
        {
            ExecuteDirect(evaluator, requests);
            return ComputeTotals(requests);
        }

        // Indices sorted by address. LINQ orderby is stable, so requests at equal addresses keep
        // their original order.
        int[] order = (from idx in Enumerable.Range(0, requests.Length)
                    orderby requests[idx].Address
                    select idx).ToArray();

        List<RequestGroup> groups = new List<RequestGroup>();
        RequestGroup current = null;
        int mergeCount = 0;
        foreach (int index in order)
        {
            // Only requests with the same word size and direction are merged. PartialRead is never
            // merged because it keeps partial results, and a merged request completes its parts
            // all-or-nothing.
            if (current != null && requests[index].WordSize == current.WordSize &&
                current.Direction == requests[index].Direction
                && current.Direction != LiveMemoryIODirection.PartialRead)
            {
                bool merge = false;
                // Overlapping or exactly touching requests always merge, whatever the options.
                if ((requests[index].Address) <= (current.EndAddress))
                {
                    merge = true;
                }
                else if (requests[index].ByteCount != 0 && options.MaxOverheadPercent > 0
                    && current.Direction != LiveMemoryIODirection.Write)
                {
                    // Gap merging applies only to non-empty, non-write requests. Example: group
                    // 0x1000-0x1010 with no gaps plus 8 bytes at 0x1018 gives gap 8 and overhead
                    // 8*100/(16+8) = 33.3%, which merges under MaxGapBytes 8 and
                    // MaxOverheadPercent 34.
                    ulong gap = requests[index].Address - current.EndAddress;
                    double overheadPercent = (current.GapBytes + gap) * 100.0 / (current.Length + requests[index].ByteCount);
                    if ((int)gap <= options.MaxGapBytes && overheadPercent <= options.MaxOverheadPercent)
                    {
                        merge = true;
                        current.GapBytes += gap;
                    }
                }

                if (merge)
                {
                    mergeCount++;
                    current.AddUnderlying(requests, index);
                    continue;
                }
            }

            if (current != null)
            {
                groups.Add(current);
            }

            current = new RequestGroup(requests, index);
        }

        // Without any merge every group holds one request, so the originals run directly and no
        // group objects are used.
        if (mergeCount == 0)
        {
            ExecuteDirect(evaluator, requests);
            return ComputeTotals(requests);
        }

        if (current != null)
        {
            groups.Add(current);
        }

        // mergedRequests[i] must belong to groups[i], because CompleteUnderlying below pairs them
        // by index.
        AlignedIORequest[] mergedRequests = groups.ArraySelect(g => g.CreateMergedRequest(requests));
        ExecuteDirect(evaluator, mergedRequests);
        for (int i = 0; i < groups.Count; i++)
        {
            groups[i].CompleteUnderlying(ref mergedRequests[i], requests);
        }

        return ComputeTotals(mergedRequests);
    }

    /// <summary>
    /// Counts requests and sums their ByteCount; a null array yields zero totals.
    /// </summary>
    private static RequestTotals ComputeTotals(AlignedIORequest[] requests)
    {
        RequestTotals totals = default(RequestTotals);
        foreach (AlignedIORequest request in (requests ?? new AlignedIORequest[0]))
        {
            totals.RequestCount++;
            totals.ByteCount += request.ByteCount;
        }

        return totals;
    }
}
