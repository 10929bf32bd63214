/*
 * A code context for the debug engine: one address in the debugged program that is also its own
 * document context, so the IDE can map it to a file, a line range and a language. ResolveLocation
 * fills a cached location from the stack frame when the frame sits exactly at this address, and
 * from the session's memory provider otherwise; most queries call it first. GetName turns the
 * resolved file into a path and tries to locate a missing source when the setting allows. GetInfo
 * formats the function and address for the context-info structure. Document comparison, seeking
 * and document objects return not-implemented.
 */
using global::System;
using global::System.Collections.Generic;
using global::System.Linq;
using global::System.Text;
using global::Microsoft.VisualStudio.Debugger.Interop;
using global::Microsoft.VisualStudio;
using global::VisualGDB.VSPackage;
using global::VisualGDBExtensibility;
using global::VisualGDB;
using global::System.IO;
using global::ZalmeZa.Editor.Coordinates;
using global::System.Runtime.InteropServices;

class CodeContext : DebugMemoryContext, global::Microsoft.VisualStudio.Debugger.Interop.IDebugCodeContext2, global::Microsoft.VisualStudio.Debugger.Interop.IDebugMemoryContext2, global::Microsoft.VisualStudio.Debugger.Interop.IDebugDocumentContext2
{
    private IStackFrame frame;
    /// <summary>
    /// Holds the cached result of ResolveLocation; it stays default until the first resolution.
    /// </summary>
    private DefaultMarker location;
    public CodeContext(DebugSessionWrapper session, ulong address, IStackFrame frame, DebugMemoryContext parent = null, DefaultMarker location = default(DefaultMarker)) : base(session, address, parent)
    {
        this.frame = frame;
        this.location = location;
    }
    public int Compare(enum_DOCCONTEXT_COMPARE compare, IDebugDocumentContext2[] contexts, uint count, out uint foundIndex)
    {
        foundIndex = 0;
        return VSConstants.E_NOTIMPL;
    }

    public int EnumCodeContexts(out IEnumDebugCodeContexts2 contexts)
    {
        contexts = new CodeContextEnumerator { m_context = this };
        return 0;
    }
    public int GetDocument(out IDebugDocument2 document)
    {
        document = null;
        return VSConstants.E_NOTIMPL;
    }
    /// <summary>
    /// Resolves once and caches; a nonzero location.Address marks it done. Address 0 is therefore
    /// resolved again on every call.
    /// </summary>
    public void ResolveLocation()
    {
        if (this.location.Address != 0)
            return;
        this.location = new DefaultMarker { Address = this.address };
        // Frame data is used only when the frame is at exactly this address. A context derived by
        // an offset falls through to the memory provider, and the frame's function gets offset 0.
        if (frame != null && frame.Address == this.address)
        {
            this.location.Function = new FunctionSymbol(frame.FunctionName, 0);
            this.location.Source = frame.FileAndLine;
            this.location.Module = frame.ModuleName;
        }
        else
        {
            // With no memory provider, the function stays null, so Function and Source become
            // defaults. Because Address is set before these lookups, an empty result is not
            // retried on later calls. The offset that FormatLocation reports becomes the function
            // offset, cast to int.
            ulong offset = 0;
            string function = Session.GetMemoryProvider()?.FormatLocation(this.address, out offset);
            this.location.Function = function != null ? new FunctionSymbol(function, (int)offset) : default(FunctionSymbol);
            this.location.Source = Session.GetMemoryProvider()?.GetFileAndLine(this.address) ?? default(RawSourceLocation);
        }
    }
    /// <summary>
    /// Returns the start and end addresses of the resolved source line. It returns a default range
    /// when the source is invalid or the provider has no addresses for that file and line.
    /// </summary>
    public SourceRangeInfo GetResolvedRange()
    {
        ResolveLocation();
        if (!this.location.Source.IsValid)
            return default(SourceRangeInfo);
        ulong start, end;
        if (!Session.GetMemoryProvider().TryGetLineAddress(this.location.Source.File.Path, this.location.Source.OneBasedLine, out start, out end))
            return default(SourceRangeInfo);
        return new SourceRangeInfo(start, end);
    }
    /// <summary>
    /// A frame always decides the language, even when the frame is not at this address. Without a
    /// frame, a valid resolved source is reported as C++ with a fixed GUID. No source gives 1 with
    /// a null name and an empty GUID.
    /// </summary>
    public int GetLanguageInfo(ref string languageName, ref Guid languageGuid)
    {
        if (frame != null)
        {
            var info = frame.GetLanguageNameAndGUID();
            languageName = info.Name;
            languageGuid = info.GUID;
            return 0;
        }
        ResolveLocation();
        if (!this.location.Source.IsValid)
        {
            languageName = null;
            languageGuid = Guid.Empty;
            return 1;
        }
        languageName = "C++";
        languageGuid = new Guid("3A12D0B7-C26C-11D0-B442-00A0244A1DD2");
        return 0;
    }

