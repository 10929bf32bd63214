using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace VisualGDB
{
    /// <summary>
    /// A breakpoint that the session sets itself, not through GDB's breakpoint list (a session's
    /// IBreakpointItem, as the CMake script debugger's): the IDE's pending breakpoint and its one
    /// bound location at once. The item's Tag points back here, so a stop at it is reported with
    /// this object as the bound breakpoint (010 names it UnmanagedPendingBreakpoint).
    /// </summary>
    class UnmanagedPendingBreakpoint : ComHelperBase, IDebugPendingBreakpoint2, IDebugBoundBreakpoint2, IDebugBreakpointResolution2
    {
        private const int E_BP_DELETED = unchecked((int)0x80040060);

        readonly GDBDebugEngine engine;
        readonly IDebugProgram2 program;
        readonly IDebugBreakpointRequest2 request;
        readonly DebugSessionWrapper session;
        IBreakpointItem item;
        uint hitCount;
        PENDING_BP_STATE_INFO stateInfo;

        public UnmanagedPendingBreakpoint(GDBDebugEngine engine, IDebugProgram2 program, IDebugBreakpointRequest2 request, object breakpoint, DebugSessionWrapper session)
        {
            this.engine = engine;
            this.program = program;
            this.request = request;
            this.session = session;
            item = breakpoint as IBreakpointItem;
            if (item != null)
                item.Tag = this;
        }

        /// <summary>
        /// The session has set the breakpoint when it made it; binding tells the IDE that it is
        /// bound.
        /// </summary>
        public int Bind()
        {
            if (item == null)
                return E_BP_DELETED;
            engine.SendDebugEvent(new PendingBreakpointBoundEvent(program, this), false);
            return VSConstants.S_OK;
        }

        public int CanBind(out IEnumDebugErrorBreakpoints2 ppErrorEnum)
        {
            ppErrorEnum = null;
            return item == null ? E_BP_DELETED : VSConstants.S_OK;
        }

        /// <summary>
        /// The session removes the breakpoint; every later call returns E_BP_DELETED.
        /// </summary>
        public int Delete()
        {
            if (item == null)
                return VSConstants.S_OK;
            try
            {
                item.Reset();
                item = null;
                return VSConstants.S_OK;
            }
            catch
            {
                return VSConstants.E_FAIL;
            }
        }

        public int Enable(int fEnable)
        {
            if (item == null)
                return E_BP_DELETED;
            try
            {
                item.IsBreakpointEnabled = fEnable != 0;
                return VSConstants.S_OK;
            }
            catch
            {
                return VSConstants.E_FAIL;
            }
        }

        public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
        {
            ppEnum = PendingBreakpoint.CreateBoundEnumerator(item == null ? new IDebugBoundBreakpoint2[0] : new IDebugBoundBreakpoint2[] { this });
            return VSConstants.S_OK;
        }

        public int EnumErrorBreakpoints(enum_BP_ERROR_TYPE bpErrorType, out IEnumDebugErrorBreakpoints2 ppEnum)
        {
            ppEnum = null;
            return VSConstants.S_FALSE;
        }

        public int GetBreakpointRequest(out IDebugBreakpointRequest2 ppBPRequest)
        {
            ppBPRequest = request;
            return VSConstants.S_OK;
        }

        public int GetState(PENDING_BP_STATE_INFO[] pState)
        {
            if (item == null)
                return E_BP_DELETED;
            stateInfo.state = item.IsBreakpointEnabled ? enum_PENDING_BP_STATE.PBPS_ENABLED : enum_PENDING_BP_STATE.PBPS_DISABLED;
            pState[0] = stateInfo;
            return VSConstants.S_OK;
        }

        public int GetState(enum_BP_STATE[] pState)
        {
            if (item == null)
            {
                pState[0] = enum_BP_STATE.BPS_DELETED;
                return VSConstants.S_OK;
            }
            pState[0] = item.IsBreakpointEnabled ? enum_BP_STATE.BPS_ENABLED : enum_BP_STATE.BPS_DISABLED;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The session's breakpoints have no conditions: only an unconditional one is accepted.
        /// </summary>
        public int SetCondition(BP_CONDITION bpCondition)
        {
            if (item == null)
                return E_BP_DELETED;
            return bpCondition.styleCondition == enum_BP_COND_STYLE.BP_COND_NONE ? VSConstants.S_OK : VSConstants.E_NOTIMPL;
        }

        /// <summary>
        /// The session's breakpoints have no pass counts: only none is accepted.
        /// </summary>
        public int SetPassCount(BP_PASSCOUNT bpPassCount)
        {
            if (item == null)
                return E_BP_DELETED;
            return bpPassCount.stylePassCount == enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_NONE ? VSConstants.S_OK : VSConstants.E_NOTIMPL;
        }

        public int Virtualize(int fVirtualize)
        {
            if (item == null)
                return E_BP_DELETED;
            if (fVirtualize != 0)
                stateInfo.Flags |= enum_PENDING_BP_STATE_FLAGS.PBPSF_VIRTUALIZED;
            else
                stateInfo.Flags &= ~enum_PENDING_BP_STATE_FLAGS.PBPSF_VIRTUALIZED;
            return VSConstants.S_OK;
        }

        public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBreakpoint)
        {
            ppPendingBreakpoint = this;
            return VSConstants.S_OK;
        }

        public int GetBreakpointResolution(out IDebugBreakpointResolution2 ppBPResolution)
        {
            ppBPResolution = this;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The count that the IDE last set (SetHitCount); the session does not count hits itself.
        /// </summary>
        public int GetHitCount(out uint pdwHitCount)
        {
            pdwHitCount = hitCount;
            return item == null ? E_BP_DELETED : VSConstants.S_OK;
        }

        public int SetHitCount(uint dwHitCount)
        {
            hitCount = dwHitCount;
            return item == null ? E_BP_DELETED : VSConstants.S_OK;
        }

        public int GetBreakpointType(enum_BP_TYPE[] pBPType)
        {
            pBPType[0] = enum_BP_TYPE.BPT_CODE;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The breakpoint is at a source line of the session, which has no code address: the
        /// resolution names its program only.
        /// </summary>
        public int GetResolutionInfo(enum_BPRESI_FIELDS dwFields, BP_RESOLUTION_INFO[] pBPResolutionInfo)
        {
            enum_BPRESI_FIELDS set = 0;
            if ((dwFields & enum_BPRESI_FIELDS.BPRESI_PROGRAM) != 0)
            {
                pBPResolutionInfo[0].pProgram = program;
                set |= enum_BPRESI_FIELDS.BPRESI_PROGRAM;
            }
            pBPResolutionInfo[0].dwFields = set;
            return VSConstants.S_OK;
        }
    }
}
