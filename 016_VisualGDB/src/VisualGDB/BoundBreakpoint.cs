/*
 * Exposes one resolved address of a pending breakpoint to the Visual Studio debugger, and acts as
 * its own resolution object. Type, hit count, condition and pass count calls are forwarded to the
 * owning PendingBreakpoint. Enabling and disabling act on the single location, and only when that
 * location implements IBreakpointLocationState. PendingBreakpoint creates these objects in Bind
 * and CollectItems and sets isStale and isRemoved while it refreshes them. The constructor stores
 * the object in the location's UserData so that later refreshes can match it.
 */
using Microsoft.VisualStudio.Debugger.Interop;
using System.Runtime.InteropServices;
using VisualGDBExtensibility;
using Microsoft.VisualStudio;

namespace VisualGDB
{
    class BoundBreakpoint : ComHelperBase, IDebugBoundBreakpoint2, IDebugBreakpointResolution2
    {
        /// <summary>
        /// Returned whenever the owning breakpoint or this location is gone.
        /// </summary>
        private const int E_BP_DELETED = unchecked((int)0x80040060);

        /// <summary>
        /// Yields 0 when there is no location. PendingBreakpoint.FindBreakpoints matches this value
        /// against a location id.
        /// </summary>
        public ulong Address
        {
            get
            {
                return underlying == null ? 0 : underlying.Address;
            }
        }

        /// <summary>
        /// Set and cleared by the owner's CollectItems: it is set on every bound object before a
        /// refresh and cleared again when the location is still reported.
        /// </summary>
        internal bool isStale;
        /// <summary>
        /// Set when a refresh drops this location, after which Delete returns at once.
        /// </summary>
        internal bool isRemoved;
        readonly PendingBreakpoint breakpoint;
        readonly GdbSession2.BreakpointManager.AddressRange underlying;
        readonly DebugSessionWrapper params_s;
        /// <summary>
        /// Code context resolved once at construction and reused by GetResolutionInfo while the
        /// address still matches.
        /// </summary>
        CodeContext cachedLocation;

        public BoundBreakpoint(PendingBreakpoint pending, GdbSession2.BreakpointManager.AddressRange location, DebugSessionWrapper session)
        {
            breakpoint = pending;
            underlying = location;
            params_s = session;

            // The location is dereferenced here, so the constructor needs a non-null location even
            // though Address allows for null.
            cachedLocation = new CodeContext(session, location.Address, null, null, default(DefaultMarker));
            cachedLocation.ResolveLocation();

            // Registers itself with the location, so CollectItems can find this object again
            // through its UserData.
            if (location is GdbSession2.BreakpointManager.IBreakpointLocationState state)
                state.UserData = this;
        }

        public int GetBreakpointType(enum_BP_TYPE[] pBPType)
        {
            return breakpoint.GetBreakpointType(pBPType);
        }

        /// <summary>
        /// Only the location field is ever filled, even when the caller asks for other fields. The
        /// returned dwFields tells the caller which fields were set.
        /// </summary>
        public int GetResolutionInfo(enum_BPRESI_FIELDS dwFields, BP_RESOLUTION_INFO[] pBPResolutionInfo)
        {
            var bp = breakpoint.Target;

            // Target becomes null once the pending breakpoint is deleted.
            if (bp == null)
                return E_BP_DELETED;

            enum_BPRESI_FIELDS wf = dwFields, set = 0;

            if ((wf & enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION) != 0)
            {
                if (bp.Request2.IsWatch)
                {
                    pBPResolutionInfo[0].bpResLocation.bpType = (uint)enum_BP_TYPE.BPT_DATA;
                    // Watch breakpoints report the formatted address as a newly allocated BSTR, or
                    // "???" when the session has no memory provider.
                    pBPResolutionInfo[0].bpResLocation.unionmember1 = Marshal.StringToBSTR(params_s.GetMemoryProvider()?.FormatAddress(this.underlying.Address, 0) ?? "???");
                }
                else
                {
                    pBPResolutionInfo[0].bpResLocation.bpType = (uint)enum_BP_TYPE.BPT_CODE;

                    var cachedLoc = cachedLocation;

                    IDebugCodeContext2 ctx;

                    // If the address differs from the cached one, a new context is built without
                    // calling ResolveLocation on it.
                    if (cachedLoc != null && cachedLoc.Address == this.underlying.Address)
                        ctx = cachedLoc;
                    else
                        ctx = new CodeContext(params_s, this.underlying.Address, null, null, default(DefaultMarker));

                    // Hands the caller an interface pointer to the context.
                    pBPResolutionInfo[0].bpResLocation.unionmember1 = Marshal.GetComInterfaceForObject(ctx, typeof(IDebugCodeContext2));
                }

                set |= enum_BPRESI_FIELDS.BPRESI_BPRESLOCATION;
            }

            pBPResolutionInfo[0].dwFields = set;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Does not remove anything from GDB. It only disables this location, and it does nothing
        /// once a refresh has already removed it.
        /// </summary>
        public int Delete()
        {
            try
            {
                if (this.isRemoved)
                    return VSConstants.S_OK;

                if (underlying is GdbSession2.BreakpointManager.IBreakpointLocationState state)
                    state.Enabled = false;
                return VSConstants.S_OK;
            }
            catch
            {
                return VSConstants.E_FAIL;
            }
        }

        public int Enable(int fEnable)
        {
            if (underlying == null)
                return E_BP_DELETED;

            try
            {
                // A location without the state interface is left unchanged, and the call still
                // reports success.
                if (underlying is GdbSession2.BreakpointManager.IBreakpointLocationState state)
                state.Enabled = fEnable != 0;
                return VSConstants.S_OK;
            }
            catch (BreakpointBindException)
            {
                return E_BP_DELETED;
            }
            catch
            {
                return VSConstants.E_FAIL;
            }
        }

        public int GetBreakpointResolution(out IDebugBreakpointResolution2 ppBPResolution)
        {
            ppBPResolution = this;
            return VSConstants.S_OK;
        }

        public int GetHitCount(out uint pdwHitCount)
        {
            return breakpoint.GetHitCount(out pdwHitCount);
        }

        public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBreakpoint)
        {
            ppPendingBreakpoint = breakpoint;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Starts from the owner's state. Only an enabled or disabled state is then replaced by
        /// this location's flag, and a location without the state interface counts as enabled.
        /// Example: owner BPS_ENABLED and location Enabled false gives BPS_DISABLED. A deleted
        /// owner's error code passes through unchanged.
        /// </summary>
        public int GetState(enum_BP_STATE[] pState)
        {
            int result = breakpoint.GetBoundState(pState);

            if (underlying != null && (pState[0] == enum_BP_STATE.BPS_ENABLED || pState[0] == enum_BP_STATE.BPS_DISABLED))
                pState[0] = (underlying as GdbSession2.BreakpointManager.IBreakpointLocationState)?.Enabled != false ? enum_BP_STATE.BPS_ENABLED : enum_BP_STATE.BPS_DISABLED;

            return result;
        }
        /// <summary>
        /// Conditions, hit counts and pass counts apply to the whole pending breakpoint, not to
        /// this one address.
        /// </summary>
        public int SetCondition(BP_CONDITION bpCondition)
        {
            return breakpoint.SetCondition(bpCondition);
        }

        public int SetHitCount(uint dwHitCount)
        {
            return breakpoint.SetHitCount(dwHitCount);
        }

        public int SetPassCount(BP_PASSCOUNT bpPassCount)
        {
            return breakpoint.SetPassCount(bpPassCount);
        }
    }
}
