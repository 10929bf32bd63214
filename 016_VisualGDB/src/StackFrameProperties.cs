/*
 * Presents one debugger stack frame to Visual Studio, acting at once as the frame, its expression
 * context and a property whose children are the frame's variables. Frame details come from the
 * wrapped IStackFrame. Parsing and the register listing go through a ProgramExpressionEvaluator
 * the session creates for this frame. BuildFrameInfo assembles the call-stack row, EnumProperties
 * supplies locals (cached after the first request) or register groups, and ParseText handles a few
 * '$' pseudo-commands before normal parsing. The source file and line are looked up lazily and
 * kept for preprocessing expressions.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using VisualGDBExtensibility;
using VisualGDBExpressions;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDB;

class StackFrameProperties : ComHelperBase, IDebugStackFrame2, IDebugExpressionContext2, IDebugProperty2 
{
	DebugSessionWrapper m_Session;
	DebugContext m_Thread;
	private readonly IStackFrame m_Frame;
	int m_StackIndex;

	private readonly ProgramExpressionEvaluator m_ExpressionContext;
	private readonly DebugHostBase m_Process;

	/// <summary>
	/// Null until the first locals request builds it; returned as-is afterwards.
	/// </summary>
	List<ExpressionProperty> m_Locals;
	/// <summary>
	/// Filled on the first preprocessing request and reused afterwards, together with
	/// m_CurrentLineNumber.
	/// </summary>
	string m_CurrentFileName;
	int m_CurrentLineNumber;

	public StackFrameProperties(DebugSessionWrapper session, DebugContext thread, IStackFrame frame, int stackIndex)
	{
		m_Session = session;
		m_Process = thread.Process;
		m_Thread = thread;
		m_Frame = frame;
		m_StackIndex = stackIndex;
		// Stays null when no session is given.
		m_ExpressionContext = session?.CreateExpressionContext(frame);
	}

	RegisterGroup CreateRegisterGroup(string name)
	{
		return new RegisterGroup(name, this);
	}

	/// <summary>
	/// Null when the thread has no register-groups warning; the code below checks for that.
	/// </summary>
	private VisualGDB.GDBDebugEngine.RegisterGroupsWarning RegisterWarning => m_Thread.RegisterGroupsWarning;

	public int EnumProperties(enum_DEBUGPROP_INFO_FLAGS dwFields, uint nRadix, ref Guid guidFilter, uint dwAttrFilter, out uint pcelt, out IEnumDebugPropertyInfo2 ppEnum)
	{
		List<ExpressionProperty> result = new List<ExpressionProperty>();

		// All four locals GUIDs share one path and one cache, so after the first call every locals
		// view receives the same list instance.
		if (guidFilter == PropertyGuids.LocalsGuid || guidFilter == PropertyGuids.LocalsExtendedGuid || guidFilter == PropertyGuids.LocalsRegistersGuid || guidFilter == PropertyGuids.LocalsAllGuid)
		{
			if (m_Locals != null)
				result = m_Locals;
			else
			{
				System.Collections.IEnumerable langLocals = m_Frame.GetLocals();
				// A null list from the frame is reported as E_FAIL and nothing is cached, so the
				// next call asks the frame again.
				if (langLocals == null)
				{
					pcelt = 0;
					ppEnum = null;
					return VSConstants.E_FAIL;
				}

				foreach (IExpression l in langLocals)
					result.Add(new ExpressionProperty(m_Session, null, l, m_ExpressionContext, m_Thread, null));

				m_Locals = result;
			}
		}
		else if (guidFilter == PropertyGuids.ArgumentsGuid || guidFilter == PropertyGuids.ArgumentsExtendedGuid)
		{
			// Frames at level -1 have no listing for this view.
			if (m_Frame.Level == -1)
			{
				pcelt = 0;
				ppEnum = null;
				return VSConstants.E_FAIL;
			}

			// This view shows register groups: the evaluator's output for the given radix is split
			// into sections, and each section becomes a RegisterGroup wrapped as one top-level
			// property.
			EvaluationResult locals = m_ExpressionContext.GetLocals((int)nRadix);
			// Marks activity on the register-groups warning, if this thread has one.
			RegisterWarning?.MarkActivity();
			if (locals.Expression == null)
			{
				pcelt = 0;
				ppEnum = null;
				return VSConstants.E_FAIL;
			}

			foreach (VariableScopes.VariableScope row in VariableScopes.SplitLocalsBySection(locals, null))
			{
				RegisterGroup group = CreateRegisterGroup(row.Title);
				foreach (VariableScopes.VariableScope.VariableItem r in row.Items)
				{
					// Each register gets a callback that clears the warning's pending state; when
					// this thread has no warning, the callback does nothing.
					var warning = RegisterWarning;
					group.AddRegister(r.Name, r.Value, warning != null ? new EventHandler(warning.ClearPending) : new EventHandler((s, e) => { }));
				}

				result.Add(new ExpressionProperty(m_Session, null, group, m_ExpressionContext, m_Thread, null));
			}
		}
		else
		{
			pcelt = 0;
			ppEnum = null;
			return VSConstants.E_NOTIMPL;
		}

		pcelt = (uint)result.Count;
		// The count and the enumerator both come from the same list, cached or freshly built.
		ppEnum = ExpressionProperty.CreateRootEnumerator(result, dwFields, nRadix);
		return VSConstants.S_OK;
	}

	public int GetCodeContext(out IDebugCodeContext2 ppCodeCxt)
	{
		// Pseudo frames and frames at address 0 first try a source location built from their file
		// and line.
		if (m_Frame.IsPseudoFrame || m_Frame.Address == 0)
		{
			RawSourceLocation fileAndLine = m_Frame.FileAndLine;
			IAbstractCodeLocation abstractLocation = m_Session.CreateAbstractCodeLocation(fileAndLine);
			if (abstractLocation != null)
			{
				ppCodeCxt = new CodeContext2(m_Session, abstractLocation);
				return VSConstants.S_OK;
			}
		}

		// A pseudo frame without such a location fails. A real frame falls back to an
		// address-based context, even at address 0.
		if (m_Frame.IsPseudoFrame)
		{
			ppCodeCxt = null;
			return VSConstants.E_FAIL;
		}

		ppCodeCxt = new CodeContext(m_Session, m_Frame.Address, m_Frame, null, default(DefaultMarker));
		return VSConstants.S_OK;
	}

	public int GetDebugProperty(out IDebugProperty2 ppProperty)
	{
		ppProperty = this;
		return VSConstants.S_OK;
	}

	public int GetDocumentContext(out IDebugDocumentContext2 ppCxt)
	{
		// Always built from the frame address, without the source-location attempt that
		// GetCodeContext makes.
		ppCxt = new CodeContext(m_Session, m_Frame.Address, m_Frame, null, default(DefaultMarker));
		return VSConstants.S_OK;
	}

	public int GetExpressionContext(out IDebugExpressionContext2 ppExprCxt)
	{
		ppExprCxt = this;
		return VSConstants.S_OK;
	}

	public int GetInfo(enum_FRAMEINFO_FLAGS dwFieldSpec, uint nRadix, FRAMEINFO[] pFrameInfo)
	{
		pFrameInfo[0] = BuildFrameInfo(dwFieldSpec, (int)nRadix);
		return VSConstants.S_OK;
	}

	public int GetLanguageInfo(ref string pbstrLanguage, ref Guid pguidLanguage)
	{
		DebugLanguageInfo info = m_Frame.GetLanguageNameAndGUID();
		pbstrLanguage = info.Name;
		pguidLanguage = info.GUID;
		return VSConstants.S_OK;
	}

	public int GetName(out string pbstrName)
	{
		if (m_Frame.FunctionName != null)
			pbstrName = m_Frame.FunctionName;
		else
			pbstrName = m_Session?.GetMemoryProvider()?.GetSymbolName(m_Frame.Address, out _) ?? "???";

		return VSConstants.S_OK;
	}

	public int GetPhysicalStackRange(out ulong addrMin, out ulong addrMax)
	{
		// Only the frame's own address is reported, so min equals max.
		addrMin = addrMax = m_Frame.Address;
		return VSConstants.S_OK;
	}

	public int GetThread(out IDebugThread2 ppThread)
	{
		ppThread = m_Thread;
		return VSConstants.S_OK;
	}

	public FRAMEINFO BuildFrameInfo(enum_FRAMEINFO_FLAGS flags, int nRadix)
	{
		FRAMEINFO result = new FRAMEINFO();

		// Each block below fills its field only when requested, and adds the flag to
		// m_dwValidFields only when a value was actually set.
		if ((flags & enum_FRAMEINFO_FLAGS.FIF_FRAME) != 0)
		{
			result.m_pFrame = this;
			result.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FRAME;
		}

		IDebugModule module = m_Frame.OptionalModule;

		if ((flags & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME) != 0)
		{
			if (m_Frame.FunctionName == null)
			{
				// Without a function name, a module with a known start gives an offset name.
				// Address 0x401234 in a module starting at 0x400000 reads "ShortName + 0x1234".
				if (module != null && module.StartAddress != 0)
				{
					ulong delta = m_Frame.Address - module.StartAddress;
					result.m_bstrFuncName = string.Format("{0} + 0x{1:x}", module.ShortName, delta);
				}
				else if (m_Frame.ModuleName != null)
					result.m_bstrFuncName = m_Session.GetMemoryProvider()?.GetSymbolName(m_Frame.Address, out _) + string.Format(" (in {0})", m_Frame.ModuleName);
				else
					result.m_bstrFuncName = m_Session.GetMemoryProvider()?.GetSymbolName(m_Frame.Address, out _) ?? "???";
			}
			else
			{
				string resultStr;
				if ((flags & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_MODULE) != 0 && m_Frame.ModuleName != null)
				{
					if (m_Frame.FunctionName.Contains("!"))
						resultStr = string.Format("{0}", m_Frame.FunctionName);
					else
						resultStr = string.Format("{0}!{1}", NativePath.GetFileName(m_Frame.ModuleName), m_Frame.FunctionName);
				}
				else
					resultStr = m_Frame.FunctionName;

				// The two ARGS flags choose whether names and values appear. A non-empty hint such
				// as "argc=1" turns "main" into "main(argc=1)".
				string defaultArgHint = m_Frame.BuildArgumentsHint((flags & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_ARGS_NAMES) != 0, (flags & enum_FRAMEINFO_FLAGS.FIF_FUNCNAME_ARGS_VALUES) != 0);
				if (!string.IsNullOrEmpty(defaultArgHint))
					resultStr = resultStr + "(" + defaultArgHint + ")";

				result.m_bstrFuncName = resultStr;
			}

			result.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FUNCNAME;
		}

		if ((flags & enum_FRAMEINFO_FLAGS.FIF_LANGUAGE) != 0)
		{
			Guid guid = Guid.Empty;
			// The language GUID is fetched but dropped; only the name goes into the row.
			GetLanguageInfo(ref result.m_bstrLanguage, ref guid);

			if (result.m_bstrLanguage != null)
				result.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_LANGUAGE;
		}

		if ((flags & enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO) != 0)
		{
			RawSourceFilePath path = m_Frame.FileAndLine.File;

			// Debug info is claimed exactly when the frame's source file path is valid.
			result.m_fHasDebugInfo = path.IsValid ? 1 : 0;
			result.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_DEBUGINFO;
		}

		if ((flags & enum_FRAMEINFO_FLAGS.FIF_MODULE) != 0)
		{
			result.m_bstrModule = m_Frame.ModuleName;
			result.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_MODULE;
		}

		if ((flags & enum_FRAMEINFO_FLAGS.FIF_DEBUG_MODULEP) != 0 && module != null)
		{
			result.m_pModule = m_Thread.Engine.GetOrCreateModule(module);
			result.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_DEBUG_MODULEP;
		}

		// Only pseudo frames get flags, marked as annotated frames. For other frames FIF_FLAGS
		// stays unset even when requested.
		if ((flags & enum_FRAMEINFO_FLAGS.FIF_FLAGS) != 0 && m_Frame.IsPseudoFrame)
		{
			result.m_dwValidFields |= enum_FRAMEINFO_FLAGS.FIF_FLAGS;
			result.m_dwFlags = (uint)enum_FRAMEINFO_FLAGS_VALUES.FIFV_ANNOTATEDFRAME;
		}

		return result;
	}

	private string PreprocessExpressionIfNeeded(string text)
	{
		// Returns null when no active package or C++ language service is available; ParseText
		// treats that as a failed $PREPROCESS.
		var package = VisualGDB.VSPackage.VisualGDBPackageCommon.ProvideActiveInstance(true, null);
		CppLanguageService.CppLanguageServiceObject cppLanguageServiceObject = package?.GetCppLanguageServiceInstance();
		if (cppLanguageServiceObject == null)
			return null;

		// The lookup runs while the file name is still null. If GetSourceRange fails, the line
		// number stays at its previous value (initially 0).
		if (m_CurrentFileName == null)
		{
			IDebugDocumentContext2 ppCxt;
			GetDocumentContext(out ppCxt);
			if (ppCxt != null)
			{
				ppCxt.GetName(enum_GETNAME_TYPE.GN_FILENAME, out m_CurrentFileName);

				TEXT_POSITION[] startPos = new TEXT_POSITION[1];
				TEXT_POSITION[] endPos = new TEXT_POSITION[1];
				if (ppCxt.GetSourceRange(startPos, endPos) == VSConstants.S_OK)
					m_CurrentLineNumber = (int)startPos[0].dwLine;
			}
		}


		return cppLanguageServiceObject.InnerService.FormatPreprocessedValue(text, m_CurrentFileName, m_CurrentLineNumber, null, true);
	}

	public int ParseText(string pszCode, enum_PARSEFLAGS dwFlags, uint nRadix, out IDebugExpression2 ppExpr, out string pbstrError, out uint pichError)
	{
		// "$PREPROCESS:" is 12 characters, so "$PREPROCESS:FOO" preprocesses "FOO". The result
		// becomes a fixed-value virtual node named by the full original text.
		if (pszCode?.StartsWith("$PREPROCESS:") == true)
		{
			try
			{
				pbstrError = null;
				pichError = 0;
				string processedExpression = PreprocessExpressionIfNeeded(pszCode.Substring(12));
				if (processedExpression == null)
					throw new Exception("Failed to preprocess expression");

				ppExpr = new ExpressionProperty(m_Session, null, new VirtualExpressionNode(pszCode, processedExpression, null), m_ExpressionContext, m_Thread, null);
				return VSConstants.S_OK;
			}
			catch (Exception ex)
			{
				pbstrError = ex.Message;
				// The error position is set to the length of the message.
				pichError = (uint)pbstrError.Length;
				ppExpr = null;
				return VSConstants.E_FAIL;
			}
		}
		else if (pszCode == "$FRAMEANDTHREAD")
		{
			// Yields "level:threadID", for example "0:5" for the frame at level 0 of thread 5.
			ppExpr = new ExpressionProperty(m_Session, null, new VirtualExpressionNode(pszCode, string.Format("{0}:{1}", m_Frame.Level, m_Thread.ID), null), m_ExpressionContext, m_Thread, null);
			pbstrError = null;
			pichError = 0;
			return VSConstants.S_OK;
		}
		else if (pszCode == "$TIMESTAMP")
		{
			ppExpr = new ExpressionProperty(m_Session, null, new VirtualExpressionNode(pszCode, DateTime.Now.TimeOfDay.ToString(), null), m_ExpressionContext, m_Thread, null);
			pbstrError = null;
			pichError = 0;
			return VSConstants.S_OK;
		}
		else if (pszCode?.StartsWith("$SLEEP:") == true && int.TryParse(pszCode.Substring(7), out int msecs))
		{
			System.Threading.Thread.Sleep(msecs);
			ppExpr = new ExpressionProperty(m_Session, null, new VirtualExpressionNode(pszCode, string.Format("waited {0} msec", msecs), null), m_ExpressionContext, m_Thread, null);
			pbstrError = null;
			pichError = 0;
			return VSConstants.S_OK;
		}


		string formatSpecifier = null;

		// The text is split only if everything after the first comma is letters or spaces. "ptr,
		// x" gives expression "ptr" and specifier "x". "f(a,b)" stays whole because ')' follows
		// the comma.
		if (AppHost.ActionRunner.Settings.Common.Debug.SupportWatchFormatSpecifiers)
		{
			int commaPos = pszCode.IndexOf(',');
			if (commaPos != -1)
			{
				bool isFormatSpecifier = true;
				for (int i = commaPos + 1; i < pszCode.Length; i++)
				{
					if (!char.IsLetter(pszCode[i]) && pszCode[i] != ' ')
						isFormatSpecifier = false;
				}

				if (isFormatSpecifier)
				{
					formatSpecifier = pszCode.Substring(commaPos + 1).Trim();
					pszCode = pszCode.Substring(0, commaPos).Trim();
				}
			}
		}

		try
		{
			// The preprocessing method is passed along so the evaluator can call it on demand.
			IExpression expression = m_ExpressionContext.ParseExpression(pszCode, (int)nRadix, formatSpecifier, PreprocessExpressionIfNeeded) ?? throw new System.Exception("Failed to evaluate " + pszCode);

			pbstrError = null;
			pichError = 0;
			ppExpr = new ExpressionProperty(m_Session, null, expression, m_ExpressionContext, m_Thread, formatSpecifier);
		}
		catch (Exception ex)
		{
			// Parse failures still return S_OK with no error text. The message travels inside a
			// DebugProperty and shows up as the watch value.
			ppExpr = new DebugProperty(m_Thread, pszCode, ex.Message);
			pbstrError = null;
			pichError = 0;
		}

		return VSConstants.S_OK;
	}

	public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint nRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttrFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
	{
		// Delegates to EnumProperties with the same GUID filter; the element count is discarded.
		return EnumProperties(dwFields, nRadix, ref guidFilter, dwTimeout, out var fetched, out ppEnum);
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
		var manager = m_Session?.GetMemoryProvider();
		if (manager != null)
		{
			ppMemoryBytes = new MemoryBytes(manager);
			return VSConstants.S_OK;
		}
		else
		{
			ppMemoryBytes = null;
			return VSConstants.E_FAIL;
		}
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

	public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint nRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
	{
		// Only the type field is ever filled, with fixed text; other requested fields are left
		// untouched.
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

	public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int SetValueAsString(string pszValue, uint nRadix, uint dwTimeout)
	{
		return VSConstants.E_NOTIMPL;
	}

	public void SetExpressionValue(string name, string value)
	{
		m_ExpressionContext.SetExpressionValue(name, value);
	}

	public int ThreadId => m_Thread.ID;
	public int Level => m_Frame.Level;

	#region GUIDs
	private static class PropertyGuids
	{
		public static Guid ArgumentsGuid = new Guid("223ae797-bd09-4f28-8241-2763bdc5f713");
		public static Guid LocalsGuid = new Guid("b200f725-e725-4c53-b36a-1ec27aef12ef");
		public static Guid LocalsExtendedGuid = new Guid("196db21f-5f22-45a9-b5a3-32cddb30db06");
		public static Guid RegistersGuid = new Guid("804bccea-0475-4ae7-8a46-1862688ab863");
		public static Guid LocalsRegistersGuid = new Guid("e74721bb-10c0-40f5-807f-920d37f95419");
		public static Guid LocalsAllGuid = new Guid("939729a8-4cb0-4647-9831-7ff465240d5f");
		public static Guid ArgumentsExtendedGuid = new Guid("38fc3258-d4d8-401e-a638-779a0145e906");
	}
	#endregion
}
