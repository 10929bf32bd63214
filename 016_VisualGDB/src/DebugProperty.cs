/*
 * Hands a fixed name and formatted value to the debugger, acting both as a property and as an
 * expression that is already evaluated. No evaluation work happens: EvaluateSync returns this
 * object, and EvaluateAsync queues a completion event that reports this same object as both the
 * expression and its result. Property info carries only the fields the caller asked for, with
 * matching flags set. Value editing, children, memory, references and object IDs are either
 * reported as unsupported or come back empty.
 */
using System;
using VisualGDB;
using VisualGDBExtensibility;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;


//This class returns a named value to the debugger as a property
internal class DebugProperty : VisualGDB.ComHelperBase, IDebugProperty3, IDebugProperty2, IDebugExpression2
{
	/// <summary>
	/// Supplies the engine, program and thread for the completion event raised by EvaluateAsync.
	/// </summary>
	public readonly DebugContext evaluationContext;			//Context in which the value was evaluated

	readonly string m_name;			//GDB name of the property
	readonly string m_value;		//Formatted value of the property

	public DebugProperty(DebugContext context, string name, string value)
	{
		evaluationContext = context; m_name = name; m_value = value;
	}
	/// <summary>
	/// Returns value and ORs dwField into filledFields only when the caller requested that field;
	/// otherwise it returns default(T) and leaves the flags alone. For example, with dwFields =
	/// NAME|VALUE, bstrName and bstrValue are set, data.dwFields ends as NAME|VALUE, and
	/// bstrFullName stays null.
	/// </summary>
	T MaskProperty<T>(enum_DEBUGPROP_INFO_FLAGS dwFields, enum_DEBUGPROP_INFO_FLAGS dwField, T value, ref enum_DEBUGPROP_INFO_FLAGS filledFields)
	{
		if ((dwFields & dwField) == 0)		//Field not requested
			return default(T);

		filledFields |= dwField;
		return value;
	}

	public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint nRadix, uint dwTimeout, IDebugReference2[] rgpArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
	{
		var data = new DEBUG_PROPERTY_INFO();

		data.bstrName = MaskProperty(dwFields, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME, m_name, ref data.dwFields);
		// The same name serves as both the short and the full name.
		data.bstrFullName = MaskProperty(dwFields, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME, m_name, ref data.dwFields);
        
		data.bstrValue = MaskProperty(dwFields, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE, m_value, ref data.dwFields);
		data.pProperty = MaskProperty(dwFields, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP, this, ref data.dwFields);

		// Whenever attributes are requested, the value is flagged with DBG_ATTRIB_VALUE_ERROR.
		data.dwAttrib = MaskProperty(dwFields, enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB, enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_ERROR, ref data.dwFields);

        // The caller must supply an array with at least one element.
        pPropertyInfo[0] = data;
		return VSConstants.S_OK;
	}

	public int SetValueAsString(string value, uint dwRadix, uint dwTimeout)
	{
		return VSConstants.E_NOTIMPL;
	}

	public int SetValueAsReference(IDebugReference2[] rgpArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout)
	{
		return VSConstants.E_NOTIMPL;
	}


    public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
	{
		// No children are reported: a null enumerator with S_FALSE.
		ppEnum = null;
		return VSConstants.S_FALSE;
	}


	public int GetParent(out IDebugProperty2 ppParent)
	{
		ppParent = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost)
	{
		ppDerivedMost = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
	{
		ppMemoryBytes = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetMemoryContext(out IDebugMemoryContext2 ppMemory)
	{
		ppMemory = null; return VSConstants.E_FAIL;
	}

	public int GetSize(out uint pSize)
	{
		pSize = 0;
		return VSConstants.E_NOTIMPL;
	}

	public int GetReference(out IDebugReference2 ppReference)
	{
		ppReference = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo)
	{
		pExtendedInfo = null;
		return VSConstants.E_NOTIMPL;
	}

	public int GetStringCharLength(out uint pLen)
	{
		// The string length is reported as zero and GetStringChars fails, so the text is exposed
		// only through bstrValue.
		pLen = 0; return VSConstants.S_OK;
	}

	public int GetStringChars(uint buflen, ushort[] rgString, out uint pceltFetched)
	{
		pceltFetched = 0;
		return VSConstants.E_FAIL;
	}

	public int CreateObjectID()
	{
		return VSConstants.E_NOTIMPL;
	}

	public int DestroyObjectID()
	{
		return VSConstants.E_NOTIMPL;
	}

	public int GetCustomViewerCount(out uint pcelt)
	{
		pcelt = 0; return VSConstants.S_OK;
	}

	public int GetCustomViewerList(uint celtSkip, uint celtRequested, DEBUG_CUSTOM_VIEWER[] rgViewers, out uint pceltFetched)
	{
		pceltFetched = 0;
		return VSConstants.E_NOTIMPL;
	}

	public int SetValueAsStringWithError(string pValue, uint dwRadix, uint dwTimeout, out string errorString)
	{
		errorString = null;
		return VSConstants.E_NOTIMPL;
	}

	public int EvaluateAsync(enum_EVALFLAGS dwFlags, IDebugEventCallback2 pExprCallback)
	{
		// The completion is queued through AppHost.BeginInvoke rather than raised inside this
		// call. It goes out through the context's engine, so pExprCallback is not used.
		AppHost.BeginInvoke(() => expressionCompleted());
		return VSConstants.S_OK;
	}

	public int Abort()
	{
		return VSConstants.E_NOTIMPL;
	}

	public int EvaluateSync(enum_EVALFLAGS dwFlags, uint dwTimeout, IDebugEventCallback2 pExprCallback, out IDebugProperty2 ppResult)
	{
		ppResult = this;
		return VSConstants.S_OK;
	}

	int expressionCompleted()
	{
		// The event is scoped to the context's program, and its thread is set to the evaluation
		// context itself.
		evaluationContext.Engine.SendDebugEvent(new EvaluationCompleteEvent(evaluationContext.Program, this) { thread = evaluationContext }, false);

		return 0;
	}

	/// <summary>
	/// The base class uses EventInterface to know which event interface to report. Both
	/// GetExpression and GetResult return the owning property.
	/// </summary>
	private class EvaluationCompleteEvent : ProgramScopedSyncEvent, IDebugExpressionEvaluationCompleteEvent2
	{
		DebugProperty owner_;

		public EvaluationCompleteEvent(IDebugProgram2 debugProgram, DebugProperty owner)
			: base(debugProgram)
		{
			owner_ = owner;
		}

		public override Type EventInterface
		{
			get
			{
				return typeof(IDebugExpressionEvaluationCompleteEvent2);
			}
		}
        
		public int GetExpression(out IDebugExpression2 ppExpr)
		{
			ppExpr = owner_;
			return VSConstants.S_OK;
		}

		public int GetResult(out IDebugProperty2 ppResult)
		{
			ppResult = owner_;
			return VSConstants.S_OK;
		}
	}
}
