/*
 * Pending breakpoint for a request that never binds, carrying an error message that the caller
 * supplies. Bind always raises an error event naming this object, which serves as its own error
 * breakpoint and resolution and reports a general error with that message. Delete and Enable
 * succeed without effect. Condition, pass count, virtualize and bound enumeration fail with
 * E_FAIL.
 */
using System.Linq;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;

namespace VisualGDB
{
    class UnresolvedBreakpoint : ComHelperBase, IDebugPendingBreakpoint2, IDebugErrorBreakpoint2, IDebugErrorBreakpointResolution2
    {
        /// <summary>
        /// The message is returned unchanged as the resolution's bstrMessage.
        /// </summary>
        public UnresolvedBreakpoint(GDBDebugEngine engine, IDebugBreakpointRequest2 request, string message)
        {
            this.engine = engine;
            bpRequest = request;
            errorMessage = message;
        }

        /// <summary>
        /// Every Bind, repeated or not, raises the same error event.
        /// </summary>
        public int Bind()
        {
            engine.SendDebugEvent(new BreakpointErrorEvent2(this), false);
            return VSConstants.S_OK;
        }

        public int CanBind(out IEnumDebugErrorBreakpoints2 ppErrorEnum)
        {
            ppErrorEnum = null;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// There is nothing to remove or toggle, so Delete and Enable report success without
        /// acting.
        /// </summary>
        public int Delete()
        {
            return VSConstants.S_OK;
        }

        public int Enable(int fEnable)
        {
            return VSConstants.S_OK;
        }

        /// <summary>
        /// No bound breakpoints can exist, so this fails and returns a null enumerator.
        /// </summary>
        public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
        {
            ppEnum = null;
            return VSConstants.E_FAIL;
        }

        /// <summary>
        /// The error type filter is ignored, and the enumerator always yields this object.
        /// </summary>
        public int EnumErrorBreakpoints(enum_BP_ERROR_TYPE bpErrorType, out IEnumDebugErrorBreakpoints2 ppEnum)
        {
            ppEnum = new UnresolvedErrorEnumerator() { Item = this };
            return VSConstants.S_OK;
        }

        public int GetBreakpointRequest(out IDebugBreakpointRequest2 ppBPRequest)
        {
            ppBPRequest = bpRequest;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Only the state field is written. The flags keep whatever the caller passed in.
        /// </summary>
        public int GetState(PENDING_BP_STATE_INFO[] pState)
        {
            pState[0].state = enum_PENDING_BP_STATE.PBPS_NONE;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Conditions, pass counts and virtualizing are refused because there is no underlying
        /// breakpoint to apply them to.
        /// </summary>
        public int SetCondition(BP_CONDITION bpCondition)
        {
            return VSConstants.E_FAIL;
        }

        public int SetPassCount(BP_PASSCOUNT bpPassCount)
        {
            return VSConstants.E_FAIL;
        }

        public int Virtualize(int fVirtualize)
        {
            return VSConstants.E_FAIL;
        }

        public int GetBreakpointResolution(out IDebugErrorBreakpointResolution2 ppErrorResolution)
        {
            ppErrorResolution = this;
            return VSConstants.S_OK;
        }

        public int GetPendingBreakpoint(out IDebugPendingBreakpoint2 ppPendingBreakpoint)
        {
            ppPendingBreakpoint = this;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Always reports a code breakpoint, even when the request was for data.
        /// </summary>
        public int GetBreakpointType(enum_BP_TYPE[] pBPType)
        {
            pBPType[0] = enum_BP_TYPE.BPT_CODE;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Unlike PendingBreakpoint, this reports an error rather than a warning, does not fill in
        /// the program field, and uses the stored message.
        /// </summary>
        public int GetResolutionInfo(enum_BPERESI_FIELDS dwFields, BP_ERROR_RESOLUTION_INFO[] pErrorResolutionInfo)
        {
            enum_BPERESI_FIELDS set = 0;

            if ((dwFields & enum_BPERESI_FIELDS.BPERESI_TYPE) != 0)
            {
                pErrorResolutionInfo[0].dwType = enum_BP_ERROR_TYPE.BPET_GENERAL_ERROR;
                set |= enum_BPERESI_FIELDS.BPERESI_TYPE;
            }

            if ((dwFields & enum_BPERESI_FIELDS.BPERESI_MESSAGE) != 0)
            {
                pErrorResolutionInfo[0].bstrMessage = errorMessage;
                set |= enum_BPERESI_FIELDS.BPERESI_MESSAGE;
            }

            pErrorResolutionInfo[0].dwFields = set;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Enumerator over the single error breakpoint. Its explicit interface methods forward to
        /// the generic base implementation.
        /// </summary>
        private class UnresolvedErrorEnumerator : SingleItemEnumerator<IDebugErrorBreakpoint2, IEnumDebugErrorBreakpoints2>, IEnumDebugErrorBreakpoints2
        {
            public UnresolvedErrorEnumerator()
            {
            }

            int IEnumDebugErrorBreakpoints2.Next(uint celt, IDebugErrorBreakpoint2[] rgpErrorBreakpoint, ref uint pceltFetched)
            {
                return Next(celt, rgpErrorBreakpoint, ref pceltFetched);
            }

            int IEnumDebugErrorBreakpoints2.Skip(uint celt)
            {
                return Skip(celt);
            }

            int IEnumDebugErrorBreakpoints2.Reset()
            {
                return Reset();
            }

            int IEnumDebugErrorBreakpoints2.Clone(out IEnumDebugErrorBreakpoints2 ppEnum)
            {
                return Clone(out ppEnum);
            }

            int IEnumDebugErrorBreakpoints2.GetCount(out uint pcelt)
            {
                return GetCount(out pcelt);
            }
        }

        /// <summary>
        /// The engine receives the error event on Bind, and the request is handed back by
        /// GetBreakpointRequest.
        /// </summary>
        private GDBDebugEngine engine;
        private IDebugBreakpointRequest2 bpRequest;
        private string errorMessage;
    }
}
