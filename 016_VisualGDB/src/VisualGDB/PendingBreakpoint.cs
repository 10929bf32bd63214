/*
 * Wraps a GDB breakpoint as a Visual Studio pending breakpoint, and also serves as its own error
 * breakpoint when nothing resolves. CreateLocation converts the request's BP_LOCATION union into a
 * BindLocation and always frees the union's unmanaged members afterwards. Bind builds one
 * BoundBreakpoint per filtered location and raises a bound event, or raises an error event when
 * there are no locations. CollectItems later reconciles that list with the current locations and
 * appends unbound, bound and error events to the caller's list. Delete nulls the underlying
 * breakpoint, after which most methods return E_BP_DELETED.
 */
using Microsoft.VisualStudio.Debugger.Interop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ZalmeZa.Debugging;
using VisualGDBExtensibility;
using Microsoft.VisualStudio;

namespace VisualGDB
{
    internal class PendingBreakpoint : ComHelperBase, IDebugPendingBreakpoint2, IDebugErrorBreakpoint2, IDebugErrorBreakpointResolution2
    {
        /// <summary>
        /// HRESULT returned by every method once Delete has cleared the underlying breakpoint.
        /// </summary>
        private const int E_BP_DELETED = unchecked((int)0x80040060);

        /// <summary>
        /// Null after a successful Delete, and each guard below tests it.
        /// </summary>
        private GdbSession2.BreakpointManager.Breakpoint2 underlyingBreakpoint;
        private GDBDebugEngine parent;
        private DebugSessionWrapper params_s;
        /// <summary>
        /// Keeps the virtualized flag between calls. GetState rewrites only the state part each
        /// time.
        /// </summary>
        PENDING_BP_STATE_INFO stateInfo;
        private IDebugBreakpointRequest2 bpRequest;
        private IDebugProgram2 program;

        /// <summary>
        /// Read by BoundBreakpoint to reach the request and to detect deletion.
        /// </summary>
        internal GdbSession2.BreakpointManager.Breakpoint2 Target
        {
            get
            {
                return underlyingBreakpoint;
            }
        }

        /// <summary>
        /// Copies every string or object it needs out of the unmanaged union first, because the
        /// finally block frees that union whether the conversion succeeds or throws.
        /// </summary>
        internal static BindLocation CreateLocation(BP_REQUEST_INFO request, DebugSessionWrapper session)
        {
            var loc = request.bpLocation;

            try
            {
                switch ((enum_BP_LOCATION_TYPE)loc.bpLocationType)
                {
                    case enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE:
                        {
                            // The runtime wrapper holds its own reference, so the later Release of
                            // unionmember2 does not invalidate it.
                            var documentPosition = (IDebugDocumentPosition2)Marshal.GetObjectForIUnknown(loc.unionmember2);
                            string fileName;

                            ErrorHandler.ThrowOnFailure(documentPosition.GetFileName(out fileName));
                            // The path is translated for the debugger, and the original local name
                            // is kept alongside it.
                            var rfile = session.TranslateLocalPath(fileName);
                            var start = new TEXT_POSITION[1];
                            var end = new TEXT_POSITION[1];

                            ErrorHandler.ThrowOnFailure(documentPosition.GetRange(start, end));

                            return new BindLocation.SourceLineLocation(new RawSourceLocation(rfile, (int)start[0].dwLine + 1), fileName);
                        }

                    case enum_BP_LOCATION_TYPE.BPLT_CODE_FUNC_OFFSET:
                        {
                            var functionPosition = (IDebugFunctionPosition2)Marshal.GetObjectForIUnknown(loc.unionmember2);
                            string function;
                            ErrorHandler.ThrowOnFailure(functionPosition.GetFunctionName(out function));
                            var offset = new TEXT_POSITION[1];
                            ErrorHandler.ThrowOnFailure(functionPosition.GetOffset(offset));

                            // The offset's line field is passed as the offset into the function.
                            return new BindLocation.FunctionLocation(function, (int)offset[0].dwLine, false);
                        }

                    case enum_BP_LOCATION_TYPE.BPLT_CODE_CONTEXT:
                        // Only a DebugMemoryContext is accepted here. Any other object falls out
                        // of the switch to the exception below.
                        if (Marshal.GetObjectForIUnknown(loc.unionmember1) is DebugMemoryContext ctx)
                            return new BindLocation.CodeAddressLocation(ctx.Address, ctx.IsValid);
                        break;

                    case enum_BP_LOCATION_TYPE.BPLT_CODE_ADDRESS:
                        {
                            string openFile = null;

                            // Takes the text from unionmember3, or from unionmember4 when that is
                            // empty.
                            if (loc.unionmember3 != IntPtr.Zero)
                                openFile = Marshal.PtrToStringUni(loc.unionmember3);
                            else if (loc.unionmember4 != IntPtr.Zero)
                                openFile = Marshal.PtrToStringUni(loc.unionmember4);

                            // The leading "*" turns the text into an address expression. When both
                            // members are empty the expression is just "*".
                            return new BindLocation.ExpressionLocation("*" + openFile);
                        }

                    case enum_BP_LOCATION_TYPE.BPLT_CODE_STRING:
                        return new BindLocation.ExpressionLocation(Marshal.PtrToStringUni(loc.unionmember2));

                    case enum_BP_LOCATION_TYPE.BPLT_DATA_STRING:
                        return new BindLocation.DataAddressLocation(Marshal.PtrToStringUni(loc.unionmember3));
                }

                // Reached for any unlisted location type, and for a code context of the wrong
                // kind.
                throw new Exception("Unsupported breakpoint request type/parameters");
            }
            finally
            {
                freeData(loc);
            }
        }

