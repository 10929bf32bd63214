/*
 * Represents one debugger memory address for the Visual Studio debug-engine interfaces. It holds
 * the session, the address and the base address of the chain it was derived from. Add and Subtract
 * create new contexts offset from this one and pass this one as parent, so the base address
 * carries over. Compare scans candidate contexts for the first that meets a requested relation.
 * GetName and GetInfo turn the address into text through the session.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Text;
using global::Microsoft.VisualStudio.Debugger.Interop;
using global::VisualGDBExtensibility;
using global::VisualGDB.VSPackage;

class MemoryContext : global::VisualGDB.ComHelperBase, global::Microsoft.VisualStudio.Debugger.Interop.IDebugMemoryContext2
{
    protected DebugSession session;
    protected ulong address;
    /// <summary>
    /// A context created without a parent uses its own address as the base, and a derived one
    /// copies its parent's base. For example, a root at 0x1000 keeps base 0x1000 after Add(0x10)
    /// yields a context at 0x1010.
    /// </summary>
    protected ulong baseAddress;
    public DebugProperty memory;
    public bool isMarked;
    public ulong BaseAddress
    {
        get
        {
            return baseAddress;
        }
    }
    /// <summary>
    /// Only the parent's base address is read here; the parent itself is not kept.
    /// </summary>
    public MemoryContext(DebugSession session, ulong address, MemoryContext parent)
    {
        this.session = session;
        this.address = address;
        if (parent == null)
        {
            baseAddress = address;
            return;
        }
        baseAddress = parent.baseAddress;
    }
    public ulong Address
    {
        get
        {
            return this.address;
        }
    }
    /// <summary>
    /// When called on a SourceContext the result is also a SourceContext, built with a null third
    /// argument and a default FrameLocation, so only the shifted address and the parent come from
    /// this context. The method returns 0 in both branches.
    /// </summary>
    public int Add(ulong offset, out IDebugMemoryContext2 context)
    {
        if (this is SourceContext)
            context = new SourceContext(session, this.address + offset, null, this, default(FrameLocation));
        else
            context = new MemoryContext(session, this.address + offset, this);
        return 0;
    }
    public int Compare(enum_CONTEXT_COMPARE compare, IDebugMemoryContext2[] contexts, uint count, out uint foundIndex)
    {
        var ak = compare;
        DebugStateTracker.a((DebugStateContext)null);
        // The first index whose candidate meets the relation wins. The test reads the candidate
        // against this context. For example, with CONTEXT_LESS_THAN, a candidate at 0x100 matches
        // when this address is 0x200.
        for (uint i = 0; i < count; i++)
        {
            // Candidates that are not SourceContext instances, including null entries, are skipped
            // and can never match.
            var ae = contexts[i] as SourceContext;
            if (ae != null)
            {
                bool eq;
                switch (ak)
                {
                    case enum_CONTEXT_COMPARE.CONTEXT_EQUAL:
                        eq = ae.address == this.address;
                        break;
                    case enum_CONTEXT_COMPARE.CONTEXT_LESS_THAN:
                        eq = ae.address < this.address;
                        break;
                    case enum_CONTEXT_COMPARE.CONTEXT_GREATER_THAN:
                        eq = ae.address > this.address;
                        break;
                    case enum_CONTEXT_COMPARE.CONTEXT_LESS_THAN_OR_EQUAL:
                        eq = ae.address <= this.address;
                        break;
                    case enum_CONTEXT_COMPARE.CONTEXT_GREATER_THAN_OR_EQUAL:
                        eq = ae.address >= this.address;
                        break;
                    case enum_CONTEXT_COMPARE.CONTEXT_SAME_FUNCTION:
                        var f1 = session.h_4().d_2(this.address);
                        var f2 = session.h_4().d_2(ae.address);
                        eq = f1.c() && f1.d == f2.d;
                        break;
                    // An unsupported relation ends the search at once with a failure code,
                    // whatever the earlier candidates were.
                    default:
                        foundIndex = 0;
                        return unchecked((int)0x80004001);
                }
                if (eq)
                {
                    foundIndex = i;
                    return 0;
                }
            }
        }
        // With no match, foundIndex is 0 and the result is 1 (S_FALSE), which sets not-found apart
        // from success.
        foundIndex = 0;
        return 1;
    }

    public int GetName(out string name)
    {
        name = session.h_4().g_2(this.address, 0);
        return 0;
    }

    public int Subtract(ulong offset, out IDebugMemoryContext2 context)
    {
        if (this is SourceContext)
            context = new SourceContext(session, this.address - offset, null, this, default(FrameLocation));
        else
            context = new MemoryContext(session, this.address - offset, this);
        return 0;
    }

    /// <summary>
    /// Only ao[0] is filled. Requested flags are OR-ed into its dwFields, so flags already set are
    /// kept. The absolute address is always overwritten, while the address and offset strings are
    /// written only when ao[0] does not already hold one.
    /// </summary>
    public virtual int GetInfo(enum_CONTEXT_INFO_FIELDS dwFields, CONTEXT_INFO[] ao)
    {
        if ((dwFields & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE) != 0)
        {
            ao[0].dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE;
            ao[0].bstrAddressAbsolute = session.h_4().g_2(this.address, 0);
        }
        if ((dwFields & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS) != 0)
        {
            ao[0].dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS;
            if (ao[0].bstrAddress == null)
                ao[0].bstrAddress = session.h_4().g_2(this.address, 0);

        }
        if ((dwFields & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET) != 0)
        {
            ao[0].dwFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET;
            if (ao[0].bstrAddressOffset == null)
                ao[0].bstrAddressOffset = session.h_4().g_2(this.address, 0);
        }

        return 0;
    }
}
