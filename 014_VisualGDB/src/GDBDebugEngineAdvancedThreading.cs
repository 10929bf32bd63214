/*
 * Adapts one frame of a GDB-backed thread to the Visual Studio debugger interfaces, and keeps a
 * registry of low-level threads for a session. DebugStackFrame answers frame queries such as name,
 * code and document context and frame info. It enumerates locals or register groups through its
 * expression factory, caching locals after the first request, and parses watch text, handling a
 * few dollar-prefixed commands before handing the rest to the factory. ThreadRegistry maps numeric
 * thread ids to LowLevelThreadState objects under one lock and creates states when the session
 * reports an asynchronous stop. A full thread query reconciles that map, reporting threads GDB no
 * longer lists as exited.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Linq;
using System.CodeDom.Compiler;
using VisualGDBExpressions;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using System.Runtime.InteropServices;
using VisualGDB;
using VisualGDB.VSPackage;
using VisualGDBExtensibility;
using CppLanguageService;

/// <summary>
/// Serves as stack frame, expression context and property at once: GetDebugProperty and
/// GetExpressionContext both hand back this same object.
/// </summary>
class DebugStackFrame : ComHelperBase, IDebugStackFrame2, IDebugExpressionContext2, IDebugProperty2
{
    /// <summary>
    /// Filter GUIDs compared by EnumProperties. The four locals-style filters all share one cached
    /// list, and the two children filters produce register groups.
    /// </summary>
    private static class InterfaceIds
    {
        public static Guid ChildrenGuid = new Guid("223ae797-bd09-4f28-8241-2763bdc5f713");
        public static Guid LocalsGuid = new Guid("b200f725-e725-4c53-b36a-1ec27aef12ef");
        public static Guid ArgumentsGuid = new Guid("196db21f-5f22-45a9-b5a3-32cddb30db06");
        public static Guid ExpressionGuid = new Guid("804bccea-0475-4ae7-8a46-1862688ab863");
        public static Guid RegistersGuid = new Guid("e74721bb-10c0-40f5-807f-920d37f95419");
        public static Guid ThisGuid = new Guid("939729a8-4cb0-4647-9831-7ff465240d5f");
        public static Guid RegisterChildrenGuid = new Guid("38fc3258-d4d8-401e-a638-779a0145e906");
    }

    /// <summary>
    /// Special watch texts that ParseText checks before normal evaluation. The ones ending in a
    /// colon take an argument after the prefix; the other two must match the whole text exactly.
    /// </summary>
    private const string PreprocessExpressionCommand = "$PREPROCESS:";
    private const string RegisterExpressionCommand = "$FRAMEANDTHREAD";
    private const string TimestampExpressionCommand = "$TIMESTAMP";
    private const string SleepExpressionCommand = "$SLEEP:";

    private SessionActivation m_ProgramServices;
    private LowLevelThreadState m_ThreadState;
    private readonly IStackFrame m_Frame;
    private readonly int m_FrameIndex;
    private readonly ExpressionFactory m_Factory;
    /// <summary>
    /// Read through the thread state on every access rather than stored in this object.
    /// </summary>
    private VisualGDB.GDBDebugEngine.EngineEvents Engine { get { return m_ThreadState.Events; } }
    private readonly ISymbolService m_Symbols;
    /// <summary>
    /// Filled on the first locals, arguments, registers or this request and reused for the life of
    /// this frame object; nothing here clears it.
    /// </summary>
    private List<ExpressionProperty> m_LocalsCache;
    /// <summary>
    /// Document path and line are looked up lazily by Preprocess; a null path means the lookup has
    /// not succeeded yet, so it is retried on the next call.
    /// </summary>
    private string m_documentPath;
    private int m_documentLine;

    public DebugStackFrame(SessionActivation programServices, LowLevelThreadState threadState, IStackFrame frame, int frameIndex)
    {
        m_ProgramServices = programServices;
        m_Symbols = threadState.m_Symbols;
        m_ThreadState = threadState;
        m_Frame = frame;
        m_FrameIndex = frameIndex;
        // Without program services the factory stays null, so register enumeration, ParseText
        // evaluation and SetSymbol need services to have been supplied.
        m_Factory = programServices != null ? programServices.GetExpressionFactory(frame) : null;
    }

    private RegisterGroup CreateVirtualNode(string name)
    {
        return new RegisterGroup(name, this);
    }

    #region IDebugStackFrame2 Members

    public int EnumProperties(enum_DEBUGPROP_INFO_FLAGS dwFields, uint nRadix, ref Guid guidFilter, uint dwTimeout, out uint pcelt, out IEnumDebugPropertyInfo2 ppEnum)
    {
        var lstProps = new List<ExpressionProperty>();
        // All four filters return the same list, so locals, arguments, registers and this each
        // receive the full set of frame locals.
        if (guidFilter == InterfaceIds.LocalsGuid || guidFilter == InterfaceIds.ArgumentsGuid || guidFilter == InterfaceIds.RegistersGuid || guidFilter == InterfaceIds.ThisGuid)
        {
            if (m_LocalsCache != null)
                lstProps = m_LocalsCache;
            else
            {
                var locs = m_Frame.GetLocals();
                // A null result fails the call without setting the cache, so the next request
                // queries the frame again.
                if (locs == null)
                {
                    pcelt = 0;
                    ppEnum = null;
                    return VSConstants.E_FAIL;
                }

                foreach (IExpression l in locs)
                    lstProps.Add(new ExpressionProperty(m_ProgramServices, null, l, m_Factory, m_ThreadState, null));
                m_LocalsCache = lstProps;
            }
        }
        else if (guidFilter == InterfaceIds.ChildrenGuid || guidFilter == InterfaceIds.RegisterChildrenGuid)
        {
            // A frame at level -1 is refused before the factory is asked for registers.
            if (m_Frame.Level == -1)
            {
                pcelt = 0;
                ppEnum = null;
                return VSConstants.E_FAIL;
            }

            // Register lists are rebuilt on every call, not cached, and formatted in the caller's
            // radix.
            var regsList = m_Factory.GetRegisters((int)nRadix);
            Engine?.ShowProgress();

            if (regsList.RegistersData == null)
            {
                pcelt = 0;
                ppEnum = null;
                return VSConstants.E_FAIL;
            }

            // Each parsed group becomes a virtual RegisterGroup node wrapped as one top-level
            // property, so the caller sees one entry per group with its registers as children.
            foreach (RegisterList.Group group in SupportedRegisterList.Parse(regsList, null))
            {
                RegisterGroup root = CreateVirtualNode(group.name);
                foreach (RegisterList.Group.Register reg in group.registers)
                    root.AddRegister(reg.name, reg.value, Engine.OnAdHocRegisterRequested);

                lstProps.Add(new ExpressionProperty(m_ProgramServices, null, root, m_Factory, m_ThreadState, null));
            }
        }
        else
        {
            pcelt = 0;
            ppEnum = null;
            return VSConstants.E_NOTIMPL;
        }

        // For cached locals this is the cache's size.
        pcelt = (uint)lstProps.Count;
        ppEnum = ExpressionProperty.CreateEnumerator(lstProps, dwFields, (uint)nRadix);
        return VSConstants.S_OK;
    }

    public int GetCodeContext(out IDebugCodeContext2 ppCodeCxt)
    {
        // Pseudo frames and frames at address 0 first try to turn their recorded file and line
        // into a source location.
        if (m_Frame.IsPseudoFrame || m_Frame.Address == 0)
        {
            RawSourceLocation frameFile = m_Frame.FileAndLine;
            IAbstractCodeLocation location = m_ProgramServices.LocateFile(frameFile);
            if (location != null)
            {
                ppCodeCxt = new DebugCodeContext(m_ProgramServices, location);
                return VSConstants.S_OK;
            }
        }

        // A pseudo frame whose file could not be located has nothing to fall back on; a real frame
        // at address 0 falls through to an address-based context.
        if (m_Frame.IsPseudoFrame)
        {
            ppCodeCxt = null;
            return VSConstants.E_FAIL;
        }

        ppCodeCxt = new ContextRequest(m_ProgramServices, m_Frame.Address, m_Frame, null, default(DefaultContext));
        return VSConstants.S_OK;
    }
    public int GetDebugProperty(out IDebugProperty2 ppDebugProp)
    {
        ppDebugProp = this; return VSConstants.S_OK;
    }
    public int GetDocumentContext(out IDebugDocumentContext2 ppCxt)
    {
        // Always address-based, even for pseudo frames, unlike GetCodeContext.
        ppCxt = new ContextRequest(m_ProgramServices, m_Frame.Address, m_Frame, null, default(DefaultContext));
        return VSConstants.S_OK;
    }
    public int GetExpressionContext(out IDebugExpressionContext2 ppExpr) { ppExpr = this; return VSConstants.S_OK; }
    public int GetInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, FRAMEINFO[] _pFrameInfo)
    {
        // Only the first element of the caller's array is filled.
        _pFrameInfo[0] = BuildFrameInfo(dwFieldSpec, (int)nRadix);
        return VSConstants.S_OK;
    }
    public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
    {
        VisualGDBExtensibility.DebugLanguageInfo info = m_Frame.GetLanguageNameAndGUID();
        pbstrLanguage = info.Name;
        pguidLanguage = info.GUID;
        return VSConstants.S_OK;
    }

    public int GetName(out string pbstrName)
    {
        // Without a function name the address is resolved to a symbol; "???" is used when there
        // are no services, no memory state or no resolved name.
        if (m_Frame.FunctionName != null)
            pbstrName = m_Frame.FunctionName;
        else
            pbstrName = m_ProgramServices?.GetMemoryState()?.ResolveAddress(m_Frame.Address, 0) ?? "???";

        return VSConstants.S_OK;
    }
    /// <summary>
    /// Both bounds are the frame address.
    /// </summary>
    public int GetPhysicalStackRange(out ulong paddrMin, out ulong paddrMax) { paddrMin = paddrMax = m_Frame.Address; return VSConstants.S_OK; }
    public int GetThread(out IDebugThread2 ppThread)
    {
        ppThread = m_ThreadState;
        return VSConstants.S_OK;
    }
    #endregion

    #region Helpers

    /// <summary>
    /// Fills only the requested fields and sets a valid flag for each one filled. Language is
    /// flagged only when a name came back, the module pointer only when the frame has a module, and
    /// flags only for pseudo frames.
    /// </summary>
    public FRAMEINFO BuildFrameInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, int radix)
    {
        FRAMEINFO fi = new FRAMEINFO();

        if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FRAME) != 0)
        {
            fi.m_pFrame = this;
            fi.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FRAME;
        }

        VisualGDBExtensibility.IDebugModule docModule = m_Frame.OptionalModule;
        if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME) != 0)
        {
            if (m_Frame.FunctionName == null)
            {
                // A module with a non-zero start gives a module-relative name: ShortName "libfoo",
                // start 0x400000 and address 0x401a30 give "libfoo + 0x1a30".
                if (docModule != null && docModule.StartAddress != 0)
                {
                    ulong offset = m_Frame.Address - docModule.StartAddress;
                    fi.m_bstrFuncName = string.Format("{0} + 0x{1:x}", docModule.ShortName, offset);
                }
                else if (m_Frame.ModuleName != null)
                    fi.m_bstrFuncName = m_ProgramServices.GetMemoryState()?.ResolveAddress(m_Frame.Address, 0) + string.Format(" (in {0})", m_Frame.ModuleName);
                else
                    fi.m_bstrFuncName = m_ProgramServices.GetMemoryState()?.ResolveAddress(m_Frame.Address, 0) ?? "???";
            }
            else
            {
                var name = m_Frame.FunctionName;
                // The module prefix is added only when requested and known. Names already
                // containing "!" are kept as they are; otherwise function "main" in a module whose
                // base file name is "app" becomes "app!main".
                if (((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_MODULE) != 0) && (m_Frame.ModuleName != null))
                {
                    if (m_Frame.FunctionName.Contains("!"))
                        name = string.Format("{0}", m_Frame.FunctionName);
                    else
                        name = string.Format("{0}!{1}", m_Frame.ModuleName.BaseFileName(), m_Frame.FunctionName);
                }

                string argHint = m_Frame.BuildArgumentsHint(
                    (dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_ARGS_NAMES) != 0,
                    (dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_ARGS_VALUES) != 0
                );

                // The hint is appended only when non-empty: "main" with hint "argc=1" becomes
                // "main(argc=1)".
                if (!(string.IsNullOrEmpty(argHint)))
                    name = name + "(" + argHint + ")";

                fi.m_bstrFuncName = name;
            }

            fi.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FUNCNAME;
        }

        if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_LANGUAGE) != 0)
        {
            // GetLanguageInfo needs a GUID output, but only the language name is stored in the
            // frame info.
            Guid langGUID = Guid.Empty;
            GetLanguageInfo(ref fi.m_bstrLanguage, ref langGUID);
            if (fi.m_bstrLanguage != null)
                fi.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_LANGUAGE;
        }

        if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO) != 0)
        {
            RawSourceFilePath sourceFile = m_Frame.FileAndLine.File;
            // Debug info is reported by whether the frame's source file path is valid.
            fi.m_fHasDebugInfo = sourceFile.IsValid ? 1 : 0;
            fi.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO;
        }

        if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_MODULE) != 0)
        {
            fi.m_bstrModule = m_Frame.ModuleName;
            fi.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_MODULE;
        }

        if ((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_DEBUG_MODULEP) != 0 && (docModule != null))
        {
            // The module is registered with the program to obtain the pointer, only when requested
            // and the frame has a module.
            fi.m_pModule = m_ThreadState.Program.RegisterModuleForQuerying(docModule);
            fi.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_DEBUG_MODULEP;
        }

        // Flags are reported only for pseudo frames; other frames leave this field unflagged.
        if (((dwFieldSpec & enum_FRAMEINFO_FLAGS.FIF_FLAGS) != 0) && m_Frame.IsPseudoFrame)
        {
            fi.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FLAGS;
            fi.m_dwFlags = 1;
        }

        return fi;
    }

    /// <summary>
    /// Returns null when no C++ language service instance is available. Otherwise it runs the
    /// subexpression preprocessor, using the frame's document path and line as context. That path
    /// and line are fetched once through GetDocumentContext and then cached.
    /// </summary>
    private string Preprocess(string expr)
    {
        CppLanguageServiceObject svc = VisualGDBPackageCommon.ProvideActiveInstance(true, null)?.GetCppLanguageServiceInstance();
        if (svc == null)
            return null;

        if (m_documentPath == null)
        {
            IDebugDocumentContext2 doc;
            GetDocumentContext(out doc);
            if (doc != null)
            {
                doc.GetName(enum_GETNAME_TYPE.GN_FILENAME, out m_documentPath);
                TEXT_POSITION[] pos = new TEXT_POSITION[1], pos2 = new TEXT_POSITION[1];
                // The line comes from the start of the range; if the range query fails the line
                // keeps its earlier value, 0 at first.
                if (doc.GetSourceRange(pos, pos2) == VSConstants.S_OK)
                    m_documentLine = (int)pos[0].dwLine;
            }
        }

        // The path can still be null here if the document gave no file name.
        return svc.InnerService.RunSubexpressionPreprocessor(expr, m_documentPath, m_documentLine, (DocumentSourceBackend)null, true);
    }

    public int ParseText(string pszCode, enum_PARSEFLAGS dwFlags, uint nRadix, out IDebugExpression2 ppExpr, out string pbstrError, out uint pichError)
    {
        // The text after the prefix is preprocessed and shown as a virtual node holding the
        // original text and the result. Failures return E_FAIL with the message, and the error
        // index is set to the message length.
        if (pszCode?.StartsWith(PreprocessExpressionCommand) == true)
        {
            try
            {
                pbstrError = null;
                pichError = 0;
                var preprocessed = Preprocess(pszCode.Substring(PreprocessExpressionCommand.Length));
                if (preprocessed == null)
                    throw new Exception("Failed to preprocess expression");

                ppExpr = new ExpressionProperty(m_ProgramServices, null, new VirtualExpressionNode(pszCode, preprocessed, null), m_Factory, m_ThreadState, null);
                return VSConstants.S_OK;
            }
            catch (Exception ex)
            {
                pbstrError = ex.Message;
                pichError = (uint)pbstrError.Length;
                ppExpr = null;
                return VSConstants.E_FAIL;
            }
        }

        if (pszCode == RegisterExpressionCommand)
        {
            // The value is "level:threadId", so frame level 2 on thread 7 gives "2:7".
            ppExpr = new ExpressionProperty(m_ProgramServices, null, new VirtualExpressionNode(pszCode, string.Format("{0}:{1}", m_Frame.Level, m_ThreadState.ThreadId), null), m_Factory, m_ThreadState, null);
            pbstrError = null;
            pichError = 0;
            return VSConstants.S_OK;
        }
        
        if (pszCode == TimestampExpressionCommand)
        {
            // The value is the local time of day when the text is parsed.
            ppExpr = new ExpressionProperty(m_ProgramServices, null, new VirtualExpressionNode(pszCode, DateTime.Now.TimeOfDay.ToString(), null), m_Factory, m_ThreadState, null);
            pbstrError = null;
            pichError = 0;
            return VSConstants.S_OK;
        }

        // Only a suffix that parses as an integer triggers the sleep; otherwise the text goes on
        // to normal evaluation. "$SLEEP:250" blocks the calling thread for 250 ms and shows
        // "waited 250 msec".
        if ((pszCode?.StartsWith(SleepExpressionCommand) == true) && int.TryParse(pszCode.Substring(SleepExpressionCommand.Length), out int sleepTime))
        {
            Thread.Sleep(sleepTime);
            ppExpr = new ExpressionProperty(m_ProgramServices, null, new VirtualExpressionNode(pszCode, string.Format("waited {0} msec", sleepTime), null), m_Factory, m_ThreadState, null);
            pbstrError = null;
            pichError = 0;
            return VSConstants.S_OK;
        }
        
        string formattingParams = null;
        // Format specifiers are split off only when this setting is on.
        bool copySpecifiers = ExtensionHost.ServiceLocator.GetSettings().Common.Debug.SupportWatchFormatSpecifiers;

        if (copySpecifiers)
        {
            // Only the first comma counts, and the specifier is accepted only if everything after
            // it is letters or spaces. "arr, x" evaluates "arr" with format "x", and "x," gives
            // format "". "f(a, 1)" keeps the whole text, because " 1)" contains non-letters.
            int formatSpecifierIndex = pszCode.IndexOf(',');
            if (formatSpecifierIndex != -1)
            {
                bool ok = true;
                for (int c = formatSpecifierIndex + 1; c < pszCode.Length; c++)
                {
                    if (!char.IsLetter(pszCode[c]) && pszCode[c] != ' ')
                    {
                        ok = false;
                        break;
                    }
                }

                if (ok)
                {
                    formattingParams = pszCode.Substring(formatSpecifierIndex + 1).Trim();
                    pszCode = pszCode.Substring(0, formatSpecifierIndex).Trim();
                }
            }
        }

        try
        {
            // Preprocess is passed as a callback so the factory can run it on subexpressions.
            IExpression expr = m_Factory.PreprocessSubexpression(pszCode, (int)nRadix, formattingParams, Preprocess);
            if (expr == null)
            {
                throw new Exception("Failed to evaluate " + pszCode);
            }

            pbstrError = null; pichError = 0;
            ppExpr = new ExpressionProperty(m_ProgramServices, null, expr, m_Factory, m_ThreadState, formattingParams);
            return VSConstants.S_OK;
        }
        catch (Exception ex)
        {
            // Evaluation failures still return S_OK, with an error expression carrying the
            // message. This differs from the preprocess command, which returns E_FAIL.
            ppExpr = new DebugExpressionError(m_ThreadState, pszCode, ex.Message);
            pbstrError = null; pichError = 0;
            return VSConstants.S_OK;
        }
    }

    #endregion

    #region IDebugProperty2 Members

    /// <summary>
    /// Children of the frame property are the same enumerations EnumProperties gives; the count is
    /// discarded.
    /// </summary>
    public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
    {
        uint cnt;
        return EnumProperties(dwFields, dwRadix, ref guidFilter, dwTimeout, out cnt, out ppEnum);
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

    /// <summary>
    /// Fails when there are no services or no memory state.
    /// </summary>
    public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
    {
        TargetMemoryState memory = m_ProgramServices?.GetMemoryState();
        if (memory != null)
        {
            ppMemoryBytes = new MemoryUtils(memory);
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
        // Only the type field is filled; any other requested field is left untouched and
        // unflagged.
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

    public int GetSize(out uint pSize)
    {
        pSize = 0;
        return VSConstants.E_NOTIMPL;
    }

    public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pReference, uint dwTimeout)
    {
        return VSConstants.E_NOTIMPL;
    }

    public int SetValueAsString(string pzValue, uint dwRadix, uint dwTimeout)
    {
        return VSConstants.E_NOTIMPL;
    }
    #endregion

    /// <summary>
    /// Registers a preprocessor mapping with the factory, so a factory must exist.
    /// </summary>
    public void SetSymbol(string code, string preprocessor)
    {
        m_Factory.AddPreprocessor(code, preprocessor);
    }

    public int ThreadId { get { return m_ThreadState.ThreadId; } }
    public int Level { get { return m_Frame.Level; } }
}

/// <summary>
/// threadLock guards both maps and the default logical thread. That default is used whenever a stop
/// names no registered logical thread and when threads are created on demand.
/// </summary>
class ThreadRegistry
{
    private object threadLock = new object();
    readonly SessionActivation m_Interface;
    readonly GDBDebugEngine m_Engine;
    private LogicalThread m_logicalThread;

    /// <summary>
    /// m_Threads is keyed by GDB's numeric thread id; m_ThreadIdInfo maps logical thread string ids
    /// to their targets.
    /// </summary>
    private Dictionary<int, LowLevelThreadState> m_Threads = new Dictionary<int, LowLevelThreadState>();
    private Dictionary<string, LogicalThread> m_ThreadIdInfo = new Dictionary<string, LogicalThread>();

    public LogicalThread DefaultTarget { get { return m_logicalThread; } }
    public ThreadRegistry(GDBDebugEngine engine, SessionActivation mi, LogicalThread logicalThread)
    {
        m_logicalThread = logicalThread;
        m_Interface = mi;
        m_Engine = engine;
        // Unsubscribe removes this handler; a new delegate for the same method and target compares
        // equal, so the removal matches.
        mi.AsyncStopped += new EventHandler<gdb_stopped>(HandleAsyncStop);
        // Thread 1 is created eagerly under the default target and announced, provided that target
        // is non-null.
        GetOrCreateThread(1, true);
    }

    private void HandleAsyncStop(object sender, gdb_stopped e)
    {
        // Exec and Notify stops are handled identically; other stop types are ignored.
        switch (e.async_type)
        {
            case AsyncType.Exec:
                HandleThreadCallback(e.threadId, e.m_LogicalThread);
                break;
            case AsyncType.Notify:
                HandleThreadCallback(e.threadId, e.m_LogicalThread);
                break;
        }
    }
    private void HandleThreadCallback(int id, string logicalThreadID)
    {
        // Picks the logical thread registered under the given id, else the default. An existing
        // state under the same logical thread means nothing changes; a state under another logical
        // thread is replaced by a new one. If no logical thread resolves, nothing is added.
        LowLevelThreadState state;
        lock (threadLock)
        {
            LogicalThread logicalThread;
            if (logicalThreadID == null || !m_ThreadIdInfo.TryGetValue(logicalThreadID, out logicalThread))
                logicalThread = m_logicalThread;

            if (m_Threads.TryGetValue(id, out state) && state.m_LogicalThread == logicalThread)
                return;

            if (logicalThread == null)
                return;

            m_Threads[id] = state = new LowLevelThreadState(m_Engine, id, logicalThread);
        }
        // The engine is notified only after the lock is released, so its callbacks do not run
        // while the lock is held.
        if (state != null)
            OnNewThreadAdded(state);
    }

    private void HandleThreadExit(int id, string logicalThreadID)
    {
        LowLevelThreadState state;
        lock (threadLock)
        {
            // Removal happens under the lock; the engine hears of the exit only after the lock is
            // released.
            if (!m_Threads.TryGetValue(id, out state))
                return;

            m_Threads.Remove(id);
        }

        if (state != null)
            m_Engine.OnThreadExit(state);
    }


    private void OnNewThreadAdded(LowLevelThreadState state)
    {
        // Requests for advanced info trigger a full thread query; the engine then learns of the
        // thread through a ThreadModeNotSupported wrapper.
        state.AdvancedRequested += new Action<LowLevelThreadState>(state_AdvancedInfoRequested);
        m_Engine.OnThreadCreated(new ThreadModeNotSupported(state), false);
    }

    void state_AdvancedInfoRequested(LowLevelThreadState obj)
    {
        Diagnostics2.Log.Info("Advanced thread info requested");
        GetFullThreadsList();
    }

    public void RegisterTarget(string logicalThreadID, LogicalThread logicalThread)
    {
        lock (threadLock)
        {
            // Null ids are ignored, and a repeated id overwrites the earlier target.
            if (logicalThreadID != null)
                m_ThreadIdInfo[logicalThreadID] = logicalThread;
        }
    }

    public void UnregisterTarget(string logicalThreadID)
    {
        lock (threadLock)
        {
            if (logicalThreadID != null)
                m_ThreadIdInfo.Remove(logicalThreadID);
        }
    }

    /// <summary>
    /// Returns the existing state, or creates one under the default target when allowed. It returns
    /// null when the thread is missing and creation is either not allowed or has no default target.
    /// Unlike HandleThreadCallback it announces new states while still holding the lock. The lock
    /// can be re-entered, so GetFullThreadsList calls this from inside its own lock.
    /// </summary>
    public LowLevelThreadState GetOrCreateThread(int id, bool addIfMissing)
    {
        lock (threadLock)
        {
            LowLevelThreadState state;
            bool add = false;

            if (!m_Threads.TryGetValue(id, out state))
            {
                if (addIfMissing && m_logicalThread != null)
                {
                    m_Threads[id] = state = new LowLevelThreadState(m_Engine, id, m_logicalThread);
                    add = true;
                }
            }

            if (state != null && add)
                OnNewThreadAdded(state);

            return state;
        }
    }

    /// <summary>
    /// Returns every registered logical thread plus the default one if not already listed, then
    /// clears both. After this GetOrCreateThread cannot create threads and stops never resolve a
    /// logical thread; the thread map itself is kept.
    /// </summary>
    public List<LogicalThread> TakeTargets()
    {
        lock (threadLock)
        {
            List<LogicalThread> rv = new List<LogicalThread>();

            foreach (LogicalThread logicalThread in m_ThreadIdInfo.Values)
                rv.Add(logicalThread);

            if (m_logicalThread != null && !rv.Contains(m_logicalThread))
                rv.Add(m_logicalThread);

            m_logicalThread = null;
            m_ThreadIdInfo.Clear();
            return rv;
        }
    }

    public void ReleaseTarget(LogicalThread lt, out bool empty)
    {
        lock (threadLock)
        {
            // Only the first mapping to this target is removed; breaking right after Remove stops
            // the loop from going on over a changed dictionary.
            foreach (KeyValuePair<string, LogicalThread> kv in m_ThreadIdInfo)
                if (kv.Value == lt)
                {
                    m_ThreadIdInfo.Remove(kv.Key);
                    break;
                }

            if (m_logicalThread == lt)
                m_logicalThread = null;

            // Empty means neither a default target nor any registered mapping remains.
            empty = m_logicalThread == null && m_ThreadIdInfo.Count == 0;
        }
    }

    public void Unsubscribe()
    {
        m_Interface.AsyncStopped -= new EventHandler<gdb_stopped>(HandleAsyncStop);
    }

    /// <summary>
    /// Refreshes the full list first when the engine's full enumeration is active. It returns a
    /// filtered copy, so callers iterate without holding the lock.
    /// </summary>
    public IEnumerable<LowLevelThreadState> GetThreadsFor(LogicalThread logicalThread)
    {
        Diagnostics2.Log.Info(String.Format("Full thread list requested ({0})", m_Engine.FullThreadEnumerationActive));
        if (m_Engine.FullThreadEnumerationActive)
            GetFullThreadsList();

        List<LowLevelThreadState> rv = new List<LowLevelThreadState>();
        lock (threadLock)
        {
            foreach (KeyValuePair<int, LowLevelThreadState> kv in m_Threads)
                if (kv.Value.m_LogicalThread == logicalThread)
                    rv.Add(kv.Value);
        }

        return rv;
    }

    /// <summary>
    /// Queries GDB outside the lock; a null or empty answer leaves the map untouched. Otherwise
    /// every known thread starts as a deletion candidate and each listed id is cleared and created
    /// if missing, and leftovers are removed and reported as exited. With known {1,2,3} and GDB
    /// listing {1,3,4}, thread 4 is created and thread 2 is removed.
    /// </summary>
    private void GetFullThreadsList()
    {
        Diagnostics2.Log.Info("Querying all threads from GDB session...");
        var list = m_Interface.QueryThreadList(default(ThreadListQueryParameters))?.ToArray();
        Diagnostics2.Log.Info(String.Format("Got {0} threads.", list?.Length));

        if (list == null || list.Length == 0)
            return;

        var toDelete = new Dictionary<int, LowLevelThreadState>();
        lock (threadLock)
        {
            foreach (KeyValuePair<int, LowLevelThreadState> kv in m_Threads)
                toDelete[kv.Key] = kv.Value;

            foreach (var thread in list)
            {
                // Marking an id null rather than removing it also gives new ids a null entry, so
                // the deletion loop skips every listed thread.
                toDelete[thread.id] = null;
                LowLevelThreadState state = GetOrCreateThread(thread.id, true);
                // The state is null when there is no default target, so the listed thread stays
                // untracked.
                if (state != null)
                    state.ProcfsInfo = thread;
            }

            foreach (KeyValuePair<int, LowLevelThreadState> thread in toDelete)
                if (thread.Value != null)
                {
                    m_Threads.Remove(thread.Key);
                    m_Engine.OnThreadExit(thread.Value);
                }
        }
    }
}