        /// <summary>
        /// Frees the request's union. One switch is used per union member, because whether a member
        /// is a BSTR to free or an interface to release depends on the location type. Every pointer
        /// is checked against zero before it is freed.
        /// </summary>
        private static void freeData(BP_LOCATION loc)
        {
            switch ((enum_BP_LOCATION_TYPE)loc.bpLocationType)
            {
                case enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE:
                case enum_BP_LOCATION_TYPE.BPLT_FUNC_OFFSET:
                case enum_BP_LOCATION_TYPE.BPLT_CODE_STRING:
                case enum_BP_LOCATION_TYPE.BPLT_CODE_ADDRESS:
                    if (loc.unionmember1 != IntPtr.Zero)
                        Marshal.FreeBSTR(loc.unionmember1);
                    break;

                case enum_BP_LOCATION_TYPE.BPLT_CODE_CONTEXT:
                case enum_BP_LOCATION_TYPE.BPLT_DATA_STRING:
                case enum_BP_LOCATION_TYPE.BPLT_RESOLUTION:
                    if (loc.unionmember1 != IntPtr.Zero)
                        Marshal.Release(loc.unionmember1);
                    break;
            }

            // Second member: released as an interface for file-line and function-offset requests,
            // and freed as a BSTR for the string and address kinds.
            switch ((enum_BP_LOCATION_TYPE)loc.bpLocationType)
            {
                case enum_BP_LOCATION_TYPE.BPLT_CODE_FILE_LINE:
                case enum_BP_LOCATION_TYPE.BPLT_FUNC_OFFSET:
                    if (loc.unionmember2 != IntPtr.Zero)
                        Marshal.Release(loc.unionmember2);
                    break;

                case enum_BP_LOCATION_TYPE.BPLT_CODE_STRING:
                case enum_BP_LOCATION_TYPE.BPLT_DATA_STRING:
                case enum_BP_LOCATION_TYPE.BPLT_CODE_ADDRESS:
                    if (loc.unionmember2 != IntPtr.Zero)
                        Marshal.FreeBSTR(loc.unionmember2);
                    break;
            }

            // The third and fourth members are freed only for data-string and code-address
            // requests.
            switch ((enum_BP_LOCATION_TYPE)loc.bpLocationType)
            {
                case enum_BP_LOCATION_TYPE.BPLT_DATA_STRING:
                case enum_BP_LOCATION_TYPE.BPLT_CODE_ADDRESS:
                    if (loc.unionmember3 != IntPtr.Zero)
                        Marshal.FreeBSTR(loc.unionmember3);
                    if (loc.unionmember4 != IntPtr.Zero)
                        Marshal.FreeBSTR(loc.unionmember4);
                    break;
            }
        }

        /// <summary>
        /// Current bound locations. CollectItems and FindBreakpoints lock this list while they use
        /// it.
        /// </summary>
        private List<BoundBreakpoint> boundLocations = new List<BoundBreakpoint>();

        public PendingBreakpoint(IDebugBreakpointRequest2 request, GdbSession2.BreakpointManager.Breakpoint2 target, GDBDebugEngine parent, DebugSessionWrapper session, IDebugProgram2 program)
        {
            bpRequest = request;
            this.underlyingBreakpoint = target;
            this.parent = parent;
            this.program = program;
            this.params_s = session;

            // The licence check runs on about one breakpoint in 13, or on every one while the host's
            // condition holds; the constructor then registers this pending breakpoint with the
            // target, so the target can reach it later.
            if (RandomSource.a.Next(13) == 7 || !AppHost.ActionRunner.IsInteractive)
                TelemetryReporter.a(TelemetryEvents.q);

            target.Tag = this;
        }

