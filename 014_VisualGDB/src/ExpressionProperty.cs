/*
 * Wraps an IExpression as a Visual Studio debug property so the debugger's variable windows can
 * read its name, type, value and attributes, expand it, edit it, and fetch its memory or string
 * contents. Names, type, attributes, size and string values are computed lazily on first access
 * and cached in fields for the life of the object, and RequireManager creates the child
 * ExpressionManager once. EnumChildren hands that manager to PropertyChildEnumerator, which pages
 * children out of it and wraps each in a new ExpressionProperty whose parent is this one, so full
 * names can be built up the parent chain. PropertyListEnumerator instead walks a caller-supplied
 * list of existing properties. Object-ID and custom-viewer calls are forwarded to a Visual Studio
 * property object carried by the evaluated value, if there is one.
 */
using System;
using System.Collections.Generic;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Debugger.Interop;
using VisualGDBExpressions;
using VisualGDB;
using System.Text;

partial class ExpressionProperty: ComHelperBase, IDebugExpression2, IDebugProperty3
{
    /// <summary>
    /// Status returned by GetExtendedInfo, which never supplies extended info.
    /// </summary>
    private const int S_GETEXTENDEDINFO_NO_EXTENDEDINFO = 0x40591;

    /// <summary>
    /// Property this one was expanded from, or null at the root; used by GetParent and to build
    /// FullName when the expression cannot name itself.
    /// </summary>
    private ExpressionProperty parent;
    /// <summary>
    /// Debug session used for memory access and for creating memory contexts.
    /// </summary>
    private SessionActivation value;
    internal readonly VSExpressionManager.RootExpressionManagerRecord propertyFactory;
    /// <summary>
    /// Underlying expression that names, type, attributes, size and value edits are read from or
    /// written to.
    /// </summary>
    private IExpression hintExpression;
    /// <summary>
    /// Lazy caches: shortName doubles as the 'already retrieved' marker in RetrieveNames, type is
    /// filled by TypeName, and aliasStringValueToShow by StringValueToTheMaxLength.
    /// </summary>
    private string shortName, fullName, type, aliasStringValueToShow;
    private ExpressionValue cachedValue;
    /// <summary>
    /// Evaluator passed on to child properties and used to evaluate the char-pointer expression for
    /// character arrays.
    /// </summary>
    private IExpressionEvaluator evaluator;
    private readonly string IDNonce;

    private ExpressionManager cachedManager;
    /// <summary>
    /// Null until Attributes computes the flags once.
    /// </summary>
    private enum_DBG_ATTRIB_FLAGS? cachedFlags;
    /// <summary>
    /// Stays null when the value is not a character array, so CharPointerValue repeats its check on
    /// each call in that case.
    /// </summary>
    private ExpressionValue cachedStringValue;
    /// <summary>
    /// -1 means the size has not yet been read from hintExpression.Size.
    /// </summary>
    private int cachedSize = -1;

    public ExpressionProperty(SessionActivation value, ExpressionProperty parent, IExpression expression, IExpressionEvaluator evaluator, VSExpressionManager.RootExpressionManagerRecord propertyFactory, string IDNonce = null)
    {
        this.value = value;
        this.propertyFactory = propertyFactory;
        this.parent = parent;
        hintExpression = expression;
        this.evaluator = evaluator;
        this.IDNonce = IDNonce;
    }

    /// <summary>
    /// Builds the child manager on first use; EnumChildren, Attributes and value formatting all
    /// call this before touching cachedManager.
    /// </summary>
    private void RequireManager()
    {
        if (cachedManager != null)
            return;

        cachedManager = new ExpressionManager(hintExpression);
    }