    /// <summary>
    /// GN_NAME and GN_FILENAME give the same path. Every other name type returns 1 with a null
    /// name.
    /// </summary>
    public int GetName(enum_GETNAME_TYPE type, out string name)
    {
        ResolveLocation();
        switch (type)
        {
            case enum_GETNAME_TYPE.GN_NAME:
            case enum_GETNAME_TYPE.GN_FILENAME:
                name = Session?.GetConvertedPath(this.location.Source.File);
                // The converted path may be replaced or cleared here, and a null result makes the
                // method return 1.
                this.ResolveMissingSourcePath(ref name);
                if (name == null)
                    return 1;
                // A path containing :// is handed to the active package instance so it can be made
                // debuggable before the name is returned.
                if (IsUrl(name))
                    VisualGDBPackageCommon.ProvideActiveInstance(true, null)?.EnsureURLIsDebuggable(name);
                return 0;
            default:
                name = null;
                return 1;
        }
    }

    /// <summary>
    /// Matches :// anywhere in the string, not only after a leading scheme.
    /// </summary>
    private static bool IsUrl(string path)
    {
        return path.IndexOf("://") != -1;
    }
    /// <summary>
    /// Leaves empty paths, existing rooted paths and URLs unchanged. When locating missing sources
    /// is off, the path is logged and cleared. Otherwise it is reset to the raw location path and
    /// DebugSessionWrapper may rewrite it. On an exception the path keeps whatever value it had reached.
    /// </summary>
    private void ResolveMissingSourcePath(ref string path)
    {
        try
        {
            if (string.IsNullOrEmpty(path))
                return;
            if (Path.IsPathRooted(path) && File.Exists(path))
                return;
            if (IsUrl(path))
                return;
            if (!AppHost.ActionRunner.Settings.Common.Debug.LocateMissingSourceFiles)
            {
                Diagnostics2.Log.Info("Invalid or missing source file: " + path);
                path = null;
                return;
            }

            path = this.location.Source.File.Path;
            Session?.LocateMissingSource(ref path);
        }
        catch (Exception ex)
        {
            Diagnostics2.Log.Error(ex, "failed to resolve " + path);
        }
    }

    /// <summary>
    /// The source range and the statement range are the same here.
    /// </summary>
    public int GetSourceRange(TEXT_POSITION[] start, TEXT_POSITION[] end)
    {
        return GetStatementRange(start, end);
    }

    public int GetStatementRange(TEXT_POSITION[] start, TEXT_POSITION[] end)
    {
        ResolveLocation();
        if (!this.location.Source.IsValid)
            return 1;

        // Lines become zero-based and the columns are always 0. For example, OneBasedLine 12 gives
        // dwLine 11. The end is EndLine when it is present, otherwise the start line, so a
        // single-line statement starts and ends on one line.
        start[0] = new TEXT_POSITION { dwColumn = 0, dwLine = (uint)(this.location.Source.OneBasedLine - 1) };
        if (this.location.EndLine.HasValue)
            end[0] = new TEXT_POSITION { dwColumn = 0, dwLine = (uint)(this.location.EndLine.Value - 1) };
        else
            end[0] = new TEXT_POSITION { dwColumn = 0, dwLine = (uint)(this.location.Source.OneBasedLine - 1) };

        return 0;
    }