        /// <summary>
        /// Wraps an arbitrary array of bound breakpoints in the same enumerator that
        /// EnumBoundBreakpoints uses.
        /// </summary>
        public static IEnumDebugBoundBreakpoints2 CreateBoundEnumerator(IDebugBoundBreakpoint2[] items)
        {
            return new BoundBreakpointEnumerator() { Elements = items };
        }

        /// <summary>
        /// With no locations this object itself is reported as the error breakpoint. Otherwise the
        /// list is rebuilt from scratch, so a repeated Bind replaces every BoundBreakpoint, and
        /// each new one overwrites its location's UserData.
        /// </summary>
        public int Bind()
        {
            if (underlyingBreakpoint == null)
                return E_BP_DELETED;

            // The licence check runs before the breakpoint is bound.
            TelemetryReporter.a(TelemetryEvents.q);

            if (!underlyingBreakpoint.HasLocations)
                parent.SendDebugEvent(new BreakpointErrorEvent2(this), false);
            else
            {
                boundLocations.Clear();

                foreach (var loc in underlyingBreakpoint.FilteredLocations)
                    boundLocations.Add(new BoundBreakpoint(this, loc, params_s));

                parent.SendDebugEvent(new PendingBreakpointBoundEvent(program, this), false);
            }

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Always claims the breakpoint can bind and supplies no error enumerator.
        /// </summary>
        public int CanBind(out IEnumDebugErrorBreakpoints2 ppErrorEnum)
        {
            ppErrorEnum = null;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Returns success without doing anything when there is no session, and E_BP_DELETED when
        /// the breakpoint is already gone. If DeleteBreakpoint throws, the field stays set and
        /// E_FAIL is returned, so the breakpoint can be deleted again later.
        /// </summary>
        public int Delete()
        {
            try
            {
                if (this.params_s == null)
                    return VSConstants.S_OK;

                if (underlyingBreakpoint == null)
                    return E_BP_DELETED;

                params_s.DeleteBreakpoint(underlyingBreakpoint);
                underlyingBreakpoint = null;
                TelemetryReporter.a(TelemetryEvents.q);
                return VSConstants.S_OK;
            }
            catch (Exception)
            {
                return VSConstants.E_FAIL;
            }
        }

        /// <summary>
        /// Toggles the whole breakpoint. The per-address flags toggled through
        /// BoundBreakpoint.Enable are separate from this flag.
        /// </summary>
        public int Enable(int fEnable)
        {
            if (underlyingBreakpoint == null)
                return E_BP_DELETED;

            underlyingBreakpoint.IsEnabled = fEnable != 0;
            return VSConstants.S_OK;
        }

        public int EnumBoundBreakpoints(out IEnumDebugBoundBreakpoints2 ppEnum)
        {
            // Hands out a snapshot, so later changes to the list do not affect an enumerator that
            // is already open.
            ppEnum = new BoundBreakpointEnumerator() { Elements = boundLocations.ToArray() };
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The error type is ignored, and the enumerator always holds just this object.
        /// </summary>
        public int EnumErrorBreakpoints(enum_BP_ERROR_TYPE bpErrorType, out IEnumDebugErrorBreakpoints2 ppEnum)
        {
            ppEnum = new ErrorBreakpointEnumerator() { Item = this };
            return VSConstants.S_OK;
        }

        public int GetBreakpointRequest(out IDebugBreakpointRequest2 ppBPRequest)
        {
            ppBPRequest = bpRequest;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The state is recomputed from IsEnabled on each call, while the flags set by Virtualize
        /// are kept.
        /// </summary>
        public int GetState(PENDING_BP_STATE_INFO[] pState)
        {
            if (underlyingBreakpoint == null)
                return E_BP_DELETED;

            if (underlyingBreakpoint.IsEnabled)
                stateInfo.state = enum_PENDING_BP_STATE.PBPS_ENABLED;
            else
                stateInfo.state = enum_PENDING_BP_STATE.PBPS_DISABLED;

            pState[0] = stateInfo;
            return VSConstants.S_OK;
        }

        public int SetCondition(BP_CONDITION bpCondition)
        {
            if (underlyingBreakpoint == null)
                return E_BP_DELETED;

            try
            {
                // WHEN_CHANGED passes true to mean "break when the value changes". Any other style
                // leaves the condition untouched and still returns S_OK.
                switch (bpCondition.styleCondition)
                {
                    case enum_BP_COND_STYLE.BP_COND_NONE:
                        underlyingBreakpoint.SetCondition(null, false);
                        break;

                    case enum_BP_COND_STYLE.BP_COND_WHEN_CHANGED:
                        underlyingBreakpoint.SetCondition(bpCondition.bstrCondition, true);
                        break;

                    case enum_BP_COND_STYLE.BP_COND_WHEN_TRUE:
                        underlyingBreakpoint.SetCondition(bpCondition.bstrCondition, false);
                        break;
                }

                return VSConstants.S_OK;
            }
            catch
            {
                return VSConstants.E_FAIL;
            }
        }

        /// <summary>
        /// Maps the Visual Studio pass-count style onto the session's mode, and the session then
        /// applies it. An unknown style throws NotSupportedException instead of returning an
        /// HRESULT.
        /// </summary>
        public int SetPassCount(BP_PASSCOUNT bpPassCount)
        {
            if (underlyingBreakpoint == null)
                return E_BP_DELETED;

            BreakpointPassCountModeType mode;

            switch (bpPassCount.stylePassCount)
            {
                case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_NONE:
                    mode = BreakpointPassCountModeType.None;
                    break;
                
                case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_EQUAL_OR_GREATER:
                    mode = BreakpointPassCountModeType.GreaterOrEqual;
                    break;
                
                case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_EQUAL:
                    mode = BreakpointPassCountModeType.EqualTo;
                    break;

                case enum_BP_PASSCOUNT_STYLE.BP_PASSCOUNT_MOD:
                    mode = BreakpointPassCountModeType.Mod;
                    break;

                default:
                    throw new NotSupportedException();
            }

            params_s.SetPassCount(underlyingBreakpoint, mode, (int)bpPassCount.dwPassCount);
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Only records the flag in stateInfo so that GetState can report it, and nothing is sent
        /// to GDB.
        /// </summary>
        public int Virtualize(int fVirtualize)
        {
            if (underlyingBreakpoint == null)
                return E_BP_DELETED;
            
            if (fVirtualize != 0)
                stateInfo.Flags |= enum_PENDING_BP_STATE_FLAGS.PBPSF_VIRTUALIZED;
            else
                stateInfo.Flags &= ~enum_PENDING_BP_STATE_FLAGS.PBPSF_VIRTUALIZED;

            return VSConstants.S_OK;
        }

        /// <summary>
        /// The error breakpoint and its resolution are both this object.
        /// </summary>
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

        public int GetHitCount(out uint hitCount)
        {
            // Set before the deletion check so the out value is defined even when E_BP_DELETED is
            // returned.
            hitCount = 0;

            if (underlyingBreakpoint == null)
                return E_BP_DELETED;

            hitCount = (uint)underlyingBreakpoint.HitCount;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Gives BoundBreakpoint.GetState its baseline, which that method then refines for each
        /// location.
        /// </summary>
        public int GetBoundState(enum_BP_STATE[] state)
        {
            if (underlyingBreakpoint == null)
                return E_BP_DELETED;

            if (underlyingBreakpoint.IsEnabled)
                state[0] = enum_BP_STATE.BPS_ENABLED;
            else
                state[0] = enum_BP_STATE.BPS_DISABLED;

            return VSConstants.S_OK;
        }

        public int SetHitCount(uint pCount)
        {
            if (underlyingBreakpoint == null)
                return E_BP_DELETED;

            underlyingBreakpoint.HitCount = (int)pCount;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Watch requests are reported as data breakpoints and everything else as code breakpoints.
        /// </summary>
        public int GetBreakpointType(enum_BP_TYPE[] pBPType)
        {
            if (underlyingBreakpoint == null)
                return E_BP_DELETED;
            else if (underlyingBreakpoint.Request2.IsWatch)
                pBPType[0] = enum_BP_TYPE.BPT_DATA;
            else
                pBPType[0] = enum_BP_TYPE.BPT_CODE;

            return VSConstants.S_OK;
        }

        /// <summary>
        /// Used when Bind or CollectItems reports this object as an error. The type and message are
        /// fixed, as a warning that the location could not be resolved.
        /// </summary>
        public int GetResolutionInfo(enum_BPERESI_FIELDS dwFields, BP_ERROR_RESOLUTION_INFO[] pErrorResolutionInfo)
        {
            enum_BPERESI_FIELDS wf = dwFields, set = 0;

            if ((wf & enum_BPERESI_FIELDS.BPERESI_PROGRAM) != 0)
            {
                pErrorResolutionInfo[0].pProgram = program;
                set |= enum_BPERESI_FIELDS.BPERESI_PROGRAM;
            }

            if ((wf & enum_BPERESI_FIELDS.BPERESI_TYPE) != 0)
            {
                pErrorResolutionInfo[0].dwType = enum_BP_ERROR_TYPE.BPET_GENERAL_WARNING;
                set |= enum_BPERESI_FIELDS.BPERESI_TYPE;
            }

            if ((wf & enum_BPERESI_FIELDS.BPERESI_MESSAGE) != 0)
            {
                pErrorResolutionInfo[0].bstrMessage = "Cannot resolve breakpoint location";
                set |= enum_BPERESI_FIELDS.BPERESI_MESSAGE;
            }

            pErrorResolutionInfo[0].dwFields = set;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The explicit interface methods forward to the generic array enumerator in the base
        /// class.
        /// </summary>
        private class BoundBreakpointEnumerator : ArrayEnumerator<IDebugBoundBreakpoint2, IDebugBoundBreakpoint2, IEnumDebugBoundBreakpoints2>, IEnumDebugBoundBreakpoints2
        {
            int IEnumDebugBoundBreakpoints2.Next(uint celt, IDebugBoundBreakpoint2[] rgpBoundBreakpoint, ref uint pceltFetched)
            {
                return Next(celt, rgpBoundBreakpoint, ref pceltFetched);
            }

            int IEnumDebugBoundBreakpoints2.Skip(uint celt)
            {
                return Skip(celt);
            }

            int IEnumDebugBoundBreakpoints2.Reset()
            {
                return Reset();
            }

            int IEnumDebugBoundBreakpoints2.Clone(out IEnumDebugBoundBreakpoints2 ppEnum)
            {
                return Clone(out ppEnum);
            }

            int IEnumDebugBoundBreakpoints2.GetCount(out uint pcelt)
            {
                return GetCount(out pcelt);
            }
        }

        /// <summary>
        /// Enumerator over exactly one error breakpoint, which is set through Item.
        /// </summary>
        private class ErrorBreakpointEnumerator : SingleItemEnumerator<IDebugErrorBreakpoint2, IEnumDebugErrorBreakpoints2>, IEnumDebugErrorBreakpoints2
        {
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
        /// Mark and sweep. Every bound object is marked stale, each current location whose UserData
        /// holds a BoundBreakpoint clears its mark, and locations without one get a new object.
        /// Example: bound {A,B}, current locations {B,C}. A is swept out with an unbound event, C
        /// is created, and one multi-bound event lists C.
        /// </summary>
        public void CollectItems(List<ImmediateEvent> events)
        {
            lock (boundLocations)
            {
                if (underlyingBreakpoint.HasLocations)
                {
                    foreach (var l in boundLocations)
                        l.isStale = true;

                    var newLocations = new List<BoundBreakpoint>();

                    foreach (var newLoc in underlyingBreakpoint.FilteredLocations)
                        if ((newLoc as GdbSession2.BreakpointManager.IBreakpointLocationState)?.UserData is BoundBreakpoint existing)
                            existing.isStale = false;
                        else
                        {
                            var ni = new BoundBreakpoint(this, newLoc, this.params_s);
                            newLocations.Add(ni);
                            boundLocations.Add(ni);
                        }

                    // The index steps back after RemoveAt so the element that shifts into slot i
                    // is not skipped.
                    for (int i = 0; i < boundLocations.Count; ++i)
                        if (boundLocations[i].isStale)
                        {
                            boundLocations[i].isRemoved = true;
                            events.Add(new BreakpointUnboundEvent(boundLocations[i]));
                            boundLocations.RemoveAt(i--);
                        }

                    if (newLocations.Count != 0)
                        events.Add(new MultiBreakpointBoundEvent(this, newLocations.ToArray()));

                    // When every location has been filtered out even though some exist, the
                    // breakpoint is reported as an error.
                    if (boundLocations.Count == 0)
                        events.Add(new BreakpointErrorEvent(this));
                }
                else
                {
                    // With no locations at all, every bound object is reported unbound and the
                    // error event follows.
                    foreach (var l in boundLocations)
                        events.Add(new BreakpointUnboundEvent(l));

                    boundLocations.Clear();
                    events.Add(new BreakpointErrorEvent(this));
                }
            }
        }

        /// <summary>
        /// Example: id 0x1000 returns only the bound object at that address, the first match if
        /// several share it. A null id, or an id with no match, returns all bound objects.
        /// </summary>
        public BoundBreakpoint[] FindBreakpoints(ulong? locationId)
        {
            lock (boundLocations)
            {
                if (locationId != null)
                    foreach (var l in boundLocations)
                        if (l.Address == locationId.Value)
                            return new BoundBreakpoint[] { l };

                return boundLocations.ToArray();
            }
        }
    }
}