    public int Abort()
    {
        return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// Starts EvaluateInBackground as background work and returns S_OK at once; the flags and
    /// callback are not passed on.
    /// </summary>
    public int EvaluateAsync(enum_EVALFLAGS dwFlags, IDebugEventCallback2 pExprCallback)
    {
        ExtensionHost.RunInBackground<int>(EvaluateInBackground);

        return VSConstants.S_OK;
    }

    /// <summary>
    /// Nothing is evaluated here: the property itself is the result, and its value is worked out
    /// lazily when its info is requested.
    /// </summary>
    public int EvaluateSync(enum_EVALFLAGS dwFlags, uint dwTimeout, IDebugEventCallback2 pExprCallback, out IDebugProperty2 ppResult)
    {
        ppResult = this;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Wraps an existing list of properties with no GUID or name filter and every bit set in the
    /// attribute filter.
    /// </summary>
    public static IEnumDebugPropertyInfo2 CreateEnumerator(List<ExpressionProperty> list, enum_DEBUGPROP_INFO_FLAGS dwFields, uint nRadix)
    {
        return new PropertyListEnumerator(list, dwFields, nRadix, System.Guid.Empty, unchecked((enum_DBG_ATTRIB_FLAGS) (-1)), null);
    }

    /// <summary>
    /// The enumerator shares cachedManager, so children it pages come from the same manager that
    /// Attributes and value formatting use.
    /// </summary>
    public int EnumChildren(enum_DEBUGPROP_INFO_FLAGS dwFields, uint dwRadix, ref Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter, uint dwTimeout, out IEnumDebugPropertyInfo2 ppEnum)
    {
        RequireManager();
        ppEnum = new PropertyChildEnumerator(this, cachedManager, dwFields, dwRadix, guidFilter, dwAttribFilter, pszNameFilter);
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Pages children out of an ExpressionManager with a cursor in index; each fetched child
    /// becomes a fresh ExpressionProperty, so per-child caches are not kept between calls to Next.
    /// </summary>
    private class PropertyChildEnumerator : ComHelperBase, IEnumDebugPropertyInfo2
    {
        private const enum_DEBUGPROP_INFO_FLAGS NoSideEffectsFlag = (enum_DEBUGPROP_INFO_FLAGS)0x200000;

        private ExpressionProperty parentProperty;
        private ExpressionManager manager;
        private enum_DEBUGPROP_INFO_FLAGS dwFields;
        private uint nRadix;
        private Guid guidFilter;
        private enum_DBG_ATTRIB_FLAGS dwAttribFilter;
        private string pszNameFilter;
        private uint index;
        private readonly bool RefreshOnAccess;

        public PropertyChildEnumerator(ExpressionProperty parentProperty, ExpressionManager manager, enum_DEBUGPROP_INFO_FLAGS dwFields, uint nRadix, Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter)
        {
            this.parentProperty = parentProperty;
            this.manager = manager;
            this.dwFields = dwFields;
            this.nRadix = nRadix;
            this.guidFilter = guidFilter;
            this.dwAttribFilter = dwAttribFilter;
            this.pszNameFilter = pszNameFilter;
            RefreshOnAccess = (dwFields & NoSideEffectsFlag) != 0;
        }

        public int Clone(out IEnumDebugPropertyInfo2 ppEnum)
        {
            // The clone starts at index 0 rather than at this enumerator's current position.
            ppEnum = new PropertyChildEnumerator(parentProperty, manager, dwFields, nRadix, guidFilter, dwAttribFilter, pszNameFilter);
            return VSConstants.S_OK;
        }

        public int GetCount(out uint pcelt)
        {
            // Count comes straight from the manager, not from how many children have been fetched.
            pcelt = (uint)manager.ChildrenCount;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// The number returned is whatever the manager gives for the range (index, celt); the
        /// cursor advances by that number, and S_FALSE is returned when it gives null or none.
        /// </summary>
        public int Next(uint celt, DEBUG_PROPERTY_INFO[] rgelt, out uint pceltFetched)
        {
            pceltFetched = 0;

            // Single-slot buffer reused for each GetPropertyInfo call, whose result is then copied
            // into rgelt.
            DEBUG_PROPERTY_INFO[] array2KM = new DEBUG_PROPERTY_INFO[1];

            var newChildren = manager.GetChildrenEvenIfNoEvaluator((int)index, (int)celt);
            if (newChildren == null || newChildren.Length == 0)
                return VSConstants.S_FALSE;

            index += (uint)newChildren.Length;
            pceltFetched = (uint)newChildren.Length;

            for (uint i = 0; i < newChildren.Length; i++)
            {
                // Children inherit session, evaluator and factory and take this enumerator's
                // parent as their parent, so their full names can be derived from it.
                var tempProperty = new ExpressionProperty(parentProperty.value, parentProperty, newChildren[i], parentProperty.evaluator, parentProperty.propertyFactory);
                // Passes 0xffffffff as the timeout and no arguments; only the fields requested in
                // dwFields are filled.
                tempProperty.GetPropertyInfo(dwFields, nRadix, 0xffffffff, null, 0, array2KM);
                rgelt[i] = array2KM[0];
            }

            if (pceltFetched == 0)
                return VSConstants.S_FALSE;

            return VSConstants.S_OK;
        }

        public int Reset()
        {
            index = 0;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Advances the cursor by celt; the manager is asked for children from the new position on
        /// the next call to Next.
        /// </summary>
        public int Skip(uint celt)
        {
            index += celt;
            return VSConstants.S_OK;
        }
    }

    /// <summary>
    /// Enumerates a fixed list of already-built properties; the filter fields are stored and passed
    /// to clones but are not applied when fetching.
    /// </summary>
    private class PropertyListEnumerator : ComHelperBase, IEnumDebugPropertyInfo2
    {
        List<ExpressionProperty> children;
        enum_DEBUGPROP_INFO_FLAGS dwFields;
        uint nRadix;
        Guid guidFilter;
        enum_DBG_ATTRIB_FLAGS dwAttribFilter;
        string pszNameFilter;
        uint index;

        public PropertyListEnumerator(List<ExpressionProperty> children, enum_DEBUGPROP_INFO_FLAGS dwFields, uint nRadix, Guid guidFilter, enum_DBG_ATTRIB_FLAGS dwAttribFilter, string pszNameFilter)
        {
            this.children = children;
            this.dwFields = dwFields;
            this.nRadix = nRadix;
            this.guidFilter = guidFilter;
            this.dwAttribFilter = dwAttribFilter;
            this.pszNameFilter = pszNameFilter;
        }

        public int Clone(out IEnumDebugPropertyInfo2 ppEnum)
        {
            ppEnum = new PropertyListEnumerator(children, dwFields, nRadix, guidFilter, dwAttribFilter, pszNameFilter);
            return VSConstants.S_OK;
        }

        public int GetCount(out uint pcelt)
        {
            pcelt = (uint)children.Count;
            return VSConstants.S_OK;
        }

        /// <summary>
        /// Copies info for up to celt properties, stopping at the list's end. Example: with 3
        /// children, index 2 and celt 4, one entry is fetched, index becomes 3 and S_OK is
        /// returned; a further call fetches none and returns S_FALSE.
        /// </summary>
        public int Next(uint celt, DEBUG_PROPERTY_INFO[] rgelt, out uint pceltFetched)
        {
            pceltFetched = 0;

            DEBUG_PROPERTY_INFO[] array2KM = new DEBUG_PROPERTY_INFO[1];
            for (uint i = 0; i < celt; i++)
            {
                // Guards the cursor, since Skip can move it past the end.
                if (index >= children.Count)
                    break;
                ExpressionProperty tempProperty = children[(int)index++];
                tempProperty.GetPropertyInfo(dwFields, nRadix, 0xffffffff, null, 0, array2KM);
                rgelt[i] = array2KM[0];
                pceltFetched++;
            }

            if (pceltFetched == 0)
                return VSConstants.S_FALSE;

            return VSConstants.S_OK;
        }

        public int Reset()
        {
            index = 0;
            return VSConstants.S_OK;
        }

        public int Skip(uint celt)
        {
            index += celt;
            return VSConstants.S_OK;
        }
    }

    public int GetDerivedMostProperty(out IDebugProperty2 ppDerivedMost)
    {
        ppDerivedMost = null;
        return VSConstants.E_NOTIMPL;
    }

    public int GetExtendedInfo(ref Guid guidExtendedInfo, out object pExtendedInfo)
    {
        pExtendedInfo = null;
        return S_GETEXTENDEDINFO_NO_EXTENDEDINFO;
    }

    /// <summary>
    /// Hands out a memory-bytes view over the session's memory accessor, or E_FAIL when the session
    /// has none.
    /// </summary>
    public int GetMemoryBytes(out IDebugMemoryBytes2 ppMemoryBytes)
    {
        var memoryAccessor = value.GetMemoryAccessor();
        if (memoryAccessor != null)
        {
            ppMemoryBytes = new BSPExtensibility.MemoryBytes(memoryAccessor);
            return VSConstants.S_OK;
        }
        ppMemoryBytes = null;
        return VSConstants.E_FAIL;
    }

    public int GetMemoryContext(out IDebugMemoryContext2 ppMemory)
    {
        if (MainPackage.random.Next(5) == 3 || ExtensionHost.ServiceLocator.IsDebugMode())
            DebugLogging.LogError(Strings.MemoryNavigationNotSupported);
        // An integral value is used directly as the address of the memory context.
        if (EvaluatedValue is ExpressionValue.Integral)
        {
            ContextRequest context = new ContextRequest(value, (EvaluatedValue as ExpressionValue.Integral).Value, null, null, default(DefaultContext));
            context.ParentProperty = this;
            ppMemory = context;
            return VSConstants.S_OK;
        }

        // Otherwise the value's text is scanned for a '0x' followed later by a '<', and the
        // substring from '0x' up to but not including '<' is parsed as an address. Example: in
        // '0x1000 <buf>' the substring '0x1000 ' is tried.
        string hex = EvaluatedValue.ToString();

        if (hex != null)
        {
            int p = hex.IndexOf("0x");

            while (p != -1)
            {
                int e = hex.IndexOf("<", p);
                ulong addr;
                if (e != -1 && GDBController.GDBWorkaroundDatabase.ParseAddr(hex.Substring(p, e - p), out addr))
                {
                    ContextRequest context = new ContextRequest(value, addr, null, null, default(DefaultContext));
                    context.ParentProperty = this;
                    ppMemory = context;
                    return VSConstants.S_OK;
                }
                // When parsing fails, the search resumes after this '0x', so a later address in
                // the text can still match.
                p = hex.IndexOf("0x", p + 1);
            }
        }

        // No integral value and no parsable address, so no context is returned.
        ppMemory = null;
        return VSConstants.E_FAIL;
    }

    public int GetParent(out IDebugProperty2 ppParent)
    {
        ppParent = parent;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// RetrieveNames fills both names together on first access of either property.
    /// </summary>
    public string FullName
    {
        get
        {
            RetrieveNames();
            return fullName;
        }
    }

    public string Name
    {
        get
        {
            RetrieveNames();
            return shortName;
        }
    }

    public string TypeName
    {
        get
        {
            // Type is read from the expression once and cached; a null type would be read again on
            // each call.
            if (type == null)
                type = hintExpression.Type;

            return type;
        }
    }

    /// <summary>
    /// Computes attribute flags once from the expression's data/code kind, its access type, whether
    /// the manager reports children and whether a raw string value exists, then caches them.
    /// </summary>
    public enum_DBG_ATTRIB_FLAGS Attributes
    {
        get
        {
            if (cachedFlags == null)
            {
                RequireManager();
                enum_DBG_ATTRIB_FLAGS flags = 0;

                switch (hintExpression.DataOrCode)
                {
                    case DataOrCode.Data:
                        flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_DATA;
                        break;
                    case DataOrCode.Code:
                    // Fake entries are reported as methods, the same as code.
                    case DataOrCode.Fake:
                        flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_METHOD;
                        break;
                }

                switch (hintExpression.AccessType)
                {
                    case AccessType.Getter:
                        // Getters are mapped to the final access flag.
                        flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_ACCESS_FINAL;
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
                }

                // Relies on the manager created by RequireManager above; this flag is what marks
                // the entry as expandable.
                if (cachedManager.HasChildren)
                    flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_OBJ_IS_EXPANDABLE;

                //Conditionally show raw string value buttons
                if (hintExpression.HasRawStringValue)
                    flags |= enum_DBG_ATTRIB_FLAGS.DBG_ATTRIB_VALUE_RAW_STRING;

                cachedFlags = flags;
            }

            return cachedFlags.Value;
        }
    }

    /// <summary>
    /// The expression's own full name is preferred; without one, a name is built from the parent's
    /// full name, this short name and the parent's expression. Reading the parent's FullName can in
    /// turn resolve names further up the chain.
    /// </summary>
    private void RetrieveNames()
    {
        if (shortName != null)
            return;

        shortName = hintExpression.ShortName;
        fullName = hintExpression.TryGetFullName();
        
        if (fullName == null)
            fullName = Helpers.GetFullNameForExpressionManager(parent?.FullName, shortName, parent?.hintExpression);
    }

    /// <summary>
    /// For a composite value whose expression is a character array, evaluates the address of
    /// element 0 as a char pointer; in any other case it stays null.
    /// </summary>
    public ExpressionValue CharPointerValue
    {
        get
        {
            if (cachedStringValue == null)
            {
                //Check if we can retrieve the contents of this expression as a char* pointer
                if (EvaluatedValue is ExpressionValue.Composite && hintExpression.IsCharacterArray)
                {
                    // Example: for the full name buf this evaluates &((buf)[0]).
                    string bufferPointerExpression = string.Format("&(({0})[0])", FullName);
                    cachedStringValue = this.evaluator.EvaluateExpression(bufferPointerExpression, "char *");
                }
            }
            return cachedStringValue;
        }
    }

    /// <summary>
    /// Combines the requested radix with the debug settings for unescaping 8-bit characters,
    /// showing hex and decimal together, and value group separators.
    /// </summary>
    private static ValueFormattingOptions DescriptionFormattingOptionsFromSoftOptions(uint nRadix)
    {
        return new ValueFormattingOptions((int)nRadix, ExtensionHost.ServiceLocator.GetSettings().Common.Debug.Unescape8BitChars, ExtensionHost.ServiceLocator.GetSettings().Common.Debug.ShowHexAndDecValues, ExtensionHost.ServiceLocator.GetSettings().Common.Debug.ValueGroupSeparator);
    }

    /// <summary>
    /// Fills pPropertyInfo[0] with just the fields requested in dwFields and records in its
    /// dwFields which ones were set; the entry is reset first so stale data in a reused buffer is
    /// not returned. Only the first array slot is written.
    /// </summary>
    public int GetPropertyInfo(enum_DEBUGPROP_INFO_FLAGS dwFields, uint nRadix, uint dwTimeout, IDebugReference2[] pArgs, uint dwArgCount, DEBUG_PROPERTY_INFO[] pPropertyInfo)
    {
        enum_DEBUGPROP_INFO_FLAGS originalFlags = dwFields;
        enum_DEBUGPROP_INFO_FLAGS retrievedFields = 0;
        pPropertyInfo[0] = new DEBUG_PROPERTY_INFO();

        if ((originalFlags & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP) != 0)
        {
            pPropertyInfo[0].pProperty = this;
            retrievedFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_PROP;
        }

        if ((originalFlags & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME) != 0)
        {
            pPropertyInfo[0].bstrFullName = FullName;
            retrievedFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_FULLNAME;
        }

        if ((originalFlags & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME) != 0)
        {
            pPropertyInfo[0].bstrName = Name;
            retrievedFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_NAME;
        }

        if ((originalFlags & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE) != 0)
        {
            pPropertyInfo[0].bstrType = TypeName;
            retrievedFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_TYPE;
        }

        if ((originalFlags & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE) != 0)
        {
            // Character arrays are first shown as a char pointer to their first element, formatted
            // with the radix when integral or as plain text when custom; any other result leaves
            // bstrValue null so the generic formatting below runs.
            if (EvaluatedValue is ExpressionValue.Composite && hintExpression.IsCharacterArray)
            {
                string bufferPointerExpression = string.Format("&(({0})[0])", FullName);
                var bufferPointerValue = this.evaluator.EvaluateExpression(bufferPointerExpression, "char *");
                if (bufferPointerValue is ExpressionValue.Integral)
                    pPropertyInfo[0].bstrValue = bufferPointerValue.ToString(DescriptionFormattingOptionsFromSoftOptions(nRadix));
                else if (bufferPointerValue is ExpressionValue.Custom)
                    pPropertyInfo[0].bstrValue = bufferPointerValue.ToString();
            }

            if (pPropertyInfo[0].bstrValue == null)
            {
                // Pointers and composites get a short summary instead of their plain value text.
                if (EvaluatedValue is ExpressionValue.Composite || hintExpression.IsPointer)
                {
                    // Rough character budget for the summary, not an element count.
                    int arrayElementCount = 50;
                    StringBuilder str = new StringBuilder(arrayElementCount * 2);
                    RequireManager();
                    if (hintExpression.IsPointer)
                    {
                        str.Append(EvaluatedValue.ToString(DescriptionFormattingOptionsFromSoftOptions(nRadix)));
                        // A pointer shows its own value followed by its first child's value in
                        // braces, e.g. 0x1000 {42}; '???' is shown when the child or its value is
                        // missing.
                        if (cachedManager.ChildrenCount > 0)
                        {
                            str.Append(" {");
                            str.Append(cachedManager.GetChild(0)?.Value?.ToString(DescriptionFormattingOptionsFromSoftOptions(nRadix)) ?? "???");
                            str.Append('}');
                        }
                    }
                    else if (cachedManager.ChildrenCount < 128)
                    {
                        // Composites with 128 or more children skip this block and get an empty
                        // string; smaller ones list their children until the next entry would pass
                        // the budget.
                        str.Append("{");
                        for (int i = 0; i < cachedManager.ChildrenCount; i++)
                        {
                            StringBuilder tempStr = new StringBuilder(arrayElementCount);
                            IExpression child = cachedManager.GetChild(i);
                            // A missing child ends the list early.
                            if (child == null)
                                break;

                            // Array elements show only their values; other members show name =
                            // value.
                            if (hintExpression.IsArray)
                                tempStr.AppendFormat("{0}", child.Value?.ToString(DescriptionFormattingOptionsFromSoftOptions(nRadix)) ?? "???");
                            else
                                tempStr.AppendFormat("{0} = {1}", child.ShortName, child.Value?.ToString(DescriptionFormattingOptionsFromSoftOptions(nRadix)) ?? "???");

                            // Example: with 45 characters already written, a 10-character entry
                            // gives 55 > 50, so '...' is appended and the loop stops; the check
                            // counts the entry without its ', ' separator.
                            if (str.Length + tempStr.Length > arrayElementCount)
                            {
                                str.Append("...");
                                break;
                            }
                            else
                            {
                                str.Append(tempStr);
                                if (i != cachedManager.ChildrenCount - 1)
                                    str.Append(", ");
                            }
                        }
                        str.Append("}");
                    }
                    pPropertyInfo[0].bstrValue = str.ToString();
                }
                else
                    pPropertyInfo[0].bstrValue = EvaluatedValue.ToString(DescriptionFormattingOptionsFromSoftOptions(nRadix));
            }

            retrievedFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_VALUE;
        }

        if ((originalFlags & enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB) != 0)
        {
            pPropertyInfo[0].dwAttrib = Attributes;
            retrievedFields |= enum_DEBUGPROP_INFO_FLAGS.DEBUGPROP_INFO_ATTRIB;
        }

        // Tells the caller which of the requested fields were actually filled.
        pPropertyInfo[0].dwFields = retrievedFields;
        return VSConstants.S_OK;
    }

    public int GetReference(out IDebugReference2 ppReference)
    {
        ppReference = null;
        return VSConstants.E_NOTIMPL;
    }

    public int GetSize(out uint pdwSize)
    {
        if (cachedSize == -1)
            cachedSize = hintExpression.Size;

        pdwSize = (uint)cachedSize;
        return VSConstants.S_OK;
    }

    public int SetValueAsReference(IDebugReference2[] pArgs, uint dwArgCount, IDebugReference2 pValue, uint dwTimeout)
    {
        return VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// Writes through the expression; its error text is discarded, unlike in
    /// SetValueAsStringWithError.
    /// </summary>
    public int SetValueAsString(string pszValue, uint dwRadix, uint dwTimeout)
    {
        string dummy;
        if (!hintExpression.TrySetValue(pszValue, out dummy))
            return VSConstants.E_FAIL;

        return VSConstants.S_OK;
    }

    /// <summary>
    /// Returns the evaluated value's Visual Studio property object when it implements
    /// IDebugProperty3; any other non-null object is logged by its type name and treated as absent.
    /// </summary>
    private IDebugProperty3 VSProperty
    {
        get
        {
            object property = EvaluatedValue?.VSPropertyObject;
            IDebugProperty3 vsProperty = property as IDebugProperty3;

            if (vsProperty != null)
                return vsProperty;

            if (property != null)
                Diagnostics2.Log.Info("Unexpected type of VSPropertyObject: " + property.GetType().FullName);

            return null;
        }
    }

    /// <summary>
    /// Forwarded to VSProperty, or E_NOTIMPL when there is none; the custom-viewer calls below
    /// follow the same pattern.
    /// </summary>
    public int CreateObjectID()
    {
        return VSProperty?.CreateObjectID() ?? VSConstants.E_NOTIMPL;
    }

    public int DestroyObjectID()
    {
        return VSProperty?.DestroyObjectID() ?? VSConstants.E_NOTIMPL;
    }

    public int GetCustomViewerCount(out uint pcelt)
    {
        // The out parameter must be assigned before the forwarded call, because the call is
        // skipped when VSProperty is null.
        pcelt = 0;
        return VSProperty?.GetCustomViewerCount(out pcelt) ?? VSConstants.E_NOTIMPL;
    }

    /// <summary>
    /// Raw string text for string viewers, taken from the char-pointer value when there is one and
    /// else from the evaluated value, then cached; a null result is stored as an empty string so
    /// the lookup is not repeated and the length stays valid.
    /// </summary>
    private string StringValueToTheMaxLength
    {
        get
        {
                if (aliasStringValueToShow == null)
                {
                    ExpressionValue toShow = CharPointerValue;
                    if (toShow == null)
                        toShow = EvaluatedValue;

                    aliasStringValueToShow = hintExpression.GetRawStringValue(toShow);
                    if (aliasStringValueToShow == null)
                        aliasStringValueToShow = "";
                }

                return aliasStringValueToShow;
        }
    }

    public int GetCustomViewerList(uint celtSkip, uint celtRequested, DEBUG_CUSTOM_VIEWER[] rgViewers, out uint pceltFetched)
    {
        pceltFetched = 0;
        return VSProperty?.GetCustomViewerList(celtSkip, celtRequested, rgViewers, out pceltFetched) ?? VSConstants.E_NOTIMPL;
    }

    public int GetStringCharLength(out uint pLen)
    {
        pLen = (uint)StringValueToTheMaxLength.Length;
        return VSConstants.S_OK;
    }

    /// <summary>
    /// Copies at most buflen UTF-16 code units; e.g. buflen 4 with 'hello' copies 'hell' and
    /// reports 4.
    /// </summary>
    public int GetStringChars(uint buflen, ushort[] rgString, out uint pceltFetched)
    {
        var str = StringValueToTheMaxLength;
        uint available = Math.Min(buflen, (uint)str.Length);
        pceltFetched = available;

        for (int i = 0; i < available; i++)
            rgString[i] = str[i];

        return VSConstants.S_OK;
    }

    public int SetValueAsStringWithError(string pszValue, uint dwRadix, uint dwTimeout, out string error)
    {
        if (!hintExpression.TrySetValue(pszValue, out error))
            return VSConstants.E_FAIL;

        // After a successful write, asks the maintenance job to refresh so other views pick up the
        // new value; both lookups tolerate null.
        ExtensionHost.ServiceLocator?.GetMaintenanceJob()?.Refresh();
        return VSConstants.S_OK;
    }
    
    /// <summary>
    /// Debug text taken from the expression directly, not from the cached values.
    /// </summary>
    public override string ToString()
    {
        return string.Format("{0} = {1}", hintExpression.ShortName, hintExpression.Value);
    }
}
