/*
 * Presents one GDB stack frame to the Visual Studio debugger, with the same object serving as the
 * frame, its expression context and a property node. The frame wraps an IStackFrame together with
 * the owning session and thread. The constructor asks the session for a FrameEvaluator bound to
 * that frame, and locals, registers, watch expressions and value assignment all go through it.
 * EnumProperties feeds the locals and register views, chosen by filter GUID, and keeps the locals
 * list for later calls. ParseText handles a few special $ commands itself and hands all other
 * text, split from any format suffix, to the evaluator. BuildFrameInfo assembles the call stack
 * row from the frame's function, module and source data.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDBExtensibility;

/// <summary>
/// Implements IDebugProperty2 so that GetDebugProperty and GetExpressionContext can both hand back
/// this same object. Most IDebugProperty2 members here return E_NOTIMPL; only children, memory
/// bytes and the type field do real work.
/// </summary>
internal class DebugStackFrame : VisualGDB.ComHelperBase, IDebugStackFrame2, IDebugExpressionContext2, IDebugProperty2
{
    DebugSession session;
    ThreadContext thread;
    readonly IStackFrame frame;
    int index;
    readonly FrameEvaluator evaluator;
    readonly SourceContext2 sourceInfo;
    /// <summary>
    /// Filled by the first locals enumeration and reused on every later one, so locals are read
    /// from the frame only once per DebugStackFrame instance. The same list object is handed to
    /// each later caller.
    /// </summary>
    List<DebugProperty> cachedLocals;
    /// <summary>
    /// File name and line found on the first preprocessing request in EvaluateExpressionForIDE.
    /// cachedLineNumber stays 0 if the document context has no readable source range.
    /// </summary>
    string cachedFileName;
    int cachedLineNumber;

    public DebugStackFrame(DebugSession session, ThreadContext thread, IStackFrame frame, int index)
    {
        this.session = session;
        sourceInfo = thread.SourceInfo;
        this.thread = thread;
        this.frame = frame;
        this.index = index;
        // Null when session is null, because the null-conditional operator skips the call.
        this.evaluator = session?.CreateFrameEvaluator(frame);
    }

    VariableNode CreateVariableNode(string name)
    {
        return new VariableNode(name, this);
    }

    /// <summary>
    /// Null when the thread has no warning object, so callers check it before MarkActivity or
    /// ClearPending.
    /// </summary>
    VisualGDB.GDBDebugEngine.NoRegisterGroupsWarning RegisterWarning => thread.RegisterWarning;

    #region Implementation of IDebugExpressionContext2

    /// <summary>
    /// Gets a collection of properties to display in the Watch or Locals windows.
    /// </summary>
    /// <param name="guidFilter">Type of property to return.</param>
    /// <param name="timeout">Not supported by this implementation.</param>
    /// <param name="elementsCount">Output count of the collection.</param>
    /// <param name="elementsEnumerator">Output enumerator of the collection.</param>
    /// <returns>S_OK if successful.</returns>
    public int EnumProperties(enum_DEBUGPROP_INFO_FLAGS flags, uint radix, ref Guid guidFilter, uint timeout, out uint elementsCount, out IEnumDebugPropertyInfo2 elementsEnumerator)
    {
        // Starts empty; for the locals filters it may be replaced by the cached list.
        var properties = new List<DebugProperty>();

        // Any of four filter GUIDs selects the locals view, and all four receive the same list.
        if (guidFilter == PropertyGuids.LocalsGuid || guidFilter == PropertyGuids.LocalsEnumGuid || guidFilter == PropertyGuids.LocalsListGuid || guidFilter == PropertyGuids.LocalsExtendedGuid)
        {
            if (cachedLocals != null)
                properties = cachedLocals;
            else
            {
                var locals = frame.GetLocals();
                // A null locals collection fails the call and leaves the cache unset, so the next
                // call reads the frame again.
                if (locals == null)
                {
                    elementsCount = 0;
                    elementsEnumerator = null;
                    return VSConstants.E_FAIL;
                }

                foreach (VisualGDBExpressions.IExpression param in locals)
                    properties.Add(new DebugProperty(session, null, param, evaluator, thread, null));

                cachedLocals = properties;
            }
        }
        else if (guidFilter == PropertyGuids.ChildrenGuid || guidFilter == PropertyGuids.ChildrenEnumGuid)
        {
            // Frames at level -1 get no register view.
            if (frame.Level == -1)
            {
                elementsCount = 0;
                elementsEnumerator = null;
                return VSConstants.E_FAIL;
            }

            // Registers are re-read on every request in the requested radix and, unlike locals,
            // are never cached.
            var registers = evaluator.GetRegisters((int)radix);
            // Tells the register-group warning object that registers were just queried.
            RegisterWarning?.MarkActivity();

            if (registers.Values == null)
            {
                elementsCount = 0;
                elementsEnumerator = null;
                return VSConstants.E_FAIL;
            }

            // Each register group becomes one expandable node whose children are that group's
            // registers. Each child gets ClearPending as its handler when a warning object exists,
            // and null otherwise.
            foreach (var group in RegisterGrouping.GroupRegisters(registers, null))
            {
                var node = CreateVariableNode(group.Name);
                foreach (var register in group.Registers)
                    node.AddChild(register.Name, register.Value, RegisterWarning != null ? new EventHandler(RegisterWarning.ClearPending) : null);

                properties.Add(new DebugProperty(session, null, node, evaluator, thread, null));
            }
        }
        else
        {
            // Any other filter, FrameGuid included, reports not implemented instead of an empty
            // list.
            elementsCount = 0;
            elementsEnumerator = null;
            return VSConstants.E_NOTIMPL;
        }

        elementsCount = (uint)properties.Count;
        // The count and the enumerator both come from the same list, so they always agree.
        elementsEnumerator = DebugProperty.CreateEnumerator(properties, flags, radix);

        return VSConstants.S_OK;
    }

    /// <summary>
    /// Gets the code context for this stack frame.
    /// </summary>
    /// <param name="ppCodeCxt">Output code context.</param>
    /// <returns>S_OK if successful.</returns>
    public int GetCodeContext(out IDebugCodeContext2 ppCodeCxt)
    {
        // Pseudo-frames and frames with address 0 are first mapped through their file and line,
        // and a document-based context is returned when that resolves.
        if (frame.IsPseudoFrame || frame.Address == 0)
        {
            var loc = frame.FileAndLine;
            var sourceLocation = session.ResolveSourceLocation(loc);
            if (sourceLocation != null)
            {
                ppCodeCxt = new GDBDocumentExpressionContext(session, sourceLocation);
                return VSConstants.S_OK;
            }
        }

        // A pseudo-frame whose location did not resolve fails here. A real frame with address 0
        // that did not resolve still falls through to an address context for address 0.
        if (frame.IsPseudoFrame)
        {
            ppCodeCxt = null;
            return VSConstants.E_FAIL;
        }

        // Address-based context built the same way as in GetDocumentContext.
        ppCodeCxt = new SourceContext(session, frame.Address, frame, null, default(FrameLocation));
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Gets a property that represents this stack frame.
    /// </summary>
    /// <param name="pDebugProp">Output property.</param>
    /// <returns>S_OK if successful.</returns>
    public int GetDebugProperty(out IDebugProperty2 pDebugProp)
    {
        pDebugProp = this;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Gets a source context for this stack frame.
    /// </summary>
    /// <param name="ppCxt">Output source context.</param>
    /// <returns>S_OK.</returns>
    public int GetDocumentContext(out IDebugDocumentContext2 ppCxt)
    {
        // Unlike GetCodeContext, this builds an address-based context every time, pseudo-frames
        // and address 0 included.
        ppCxt = new SourceContext(session, frame.Address, frame, null, default(FrameLocation));
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Gets an object that can evaluate expressions in this stack frame.
    /// </summary>
    /// <param name="ppExprCxt">Output expression context.</param>
    /// <returns>S_OK.</returns>
    public int GetExpressionContext(out IDebugExpressionContext2 ppExprCxt)
    {
        ppExprCxt = this;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Gets information that describes this stackframe.
    /// </summary>
    /// <param name="dwFieldSpec">Fields to return.</param>
    /// <param name="ouOutputFrameInfo">Output frame info.</param>
    /// <returns>S_OK.</returns>
    public int GetInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, FRAMEINFO[] ouOutputFrameInfo)
    {
        // Only the first element of the caller's array is filled.
        ouOutputFrameInfo[0] = BuildFrameInfo(dwFieldSpec, (int)nRadix);
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Gets name of the language associated with this stack frame.
    /// </summary>
    /// <param name="pbstrLanguage">Output language name.</param>
    /// <param name="pguidLanguage">Output language GUID.</param>
    /// <returns>S_OK.</returns>
    public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
    {
        var info = frame.GetLanguageNameAndGUID();
        pbstrLanguage = info.Name;
        pguidLanguage = info.GUID;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Returns the name of this stack frame.
    /// </summary>
    /// <param name="pbstrName">Output string representation of this stack frame.</param>
    /// <returns>S_OK.</returns>
    public int GetName(out string pbstrName)
    {
        // Without a function name, the address is formatted by the memory service. "???" is used
        // when there is no session or memory service or the formatting gives null.
        if (frame.FunctionName != null)
            pbstrName = frame.FunctionName;
        else
            pbstrName = session?.GetMemoryService()?.FormatAddress(frame.Address, 0) ?? "???";
        return VSConstants.S_OK;
    }

    public int GetPhysicalStackRange(out ulong start, out ulong end)
    {
        // Both ends are set to the frame's address, so the reported range is empty.
        start = end = frame.Address;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Returns the thread that executes this stack frame.
    /// </summary>
    /// <param name="ppThread">Output thread.</param>
    /// <returns>S_OK.</returns>
    public int GetThread(out IDebugThread2 ppThread)
    {
        ppThread = this.thread;
        return VSConstants.S_OK;
    }

    #endregion

    public FRAMEINFO BuildFrameInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, int nRadix)
    {
        FRAMEINFO info = new FRAMEINFO();
        if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FRAME) != 0)
        {
            info.m_pFrame = this; // must be the stack frame context
            info.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FRAME;
        }

        // May be null. It drives the module-plus-offset name and the module pointer field below.
        IDebugModule module = frame.OptionalModule;

        if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME) != 0)
        {
            if (frame.FunctionName == null)
            {
                // When the module base is known, an unnamed frame shows as module plus offset. For
                // example, base 0x400000 and address 0x401234 give "ShortName + 0x1234".
                if (module != null && module.StartAddress != 0)
                {
                    ulong offsetFromBase = frame.Address - module.StartAddress;
                    info.m_bstrFuncName = String.Format("{0} + 0x{1:x}", module.ShortName, offsetFromBase);
                }
                else if (frame.ModuleName != null)
                    info.m_bstrFuncName = session.GetMemoryService()?.FormatAddress(frame.Address, 0) + String.Format(" (in {0})", frame.ModuleName);
                else
                    info.m_bstrFuncName = session.GetMemoryService()?.FormatAddress(frame.Address, 0) ?? "???";
            }
            else
            {
                string baseFunc;
                // The module prefix is added only when requested and the module name is known.
                // Names that already contain '!' are kept as they are; otherwise the result of
                // PathHelper.GetFileName2 on the module name is joined to the function name with
                // '!'.
                if (((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_MODULE) != 0) && frame.ModuleName != null)
                {
                    if (frame.FunctionName.Contains("!"))
                        baseFunc = String.Format("{0}", frame.FunctionName);
                    else
                        baseFunc = String.Format("{0}!{1}", PathHelper.GetFileName2(frame.ModuleName), frame.FunctionName);
                }
                else
                    baseFunc = frame.FunctionName;

                // The flags choose whether argument names, values or both go into the hint. An
                // empty hint leaves the name without parentheses, so "main" stays "main" rather
                // than "main()".
                string args = frame.BuildArgumentsHint((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_ARGS_NAMES) != 0, (dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_ARGS_VALUES) != 0);
                if (!String.IsNullOrEmpty(args))
                    baseFunc = baseFunc + "(" + args + ")";

                info.m_bstrFuncName = baseFunc;
            }

            info.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FUNCNAME;
        }

        if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_LANGUAGE) != 0)
        {
            // The language GUID is discarded. The field is flagged valid only when a language name
            // came back.
            Guid guid = Guid.Empty;
            GetLanguageInfo(ref info.m_bstrLanguage, ref guid);
            if (info.m_bstrLanguage != null)
                info.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_LANGUAGE;
        }

        if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO) != 0)
        {
            var fileName = frame.FileAndLine.File;
            // Debug info counts as present exactly when the frame's source file is valid.
            info.m_fHasDebugInfo = fileName.IsValid ? 1 : 0;
            info.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO;
        }

        if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_MODULE) != 0)
        {
            info.m_bstrModule = frame.ModuleName;
            info.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_MODULE;
        }

        // The module pointer is set only when the frame has a module object; the engine's
        // GetOrCreateModule supplies the object handed out.
        if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_DEBUG_MODULEP) != 0 && module != null)
        {
            info.m_pModule = thread.Engine.GetOrCreateModule(module);
            info.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_DEBUG_MODULEP;
        }

        if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FLAGS) != 0 && frame.IsPseudoFrame)
        {
            info.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FLAGS;
            // Only pseudo-frames fill the flags field, always with the value 1.
            info.m_dwFlags = 1;
        }

        return info;
    }

    private string EvaluateExpressionForIDE(string expression)
    {
        // Needs an active package instance and its C++ language service. Without one, this returns
        // null, which the $PREPROCESS path in ParseText turns into an error.
        var languageService = VisualGDB.VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(true, null)?.GetCppLanguageServiceInstance();
        if (languageService == null)
            return null;

        // File and line are looked up once through GetDocumentContext and reused for every later
        // expression on this frame.
        if (cachedFileName == null)
        {
            IDebugDocumentContext2 documentContext;
            GetDocumentContext(out documentContext);
            if (documentContext != null)
            {
                documentContext.GetName(enum_GETNAME_TYPE.GN_FILENAME, out cachedFileName);
                TEXT_POSITION[] start = new TEXT_POSITION[1];
                TEXT_POSITION[] end = new TEXT_POSITION[1];
                // Only the start line of the source range is kept; the line is left unchanged when
                // GetSourceRange fails.
                if (documentContext.GetSourceRange(start, end) == VSConstants.S_OK)
                    cachedLineNumber = (int)start[0].dwLine;
            }
        }

        // The expression is preprocessed against this frame's file and line.
        return languageService.InnerService.PreprocessExpression(expression, cachedFileName, cachedLineNumber, null, true);
    }

    #region IDebugProperty2

    public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
    {
        // The count from EnumProperties is thrown away, and the attribute and name filters are
        // ignored.
        uint dummy;
        return EnumProperties(dwFields, dwRadix, ref guidFilter, dwTimeout, out dummy, out ppEnum);
    }

    public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost)
    {
        ppDerivedMost = null;
        return VSConstants.E_NOTIMPL;
    }

    public int GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo)
    {
        pExtendedInfo = null;
        return VSConstants.E_NOTIMPL;
    }

    public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
    {
        // Target memory is reached through the session's memory service. The call fails when there
        // is no session or no memory service.
        var memory = session?.GetMemoryService();
        if (memory != null)
        {
            ppMemoryBytes = new MemoryBytes(memory);
            return VSConstants.S_OK;
        }

        ppMemoryBytes = null;
        return VSConstants.E_FAIL;
    }

    public int GetMemoryContext(out IDebugMemoryContext2 ppMemory)
    {
        ppMemory = null;
        return VSConstants.E_NOTIMPL;
    }

    public int GetParent(out IDebugProperty2 ppParent)
    {
        ppParent = null;
        return VSConstants.E_NOTIMPL;
    }

    public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
    {
        // Only the type field is ever filled, with the fixed text "Stack frame". Any other
        // requested fields are left unset while S_OK is still returned.
        if ((dwFields & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE) != 0)
        {
            pPropertyInfo[0].bstrType = "Stack frame";
            pPropertyInfo[0].dwFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE;
        }

        return VSConstants.S_OK;
    }

    public int GetReference(out IDebugReference2 ppReference)
    {
        ppReference = null;
        return VSConstants.E_NOTIMPL;
    }

    public int GetSize(out uint pdwSize)
    {
        pdwSize = 0;
        return VSConstants.E_NOTIMPL;
    }

    public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pReference, uint dwTimeout)
    {
        return VSConstants.E_NOTIMPL;
    }

    public int SetValueAsString(string bstrValue, uint dwRadix, uint dwTimeout)
    {
        return VSConstants.E_NOTIMPL;
    }
    #endregion

    public int ParseText(string pszCode, enum_PARSEFLAGS dwFlags, uint nRadix, out IDebugExpression2 ppExpr, out string pbstrError, out uint pichError)
    {
        // The prefix is 12 characters long, so Substring(12) passes only what follows it. For
        // example, "$PREPROCESS:FOO" preprocesses "FOO".
        if (pszCode?.StartsWith("$PREPROCESS:") == true)
        {
            try
            {
                pbstrError = null;
                pichError = 0;
                string evaluated = EvaluateExpressionForIDE(pszCode.Substring(12));
                if (evaluated == null)
                    throw new Exception("Failed to preprocess expression");

                ppExpr = new DebugProperty(session, null, new VisualGDBExpressions.VirtualExpressionNode(pszCode, evaluated, null), evaluator, thread, null);
                return VSConstants.S_OK;
            }
            catch (Exception ex)
            {
                pbstrError = ex.Message;
                // On failure the error position is set to the length of the message.
                pichError = (uint)pbstrError.Length;
                ppExpr = null;
                return VSConstants.E_FAIL;
            }
        }
        else if (pszCode == "$FRAMEANDTHREAD")
        {
            // Reports the frame level and thread id as "level:thread", so level 2 on thread 5
            // gives "2:5".
            ppExpr = new DebugProperty(session, null, new VisualGDBExpressions.VirtualExpressionNode(pszCode, $"{frame.Level}:{thread.ThreadId}", null), evaluator, thread, null);
            pbstrError = null;
            pichError = 0;
            return VSConstants.S_OK;
        }
        else if (pszCode == "$TIMESTAMP")
        {
            // The value is the current local time of day, taken when the text is parsed.
            ppExpr = new DebugProperty(session, null, new VisualGDBExpressions.VirtualExpressionNode(pszCode, DateTime.Now.TimeOfDay.ToString(), null), evaluator, thread, null);
            pbstrError = null;
            pichError = 0;
            return VSConstants.S_OK;
        }
        else if (pszCode?.StartsWith("$SLEEP:") == true && int.TryParse(pszCode.Substring(7), out var sleepTimeout))
        {
            // Blocks the calling thread for the parsed number of milliseconds. Text after
            // "$SLEEP:" that is not an integer falls through to normal evaluation instead.
            System.Threading.Thread.Sleep(sleepTimeout);
            ppExpr = new DebugProperty(session, null, new VisualGDBExpressions.VirtualExpressionNode(pszCode, $"waited {sleepTimeout} msec", null), evaluator, thread, null);
            pbstrError = null;
            pichError = 0;
            return VSConstants.S_OK;
        }

        string format = null;
        // Format specifiers are split off only when the host enables them.
        if (ExtensibilityHelper.Host.GetInstance().Common.Debug.SupportWatchFormatSpecifiers)
        {
            int comma = pszCode.IndexOf(',');
            if (comma != -1)
            {
                bool update = true;
                // The suffix counts as a format only if every character after the first comma is a
                // letter or a space. So "x,h" becomes expression "x" with format "h", while
                // "f(a,b)" stays whole because of the ')'.
                for (int i = comma + 1; i < pszCode.Length; i++)
                    if (!char.IsLetter(pszCode[i]) && pszCode[i] != ' ')
                        update = false;

                if (update)
                {
                    format = pszCode.Substring(comma + 1).Trim();
                    pszCode = pszCode.Substring(0, comma).Trim();
                }
            }
        }

        try
        {
            // EvaluateExpressionForIDE is passed as a callback, and the evaluator may call it
            // while it evaluates.
            var result = evaluator.Evaluate(pszCode, (int)nRadix, format, this.EvaluateExpressionForIDE);
            if (result == null)
                throw new Exception("Failed to evaluate " + pszCode);

            pbstrError = null;
            pichError = 0;
            ppExpr = new DebugProperty(session, null, result, evaluator, thread, format);
            return VSConstants.S_OK;
        }
        catch (Exception ex)
        {
            // Evaluation errors still return S_OK, with an ErrorExpression carrying the message.
            // This differs from the $PREPROCESS path, which returns E_FAIL.
            ppExpr = new ErrorExpression(thread, pszCode, ex.Message);
            pbstrError = null;
            pichError = 0;
            return VSConstants.S_OK;
        }
    }

    public void AssignValue(string name, string value)
    {
        // Writes the value by name through this frame's evaluator.
        evaluator.SetValue(name, value);
    }

    public int ThreadId
    {
        get
        {
            return thread.ThreadId;
        }
    }

    public int FrameLevel
    {
        get
        {
            return frame.Level;
        }
    }

    /// <summary>
    /// Filter GUIDs that callers pass to EnumProperties and EnumChildren.
    /// </summary>
    private static class PropertyGuids
    {
        public static Guid ChildrenGuid = new Guid("223ae797-bd09-4f28-8241-2763bdc5f713");
        public static Guid LocalsGuid = new Guid("b200f725-e725-4c53-b36a-1ec27aef12ef");
        public static Guid LocalsEnumGuid = new Guid("196db21f-5f22-45a9-b5a3-32cddb30db06");
        public static Guid FrameGuid = new Guid("804bccea-0475-4ae7-8a46-1862688ab863");
        public static Guid LocalsListGuid = new Guid("e74721bb-10c0-40f5-807f-920d37f95419");
        public static Guid LocalsExtendedGuid = new Guid("939729a8-4cb0-4647-9831-7ff465240d5f");
        public static Guid ChildrenEnumGuid = new Guid("38fc3258-d4d8-401e-a638-779a0145e906");
    }
}