    public int Seek(int count, out IDebugDocumentContext2 context)
    {
        context = null;
        return VSConstants.E_NOTIMPL;
    }
    /// <summary>
    /// Pads to at least eight lowercase hex digits, so 0x401a prints as 0x0000401a. Longer
    /// addresses are printed in full.
    /// </summary>
    public override string ToString()
    {
        return string.Format("0x{0:x8}", address);
    }
    /// <summary>
    /// This object serves as its own document context.
    /// </summary>
    public int GetDocumentContext(out IDebugDocumentContext2 context)
    {
        context = this;
        return 0;
    }
    /// <summary>
    /// dwFields is assigned rather than OR-ed, so it lists only the fields filled here. The module
    /// URL is included only when it is known. All three address fields get the same formatted text,
    /// or ??? when there is no memory provider.
    /// </summary>
    public override int GetInfo(enum_CONTEXT_INFO_FIELDS dwFields, CONTEXT_INFO[] info)
    {
        ResolveLocation();
        var flags = dwFields;
        enum_CONTEXT_INFO_FIELDS filledFields = 0;

        if ((flags & enum_CONTEXT_INFO_FIELDS.CIF_MODULEURL) != 0 && this.location.Module != null)
        {
            filledFields |= enum_CONTEXT_INFO_FIELDS.CIF_MODULEURL;
            info[0].bstrModuleUrl = this.location.Module;
        }

        if ((flags & enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION) != 0)
        {
            filledFields |= enum_CONTEXT_INFO_FIELDS.CIF_FUNCTION;
            // The function name is written whenever it is requested, even when resolution found no
            // function.
            info[0].bstrFunction = this.location.Function.Name;
        }

        if ((flags & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE) != 0)
        {
            filledFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSABSOLUTE;
            info[0].bstrAddressAbsolute = Session.GetMemoryProvider()?.FormatAddress(address, 8) ?? "???";
        }

        if ((flags & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET) != 0)
        {
            filledFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESSOFFSET;
            info[0].bstrAddressOffset = Session.GetMemoryProvider()?.FormatAddress(address, 8) ?? "???";
        }

        if ((flags & enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS) != 0)
        {
            filledFields |= enum_CONTEXT_INFO_FIELDS.CIF_ADDRESS;
            info[0].bstrAddress = Session.GetMemoryProvider()?.FormatAddress(address, 8) ?? "???";
        }

        info[0].dwFields = filledFields;
        return 0;
    }
    /// <summary>
    /// Each explicit IEnumDebugCodeContexts2 member forwards to the matching method of the base
    /// single-context enumerator.
    /// </summary>
    public class CodeContextEnumerator : VisualGDB.ComHelperBase.SingleContextEnumerator<IDebugCodeContext2, IEnumDebugCodeContexts2>, global::Microsoft.VisualStudio.Debugger.Interop.IEnumDebugCodeContexts2
    {
        int global::Microsoft.VisualStudio.Debugger.Interop.IEnumDebugCodeContexts2.Next(uint celt, IDebugCodeContext2[] rgelt, ref uint rgceltFetched) => base.Next(celt, rgelt, ref rgceltFetched);
        int global::Microsoft.VisualStudio.Debugger.Interop.IEnumDebugCodeContexts2.Skip(uint celt) => base.Skip(celt);
        int global::Microsoft.VisualStudio.Debugger.Interop.IEnumDebugCodeContexts2.Reset() => base.Reset();
        int global::Microsoft.VisualStudio.Debugger.Interop.IEnumDebugCodeContexts2.Clone(out IEnumDebugCodeContexts2 ppEnum) => base.Clone(out ppEnum);
        int global::Microsoft.VisualStudio.Debugger.Interop.IEnumDebugCodeContexts2.GetCount(out uint pcelt) => base.GetCount(out pcelt);
    }

}
