/*
 * Wraps one abstract code location so Visual Studio can use it as a code, memory and document
 * context at once; GetDocumentContext hands back this same object. File names are passed through
 * the owning session's path conversion, and source positions come from the location's zero-based
 * line. Memory comparison only supports a same-function check against other CodeContext2
 * instances. Address arithmetic, seeking and document comparison report not implemented.
 */
using System;
using VisualGDB;
using VisualGDBExtensibility;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;


//Represents a code location as reported to Visual Studio
internal class CodeContext2 : VisualGDB.ComHelperBase, IDebugCodeContext2, IDebugMemoryContext2, IDebugDocumentContext2
{
	/// <summary>
	/// The session is used here only to turn the location's file into a path the IDE can open.
	/// </summary>
	public readonly DebugSessionWrapper pathResolver;
	public IAbstractCodeLocation location;

	public CodeContext2(DebugSessionWrapper owner, IAbstractCodeLocation location)
	{
		pathResolver = owner; this.location = location;
	}

	public int GetDocument(out IDebugDocument2 ppDoc)
	{
		ppDoc = null;
		return VSConstants.S_OK;
	}

	public int GetName(enum_GETNAME_TYPE gnType, out string pbstrFileName)
	{
		// GN_NAME and GN_FILENAME both yield the converted file path; any other name kind gives
		// null with S_FALSE.
		switch(gnType)
		{
			case enum_GETNAME_TYPE.GN_NAME:
			case enum_GETNAME_TYPE.GN_FILENAME:
				pbstrFileName = pathResolver.GetConvertedPath(location.Location.File);
				break;
			default:
				pbstrFileName = null;
				return VSConstants.S_FALSE;
		}

		return VSConstants.S_OK;
	}

	public int EnumCodeContexts(out IEnumDebugCodeContexts2 ppEnumCtx)
	{
		// Enumeration reuses the enumerator nested in CodeContext, seeded with this single
		// context.
		ppEnumCtx = new CodeContext.CodeContextEnumerator() { m_context = this };
		return VSConstants.S_OK;
	}

	public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
	{
		var lang = location.Language;

		pbstrLanguage = lang.Name;
		pguidLanguage = lang.GUID;
		return VSConstants.S_OK;
	}

	public int GetStatementRange(TEXT_POSITION[] begin, TEXT_POSITION[] end)
	{
		var sourceLocation = location.Location;
		begin[0] = end[0] = new TEXT_POSITION() { dwLine = (uint)sourceLocation.ZeroBasedLine, dwColumn = 0 };
		return VSConstants.S_OK;
	}

	public int GetSourceRange(TEXT_POSITION[] begin, TEXT_POSITION[] end)
	{
		return GetStatementRange(begin, end);
	}

	public int Compare(enum_DOCCONTEXT_COMPARE Compare, IDebugDocumentContext2[] rgpDocContextSet, uint dwDocContextSetLen, out uint pdwDocContext)
	{
		pdwDocContext = 0;
		return VSConstants.E_NOTIMPL;
	}

	public int Seek(int nCount, out IDebugDocumentContext2 ppDocContext)
	{
		ppDocContext = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetName(out string pbstrName)
	{
		// OptionalName wins when set; otherwise the name is "file:line" with a one-based line,
		// e.g. "main.c:42".
		pbstrName = location.OptionalName ?? string.Format("{0}:{1}", NativePath.GetFileName(location.Location.File.Path), location.Location.OneBasedLine);
		return VSConstants.S_OK;
	}

	public int GetInfo(enum_CONTEXT_INFO_FIELDS dwFields, CONTEXT_INFO[] pinfo)
	{
		// No context info fields are filled; S_FALSE tells the caller nothing was returned.
		return VSConstants.S_FALSE;
	}

	public int Add(ulong dwCount, out IDebugMemoryContext2 ppMemCxt)
	{
		ppMemCxt = null;
        return VSConstants.E_NOTIMPL;
	}

	public int Subtract(ulong dwCount, out IDebugMemoryContext2 ppMemCxt)
	{
		ppMemCxt = null;
		return VSConstants.E_NOTIMPL;
	}

    public int Compare(enum_CONTEXT_COMPARE Compare, IDebugMemoryContext2[] rgpMemoryContextSet, uint dwMemoryContextSetLen, out uint pdwMemoryContext)
	{
		// Only CONTEXT_SAME_FUNCTION is answered, by returning the index of the first CodeContext2
		// whose location is in the same function. Entries of other types are skipped, and any
		// other comparison kind or no match gives index 0 with S_FALSE.
		if (Compare == enum_CONTEXT_COMPARE.CONTEXT_SAME_FUNCTION)
			for (uint i = 0; i < dwMemoryContextSetLen; i++)
				if (rgpMemoryContextSet[i] is CodeContext2 && location.IsSameFunction(((CodeContext2)rgpMemoryContextSet[i]).location))
				{
					pdwMemoryContext = i;
					return VSConstants.S_OK;
				}

        pdwMemoryContext = 0;
		return VSConstants.S_FALSE;
	}

	public int GetDocumentContext(out IDebugDocumentContext2 ppSrcCxt)
	{
        ppSrcCxt = this;
		return VSConstants.S_OK;
	}
}
