/*
 * Adapts plain .NET collections to the COM enumeration interfaces used by OLE data objects: one
 * yields STATDATA advise entries, the other yields the FORMATETC held by each FormatEtcEntry. Each
 * enumerator keeps the source collection and one live iterator over it. Next, Skip and Reset all
 * move that single iterator, while Clone builds a fresh enumerator over the same collection.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;

class AdviseEnumerator : IEnumSTATDATA
{
    IEnumerable AdviseList;
    /// <summary>
    /// Shared cursor for Next, Skip and Reset. Every item in AdviseList must be a boxed STATDATA,
    /// or the cast in Next throws InvalidCastException.
    /// </summary>
    IEnumerator Iterator;

    public AdviseEnumerator(IEnumerable AdviseList)
    {
        this.AdviseList = AdviseList;
        this.Iterator = AdviseList.GetEnumerator();
    }
    /// <summary>
    /// The clone starts at the beginning of AdviseList, not at this enumerator's current position.
    /// </summary>
    void IEnumSTATDATA.Clone(out IEnumSTATDATA ppenum)
    {
        ppenum = new AdviseEnumerator(AdviseList);
    }

    int IEnumSTATDATA.Next(uint celt, STATDATA[] rgelt, out uint pceltFetched)
    {
        uint TransferredCount = 0;
        // Every element taken from the iterator counts toward pceltFetched, even when rgelt has no
        // slot for it. Once the list is exhausted, the remaining iterations do nothing and S_FALSE is
        // returned.
        for (uint i = 0; i < celt; i++)
        {
            if (Iterator.MoveNext())
            {
                STATDATA Current = (STATDATA)Iterator.Current;

                TransferredCount++;
                if (rgelt == null || rgelt.Length <= i)
                    continue;

                rgelt[i] = Current;
            }
        }

        pceltFetched = TransferredCount;

        // Example: asking for 3 items when only 2 remain gives pceltFetched 2 and a result of
        // S_FALSE.
        return TransferredCount == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
    }

    int IEnumSTATDATA.Reset()
    {
        Iterator.Reset();
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Moves past up to celt items and returns S_OK even if the list runs out first.
    /// </summary>
    int IEnumSTATDATA.Skip(uint celt)
    {
        for (uint i = 0; i < celt; i++)
            Iterator.MoveNext();
        return VSConstants.S_OK;
    }
}

class FormatEnumerator : IEnumFORMATETC
{
    IEnumerable FORMATLIST;
    IEnumerator Iterator;
    /// <summary>
    /// Stored only so that Clone can give the copy the same direction.
    /// </summary>
    DATADIR dataDir;
    public FormatEnumerator(DATADIR inputFlags, IEnumerable FORMATLIST)
    {
        this.FORMATLIST = FORMATLIST;
        dataDir = inputFlags;
        this.Iterator = FORMATLIST.GetEnumerator();
    }
    void IEnumFORMATETC.Clone(out IEnumFORMATETC enumFormatEtc)
    {
        enumFormatEtc = new FormatEnumerator(dataDir, FORMATLIST);
    }

    /// <summary>
    /// Here pceltFetched is an array, so a null or empty array just skips reporting the count.
    /// </summary>
    int IEnumFORMATETC.Next(uint celt, FORMATETC[] rgelt, uint[] pceltFetched)
    {
        uint TransferredCount = 0;
        for (uint i = 0; i < celt; i++)
        {
            // Unlike AdviseEnumerator.Next, this loop stops at the first missing item instead of
            // running through all celt iterations.
            if (Iterator.MoveNext())
            {
                FormatEtcEntry Current = (FormatEtcEntry)Iterator.Current;

                TransferredCount++;
                if (rgelt != null && rgelt.Length > i)
                    rgelt[i] = Current.FormatEtc;
            }
            else
                break;
        }

        if (pceltFetched != null && pceltFetched.Length > 0) 
            pceltFetched[0] = TransferredCount;

        return TransferredCount == celt ? VSConstants.S_OK : VSConstants.S_FALSE;
    }

    int IEnumFORMATETC.Reset()
    {
        Iterator.Reset();
        return VSConstants.S_OK;
    }

    int IEnumFORMATETC.Skip(uint celt)
    {
        for (uint i = 0; i < celt; i++)
            Iterator.MoveNext();

        return VSConstants.S_OK;
    }
}
