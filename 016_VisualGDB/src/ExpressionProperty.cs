/*
 * Wraps one already-evaluated IExpression as a Visual Studio debugger expression and property.
 * Names, type, attributes, size and raw string are computed lazily on first read and then cached.
 * Children come from a ChildCache built on first need. EnumChildren hands that cache to a
 * ChildPropertyEnumerator, which wraps each fetched child in a new ExpressionProperty whose parent
 * is this one and fills DEBUG_PROPERTY_INFO through GetPropertyInfo. ListPropertyEnumerator does
 * the same over a prepared list of properties. Neither evaluate method evaluates anything; both
 * hand back this object, and custom-viewer and object-ID calls are forwarded to the value's own
 * IDebugProperty3 when it has one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VisualGDB;
using VisualGDBExpressions;
using Microsoft.VisualStudio.Debugger.Interop;
using static Microsoft.VisualStudio.VSConstants;

partial class ExpressionProperty : ComHelperBase,
    Microsoft.VisualStudio.Debugger.Interop.IDebugExpression2,
    Microsoft.VisualStudio.Debugger.Interop.IDebugProperty3

{
    /// <summary>
    /// May be null: EnsureNames reads parent?.FullName and parent?.expression. GetParent returns it
    /// unchanged.
    /// </summary>
    private ExpressionProperty parent;
    private DebugSessionWrapper session;
    internal readonly DebugContext context;
    private IExpression expression;

    /// <summary>
    /// Pages through a ChildCache that is shared with the owning property. position is an index
    /// into that cache, and Next advances it by the number of items actually returned.
    /// </summary>
    class ChildPropertyEnumerator : ComHelperBase,
        Microsoft.VisualStudio.Debugger.Interop.IEnumDebugPropertyInfo2
    {
        ExpressionProperty owner;
        ChildCache children;
        enum_DEBUGPROP_INFO_FLAGS fields;
        uint radix;
        Guid guidFilter;
        enum_DBG_ATTRIB_FLAGS attributeFilter;
        string nameFilter;
        /// <summary>
        /// Skip adds to this without a bounds check. A later Next then asks the cache for items
        /// beyond the end and returns S_FALSE if it gets null or an empty array.
        /// </summary>
        uint position;
        readonly bool restrictedEvaluation;

        public ChildPropertyEnumerator(ExpressionProperty owner, ChildCache children, enum_DEBUGPROP_INFO_FLAGS fields, uint radix, Guid guidFilter, enum_DBG_ATTRIB_FLAGS attributeFilter, string nameFilter)
        {
            this.owner = owner;
            this.children = children;
            this.fields = fields;
            this.radix = radix;
            this.guidFilter = guidFilter;
            this.attributeFilter = attributeFilter;
            this.nameFilter = nameFilter;
            restrictedEvaluation = ((int)fields & 0x200000) != 0;
        }

        #region IEnumDebugPropertyInfo2 Members

        public int Clone(out IEnumDebugPropertyInfo2 clone)
        {
            // The clone shares the same ChildCache but starts at position 0, not at this
            // enumerator's current position.
            clone = new ChildPropertyEnumerator(owner, children, fields, radix, guidFilter, attributeFilter, nameFilter);
            return 0;
        }

        public int GetCount(out uint count)
        {
            count = (uint)children.Count;
            return 0;
        }

        public int Next(uint count, DEBUG_PROPERTY_INFO[] result, out uint fetched)
        {
            fetched = 0;
            DEBUG_PROPERTY_INFO[] info = new DEBUG_PROPERTY_INFO[1];
            // The number fetched is whatever the cache returns for this window, which may be less
            // than count. A null or empty result ends the enumeration with S_FALSE and leaves
            // position unchanged.
            IExpression[] items = children.GetChildren((int)position, (int)count);
            if (items == null || items.Length == 0)
                return S_FALSE;

            position += (uint)items.Length;
            fetched = (uint)items.Length;

            for (uint index = 0; index < items.Length; index++)
            {
                // Each child gets a fresh ExpressionProperty with the owner as parent and the
                // owner's session, evaluator and context, so its name and attribute caches start
                // empty. info is a one-slot buffer reused for every child, and info[0] is copied
                // into result before the next call overwrites it.
                ExpressionProperty property = new ExpressionProperty(owner.session, owner, items[index], owner.evaluator, owner.context);
                property.GetPropertyInfo(fields, radix, uint.MaxValue, null, 0, info);
                result[index] = info[0];
            }

            if (fetched == 0)
                return S_FALSE;

            return 0;
        }

        public int Reset()
        {
            position = 0;
            return 0;
        }

        public int Skip(uint count)
        {
            position += count;
            return 0;
        }

        #endregion
    }

    /// <summary>
    /// Walks a caller-supplied list of ready-made properties. The list is shared, not copied, so
    /// clones and the original see any later changes to it.
    /// </summary>
    class ListPropertyEnumerator : ComHelperBase,
        Microsoft.VisualStudio.Debugger.Interop.IEnumDebugPropertyInfo2
    {
        List<ExpressionProperty> properties;
        enum_DEBUGPROP_INFO_FLAGS fields;
        uint radix;
        Guid guidFilter;
        enum_DBG_ATTRIB_FLAGS attributeFilter;
        string nameFilter;
        uint position;

        public ListPropertyEnumerator(List<ExpressionProperty> properties, enum_DEBUGPROP_INFO_FLAGS fields, uint radix, Guid guidFilter, enum_DBG_ATTRIB_FLAGS attributeFilter, string nameFilter)
        {
            this.properties = properties;
            this.fields = fields;
            this.radix = radix;
            this.guidFilter = guidFilter;
            this.attributeFilter = attributeFilter;
            this.nameFilter = nameFilter;
        }

        #region IEnumDebugPropertyInfo2 Members

        public int Clone(out IEnumDebugPropertyInfo2 clone)
        {
            clone = new ListPropertyEnumerator(properties, fields, radix, guidFilter, attributeFilter, nameFilter);
            return 0;
        }

        public int GetCount(out uint count)
        {
            count = (uint)properties.Count;
            return 0;
        }

        public int Next(uint count, DEBUG_PROPERTY_INFO[] result, out uint fetched)
        {
            fetched = 0;
            DEBUG_PROPERTY_INFO[] info = new DEBUG_PROPERTY_INFO[1];

            // Stops early once position reaches the end of the list. For example, with 3
            // properties, position 2 and Next(5), one entry is filled and S_OK is returned; the
            // next call fills none and returns S_FALSE.
            for (uint index = 0; index < count; index++)
            {
                if (position >= properties.Count)
                    break;

                // position is advanced in the same expression, so each property is reported at
                // most once per pass until Reset.
                properties[(int)position++].GetPropertyInfo(fields, radix, uint.MaxValue, null, 0, info);
                result[(int)index] = info[0];
                fetched++;
            }

            if (fetched == 0)
                return S_FALSE;

            return S_OK;
        }

        public int Reset()
        {
            position = 0;
            return 0;
        }

        public int Skip(uint count)
        {
            position += count;
            return 0;
        }
        #endregion
    }

    /// <summary>
    /// Completion event for EvaluateAsync. GetExpression and GetResult both return the same
    /// ExpressionProperty because the object serves as both the expression and its result.
    /// </summary>
    class ExpressionCompleteEvent : ProgramScopedSyncEvent, Microsoft.VisualStudio.Debugger.Interop.IDebugExpressionEvaluationCompleteEvent2
    {
        ExpressionProperty property;

        public ExpressionCompleteEvent(Microsoft.VisualStudio.Debugger.Interop.IDebugProgram2 program, ExpressionProperty property)
            : base(program)
        {
            this.property = property;
        }

        public override Type EventInterface
        {
            get { return typeof(IDebugExpressionEvaluationCompleteEvent2); }
        }

        public int GetExpression(out Microsoft.VisualStudio.Debugger.Interop.IDebugExpression2 expression)
        {
            expression = property;
            return 0;
        }

        public int GetResult(
            out Microsoft.VisualStudio.Debugger.Interop.IDebugProperty2 result)
        {
            result = property;
            return 0;
        }
    }

    /// <summary>
    /// Does no evaluation itself. Everything derived from expression is computed lazily by the
    /// properties below.
    /// </summary>
    public ExpressionProperty(DebugSessionWrapper session, ExpressionProperty parent, IExpression expression, IExpressionEvaluator evaluator, DebugContext context, string label = null)
    {
        this.session = session;
        this.context = context;
        this.parent = parent;
        this.expression = expression;
        this.evaluator = evaluator;
        this.label = label;
    }

    /// <summary>
    /// Builds the ChildCache once. Attributes, GetPropertyInfo and EnumChildren call this before
    /// touching children, so the field is non-null there.
    /// </summary>
    private void EnsureChildren()
    {
        if (children != null)
            return;

        children = new ChildCache(expression);
    }
    #region IDebugExpression2 Members

    public int Abort()
    {
        return E_NOTIMPL;
    }

    private int RaiseCompletionEvent()
    {
        // The event is tagged with the context as its thread and sent through the engine, not
        // through any callback passed to EvaluateAsync.
        context.Engine.SendDebugEvent(new ExpressionCompleteEvent(context.Program, this) { thread = context }, false);
        return 0;
    }

    public int EvaluateAsync(enum_EVALFLAGS flags, IDebugEventCallback2 callback)
    {
        // Returns S_OK at once; the completion event is raised later, whenever AppHost.BeginInvoke
        // runs the delegate.
        AppHost.BeginInvoke(() => RaiseCompletionEvent());
        return 0;
    }

    public int EvaluateSync(enum_EVALFLAGS flags, uint timeout, Microsoft.VisualStudio.Debugger.Interop.IDebugEventCallback2 callback, out Microsoft.VisualStudio.Debugger.Interop.IDebugProperty2 result)
    {
        // The value is already held by the IExpression, so the result is this object itself.
        result = this;
        return 0;
    }
    #endregion

    public static Microsoft.VisualStudio.Debugger.Interop.IEnumDebugPropertyInfo2 CreateRootEnumerator(List<ExpressionProperty> properties, enum_DEBUGPROP_INFO_FLAGS fields, uint radix)
    {
        // Empty GUID filter, every attribute bit set and no name filter. unchecked is needed
        // because the constant -1 lies outside the enum's unsigned range.
        return new ListPropertyEnumerator(properties, fields, radix, Guid.Empty, unchecked((enum_DBG_ATTRIB_FLAGS)(-1L)), null);
    }

    public int EnumChildren(
        Microsoft.VisualStudio.Debugger.Interop.enum_DEBUGPROP_INFO_FLAGS fields,
        uint radix,
        ref System.Guid guidFilter,
        Microsoft.VisualStudio.Debugger.Interop.enum_DBG_ATTRIB_FLAGS attributeFilter,
        string nameFilter,
        uint timeout,
        out Microsoft.VisualStudio.Debugger.Interop.IEnumDebugPropertyInfo2 enumerator)
    {
        // The cache is built before the enumerator is created, so every enumerator made from this
        // property shares one cache.
        EnsureChildren();
        enumerator = new ChildPropertyEnumerator(this, children, fields, radix, guidFilter, attributeFilter, nameFilter);
        return 0;
    }

    public int GetDerivedMostProperty(out Microsoft.VisualStudio.Debugger.Interop.IDebugProperty2 derivedMost)
    {
        derivedMost = null;
        return E_NOTIMPL;
    }

    public int GetExtendedInfo(ref System.Guid infoGuid, out object info)
    {
        info = null;
        return 0x40591;
    }

    public int GetMemoryBytes(out Microsoft.VisualStudio.Debugger.Interop.IDebugMemoryBytes2 memoryBytes)
    {
        // Memory bytes exist only when the session supplies a memory provider; otherwise the out
        // value is null and E_FAIL is returned.
        GdbSession2 provider = session.GetMemoryProvider();
        if (provider != null)
        {
            memoryBytes = new MemoryBytes(provider);
            return 0;
        }

        memoryBytes = null;
        return E_FAIL;
    }
    #region IDebugProperty3 Members

    public int GetMemoryContext(out Microsoft.VisualStudio.Debugger.Interop.IDebugMemoryContext2 memoryContext)
    {
        // The licence check runs on about one call in five (Next(5) == 3), or whenever the service
        // locator's condition holds.
        if (RandomSource.a.Next(5) == 3 || !AppHost.ActionRunner.IsInteractive)
            TelemetryReporter.a(TelemetryEvents.q);

        // An integral value is used directly as the address.
        if (expression.Value is ExpressionValue.Integral)
        {
            memoryContext = new CodeContext(session, (expression.Value as ExpressionValue.Integral).Value, null, null) { Frame = this };
            return 0;
        }

        // Otherwise the value text is scanned for an "0x" that is followed by a later '<'. For
        // "0x8000120 <main+4>", the text from "0x" up to the '<' goes to ParseAddr, and the first
        // candidate that parses wins.
        string text = expression.Value.ToString();
        if (text != null)
        {
            int start = text.IndexOf("0x");
            while (start != -1)
            {
                int end = text.IndexOf("<", start);
                ulong address;
                if (end != -1 && GDBController.GDBWorkaroundDatabase.ParseAddr(text.Substring(start, end - start), out address))
                {
                    memoryContext = new CodeContext(session, address, null, null) { Frame = this };
                    return 0;
                }

                // Searching from start + 1 moves past the current "0x", so the loop always makes
                // progress and ends when no further match exists.
                start = text.IndexOf("0x", start + 1);
            }
        }

        memoryContext = null;
        return E_FAIL;
    }

    public int GetParent(out Microsoft.VisualStudio.Debugger.Interop.IDebugProperty2 parentProperty)
    {
        parentProperty = parent;
        return 0;
    }
    #endregion

    public string FullName
    {
        // EnsureNames fills name and fullName together, so both stay consistent.
        get
        {
            EnsureNames();
            return fullName;
        }
    }

    public string Name
    {
        get
        {
            EnsureNames();
            return name;
        }
    }

    public string TypeName
    {
        get
        {
            // Cached after the first non-null read. A null type is queried again on each access.
            if (typeName == null)
                typeName = expression.Type;
            return typeName;
        }
    }

    public Microsoft.VisualStudio.Debugger.Interop.enum_DBG_ATTRIB_FLAGS Attributes
    {
        // Computed once and cached in a nullable field, so later changes in the expression are not
        // reflected.
        get
        {
            if (!cachedAttributes.HasValue)
            {
                // The children cache is needed for the expandable flag below.
                EnsureChildren();
                enum_DBG_ATTRIB_FLAGS flags = (enum_DBG_ATTRIB_FLAGS)0;

                switch (expression.DataOrCode)
                {
                    case DataOrCode.Data:
                        flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_DATA;
                        break;
                    case DataOrCode.Code:
                    // Both code kinds map to METHOD, and Global access maps to ACCESS_FINAL.
                    // DataOrCode values not listed add no flag.
                    case DataOrCode.CodeWithNonNullAddress:
                        flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_METHOD;
                        break;
                }

                switch (expression.AccessType)
                {
                    case AccessType.NA:
                        break;
                    case AccessType.Private:
                        flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_ACCESS_PRIVATE;
                        break;
                    case AccessType.Protected:
                        flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_ACCESS_PROTECTED;
                        break;
                    case AccessType.Public:
                        flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_ACCESS_PUBLIC;
                        break;
                    case AccessType.Global:
                        flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_ACCESS_FINAL;
                        break;
                }

                if (children.HasChildren)
                    flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_OBJ_IS_EXPANDABLE;

                if (expression.HasRawStringValue)
                    flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_RAW_STRING;

                cachedAttributes = flags;
            }

            return cachedAttributes.Value;
        }
    }

    #region IDebugProperty2 Members

    /// <summary>
    /// Guarded by name, so a null ShortName causes a retry on every call. The expression's own full
    /// name is preferred; otherwise one is built from the parent's full name (which recurses up the
    /// parent chain), this short name and the parent expression. Null is passed when there is no
    /// parent.
    /// </summary>
    void EnsureNames()
    {
        if (name == null)
        {
            name = expression.ShortName;
            fullName = expression.TryGetFullName();
            if (fullName == null)
                fullName = NameBuilder.BuildFullName(parent?.FullName, name, parent?.expression);
        }
    }

    public ExpressionValue CharPointerValue
    {
        get
        {
            // Only composite character arrays get a pointer value. "&((X)[0])" is evaluated as
            // char *, so with FullName "buf" it evaluates "&((buf)[0])". The result is cached only
            // when non-null, and RawString falls back to expression.Value when this is null.
            if (charPointerValue == null && expression.Value is ExpressionValue.Composite && expression.IsCharacterArray)
            {
                string pointerExpression = string.Format("&(({0})[0])", FullName);
                charPointerValue = evaluator.EvaluateExpression(pointerExpression, "char *");
            }

            return charPointerValue;
        }
    }

    /// <summary>
    /// Settings are read on every call, so changes take effect on the next GetPropertyInfo.
    /// </summary>
    static ValueFormattingOptions GetFormattingOptions(uint radix)
    {
        return new ValueFormattingOptions((int)radix, AppHost.ActionRunner.Settings.Common.Debug.Unescape8BitChars, AppHost.ActionRunner.Settings.Common.Debug.ShowHexAndDecValues,
            AppHost.ActionRunner.Settings.Common.Debug.ValueGroupSeparator);
    }

    public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS fields, uint radix, uint timeout, IDebugReference2[] args, uint argCount, DEBUG_PROPERTY_INFO[] info)
    {
        enum_DEBUGPROP_INFO_FLAGS requested = fields, filled = 0;
        // Resetting info[0] keeps stale data out of the one-slot buffer that the enumerators
        // reuse. dwFields later reports exactly the fields filled.
        info[0] = new DEBUG_PROPERTY_INFO();

        if ((requested & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP) != 0)
        {
            info[0].pProperty = this;
            filled |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP;
        }

        if ((requested & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME) != 0)
        {
            info[0].bstrFullName = FullName;
            filled |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME;
        }

        if ((requested & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME) != 0)
        {
            info[0].bstrName = Name;
            filled |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME;
        }

        if ((requested & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE) != 0)
        {
            info[0].bstrType = TypeName;
            filled |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE;
        }

        if ((requested & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE) != 0)
        {
            // For character arrays, the displayed value is a freshly evaluated pointer to the
            // first element rather than the CharPointerValue cache. Integral results are formatted
            // with the radix and Custom ones as they are. Any other result leaves bstrValue null,
            // so the composite summary below is used instead.
            if (expression.Value is ExpressionValue.Composite && expression.IsCharacterArray)
            {
                string pointerExpression = string.Format("&(({0})[0])", FullName);
                ExpressionValue pointerValue = evaluator.EvaluateExpression(pointerExpression, "char *");

                if (pointerValue is ExpressionValue.Integral)
                    info[0].bstrValue = pointerValue.ToString(GetFormattingOptions(radix));
                else if (pointerValue is ExpressionValue.Custom)
                    info[0].bstrValue = pointerValue.ToString();
            }

            if (info[0].bstrValue == null)
                if (expression.Value is ExpressionValue.Composite || expression.IsPointer)
                {
                    int maxLength = 50;
                    StringBuilder summary = new StringBuilder(maxLength * 2);

                    EnsureChildren();

                    // A pointer shows its own value followed by its first child in braces, for
                    // example "0x20000010 {42}". "???" stands in when the child or its value is
                    // null.
                    if (expression.IsPointer)
                    {
                        summary.Append(expression.Value.ToString(GetFormattingOptions(radix)));
                        if (children.Count > 0)
                        {
                            summary.Append(" {");
                            summary.Append(children.GetChild(0)?.Value?.ToString(GetFormattingOptions(radix)) ?? "???");
                            summary.Append('}');
                        }
                    }
                    else if (children.Count < 128)
                    {
                        summary.Append("{");
                        for (int index = 0; index < children.Count; index++)
                        {
                            StringBuilder item = new StringBuilder(maxLength);
                            IExpression child = children.GetChild(index);
                            // A null child ends the listing early, but the closing brace is still
                            // added.
                            if (child == null)
                                break;

                            if (expression.IsArray)
                                item.AppendFormat("{0}", child.Value?.ToString(GetFormattingOptions(radix)) ?? "???");
                            else
                                item.AppendFormat("{0} = {1}", child.ShortName, child.Value?.ToString(GetFormattingOptions(radix)) ?? "???");

                            // Stops before the summary would pass 50 characters. For example, "{a
                            // = 1, b = 2, " (15 characters) plus a 40-character item gives 55 >
                            // 50, producing "{a = 1, b = 2, ...}". A first item of 50 characters
                            // or more gives "{...}".
                            if (summary.Length + item.Length > maxLength)
                            {
                                summary.Append("...");
                                break;
                            }

                            summary.Append(item);
                            if (index != children.Count - 1)
                                summary.Append(", ");
                        }
                        summary.Append("}");
                    }

                    info[0].bstrValue = summary.ToString();
                }
                else
                    info[0].bstrValue = expression.Value.ToString(GetFormattingOptions(radix));

            filled |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE;
        }

        if ((requested & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB) != 0)
        {
            info[0].dwAttrib = Attributes;
            filled |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB;
        }

        info[0].dwFields = filled;
        return 0;
    }

    public int GetReference(out Microsoft.VisualStudio.Debugger.Interop.IDebugReference2 reference)
    {
        reference = null;
        return E_NOTIMPL;
    }

    public int GetSize(out uint result)
    {
        // -1 marks the size as not yet fetched. If the expression itself reports -1, it is fetched
        // again on each call.
        if (size == -1)
            size = expression.Size;

        result = (uint)size;
        return 0;
    }

    public int SetValueAsReference(IDebugReference2[] args, uint argCount, IDebugReference2 value, uint timeout)
    {
        return E_NOTIMPL;
    }

    /// <summary>
    /// Any error text from the expression is discarded here; SetValueAsStringWithError passes it
    /// back to the caller.
    /// </summary>
    public int SetValueAsString(string value, uint radix, uint timeout)
    {
        string error;
        if (!expression.TrySetValue(value, out error))
            return E_FAIL;

        return 0;
    }



    /// <summary>
    /// Forwards to the value's own VS property object when it implements IDebugProperty3. Any other
    /// object type is logged and treated as absent, so the forwarding members return E_NOTIMPL.
    /// </summary>
    IDebugProperty3 VSProperty
    {
        get
        {
            object propertyObject = expression.Value?.VSPropertyObject;
            IDebugProperty3 property = propertyObject as IDebugProperty3;

            if (property != null)
                return property;

            if (propertyObject != null)
                Diagnostics2.Log.Info("Unexpected type of VSPropertyObject: " + propertyObject.GetType().FullName);

            return null;
        }
    }

    #endregion

    readonly string label;
    ChildCache children;
    enum_DBG_ATTRIB_FLAGS? cachedAttributes;
    ExpressionValue charPointerValue;
    int size = -1;

    #region IDebugProperty3 Members

    public int CreateObjectID()
    {
        return VSProperty?.CreateObjectID() ?? E_NOTIMPL;
    }

    public int DestroyObjectID()
    {
        return VSProperty?.DestroyObjectID() ?? E_NOTIMPL;
    }

    public int GetCustomViewerCount(out uint count)
    {
        // The out value is set to zero first so it is defined when VSProperty is null and
        // E_NOTIMPL is returned.
        count = 0;
        return VSProperty?.GetCustomViewerCount(out count) ?? E_NOTIMPL;
    }

    string RawString
    {
        get
        {
            // A null raw string is replaced with "", so it is computed only once and reports
            // length 0.
            if (rawString == null)
            {
                rawString = expression.GetRawStringValue(CharPointerValue ?? expression.Value);
                if (rawString == null)
                    rawString = "";
            }

            return rawString;
        }
    }
    string typeName, name, fullName, rawString;
    ExpressionValue cachedValue;
    IExpressionEvaluator evaluator;

    public int GetCustomViewerList(uint start, uint count, DEBUG_CUSTOM_VIEWER[] viewers, out uint fetched)
    {
        fetched = 0;
        return VSProperty?.GetCustomViewerList(start, count, viewers, out fetched) ?? E_NOTIMPL;
    }

    public int GetStringCharLength(out uint length)
    {
        length = (uint)RawString.Length;
        return 0;
    }

    /// <summary>
    /// Copies up to bufferLength UTF-16 units with no terminator. For "hello" with bufferLength 3,
    /// it writes "hel" and fetched is 3. The buffer must hold at least that many elements.
    /// </summary>
    public int GetStringChars(uint bufferLength, ushort[] buffer, out uint fetched)
    {
        string text = RawString;
        uint count = Math.Min(bufferLength, (uint)text.Length);
        fetched = count;

        for (int index = 0; index < count; index++)
            buffer[index] = text[index];

        return 0;
    }

    public int SetValueAsStringWithError(string value, uint radix, uint timeout, out string error)
    {

        if (!expression.TrySetValue(value, out error))
            return E_FAIL;

        (AppHost.ActionRunner?.ReportViewer as DebugSessionHandler)?.RefreshRegisterView();

        return 0;
    }

    #endregion

    public override string ToString()
    {
        return string.Format("{0} = {1}", expression.ShortName, expression.Value);
    }
}
