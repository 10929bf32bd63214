/*
 * Turns natvis visualizer XML into debugger expression views. The constructor reads every Type
 * element into a list of type-name patterns. Visualize matches a raw type name against that list
 * and wraps the original expression in a filter whose displayed value, string view and children
 * come from the matched element. A NatvisContext created per call holds the parent expression, the
 * evaluator and the namespace manager; it rewrites natvis expression text by substituting $T
 * template arguments and prefixing bare identifiers with the parent's access path. Expand entries
 * become IChildItem pieces that CompositeChildProvider lays end to end, so a child index is found
 * by walking the pieces' counts in order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using VisualGDBExpressions;
using VisualGDBExtensibility;
using System.Text.RegularExpressions;
using System.Xml;
using System;

internal class NatvisExpressionResolver
{
    /// <summary>
    /// Formats an evaluated value for a natvis format specifier; format may be null, and null
    /// matches no branch. For "s", "su" and "sub", text without a quote is read as an address and
    /// passed to conv, using UTF8 when the format contains "u" and Native otherwise. If conv
    /// returns null, the code falls through. Text that contains a quote is returned from its first
    /// quote onward. Integral values with any other handled format are re-rendered. Every other
    /// case returns val.ToString() unchanged.
    /// </summary>
    public static string FormatValue(ExpressionValue val, string format, Func<ulong, BasicStringFormat, string> conv)
    {
        string rawValue = val.ToString();
        if(format == "s" ||  format == "su" ||  format == "sub")
        {
            int idx = rawValue.IndexOf('"');
            if(idx == -1)
            {
                // The raw text is converted to an integral so it can serve as a memory address; a
                // result that is not integral skips the memory read.
                ExpressionValue.Integral intVal = ExpressionEvaluatorHelper.ChangeType(rawValue, null, 4) as ExpressionValue.Integral;
                if (intVal != null)
                {
                    string str = conv(intVal.Value, format.Contains("u") ? BasicStringFormat.UTF8 : BasicStringFormat.Native);

                    if(str != null)
                        return str;
                }
            }

            // With no quote in the text and no string read from memory, the raw text is returned
            // unchanged at the end of the method.
            if(idx != -1)
            {
                rawValue = rawValue.Substring(idx);
                // Only "su" unescapes 8-bit characters. A failure there is swallowed, so the
                // quoted text is returned as it was; "sub" keeps the escapes.
                if(format == "su")
                    try { rawValue = KeyValueSplitter.Unescape8BitChars(rawValue); } catch { }
                return rawValue;
            }
        }
        else if(val is ExpressionValue.Integral)
        {
            ulong v = ((ExpressionValue.Integral)val).Value;
            // d, o, x and t select radix 10, 8, 16 and 2. "c" prints the number followed by the
            // character, so 65 becomes 65 'A'. Any other format leaves the default text.
            if (format == "d")
                rawValue = ((ExpressionValue.Integral)val).ToString(new ValueFormattingOptions(10, true));
            else if(format == "o")
                rawValue = ((ExpressionValue.Integral)val).ToString(new ValueFormattingOptions(8, true));
            else if(format == "x")
                rawValue = ((ExpressionValue.Integral)val).ToString(new ValueFormattingOptions(16, true));
            else if(format == "t")
                rawValue = ((ExpressionValue.Integral)val).ToString(new ValueFormattingOptions(2, true));
            else if(format == "c")
                rawValue = string.Format("{0} '{1}'", v, (char)v);
        }
        
        return rawValue;
    }


    //
    // Parses .natvis files.
    //
    struct TypeVisualizerEntry
    {
        /// <summary>
        /// The Name attribute as written; FindMatchingType reports it as the friendly type name.
        /// </summary>
        public string typeName;
        /// <summary>
        /// One anchored regex for Name plus one for each non-empty AlternativeType Name.
        /// </summary>
        public System.Text.RegularExpressions.Regex[] patterns;
        /// <summary>
        /// The Type element itself. It is null only in default(TypeVisualizerEntry), which
        /// FindMatchingType returns to mean that no usable visualizer was found.
        /// </summary>
        public XmlElement node;
        public XmlNamespaceManager nsManager;
        /// <summary>
        /// True when the Type element has any child element other than AlternativeType. Entries
        /// without such children only contribute a friendly name.
        /// </summary>
        public bool hasConditions;
    }

    /// <summary>
    /// Kept in file order and then document order. The first matching entry with hasConditions set
    /// wins.
    /// </summary>
    List<TypeVisualizerEntry> mappings = new List<TypeVisualizerEntry>();

    /// <summary>
    /// Each file is loaded inside its own try. An exception stops that file, keeps the entries
    /// already added from it, and moves on to the next file. A null array leaves no mappings.
    /// </summary>
    public NatvisExpressionResolver(string[] sFiles)
    {
        if(sFiles != null)
            foreach(string file in sFiles)
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(file);

                    XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
                    // The natvis schema namespace is bound to the nv prefix. Every XPath query in
                    // this class uses nv:, so elements outside that namespace are not found.
                    ns.AddNamespace("nv", "http://schemas.microsoft.com/vstudio/debugger/natvis/2010");

                    // Only Type elements that are direct children of the root element are read.
                    foreach (XmlElement ele in doc.DocumentElement.SelectNodes("nv:Type", ns))
                    {
                        string name = ele.GetAttribute("Name");
                        if (name == null)
                            continue;

                        List<Regex> types = new List<Regex>() {TypeNameToRegex(name)};
                        foreach (XmlElement altName in ele.SelectNodes("nv:AlternativeType[@Name]", ns))
                        {
                            string altStr = altName.GetAttribute("Name");
                            if(!string.IsNullOrEmpty(altStr))
                                types.Add(TypeNameToRegex(altStr));
                        }

                        bool hasOtherChildren = false;
                        foreach (XmlNode child in ele.ChildNodes)
                        {
                            XmlElement childElement = child as XmlElement;
                            // This compares the element's qualified Name as a plain string, not
                            // its namespace.
                            if (childElement != null && childElement.Name != "AlternativeType")
                            {
                                hasOtherChildren = true;
                                break;
                            }
                        }

                        // All entries from one file share that file's namespace manager, which
                        // later lookups on the node need.
                        mappings.Add(new TypeVisualizerEntry() { typeName = name, nsManager = ns, node = ele, patterns = types.ToArray(), hasConditions = hasOtherChildren});
                    }
                }
                catch { }
    }

    /// <summary>
    /// Escapes the name and then turns each escaped asterisk into ".*", anchored at both ends. For
    /// example, "std::vector&lt;*&gt;" matches "std::vector&lt;int,std::allocator&lt;int&gt; &gt;",
    /// while every other character must match literally.
    /// </summary>
    static Regex TypeNameToRegex(string name)
    {
        return new Regex("^" + Regex.Escape(name).Replace(@"\*", ".*") + "$");
    }

    /// <summary>
    /// Normalizes the type and scans every pattern of every entry in order. The first match from an
    /// entry with hasConditions is returned at once. A match from a name-only entry just overwrites
    /// friendlyType, so a friendly name can be set even when no visualizer is returned.
    /// </summary>
    TypeVisualizerEntry? FindMatchingType(string rawType, out string friendlyType)
    {
        friendlyType = null;
        if (rawType == null)
            return default(TypeVisualizerEntry);

        // Strips leading and trailing &, *, spaces and tabs, then a leading "const ". For example,
        // "const Foo<int> *" becomes "Foo<int>".
        rawType = rawType.Trim('&', ' ', '\t', '*');
        if (rawType.StartsWith("const "))
            rawType = rawType.Substring(6).Trim();

        foreach(TypeVisualizerEntry map in mappings)
            foreach (Regex typeRe in map.patterns)
                if (typeRe.IsMatch(rawType))
                {
                    if (map.hasConditions)
                        return map;
                    else
                        friendlyType = map.typeName;
                }

        // This is a non-null Nullable whose node is null. Visualize treats that, and a null
        // rawType, as no match.
        return default(TypeVisualizerEntry);
    }

    /// <summary>
    /// Returns null when no entry with child elements matches; friendlyType may still be set in
    /// that case. Otherwise it wraps origExp and overrides its value, string view and children from
    /// the matched Type element. A new NatvisContext is created on each call, so template arguments
    /// are parsed again for each visualized expression.
    /// </summary>
    public IExpression Visualize(string forceRawType, IExpression origExp, IExpressionEvaluator eval, out string friendlyType)
    {
        TypeVisualizerEntry? map = FindMatchingType(forceRawType, out friendlyType);
        if (!map.HasValue || map.Value.node == null)
            return null;

        StaticExpressionFilter adapter = new StaticExpressionFilter(origExp);
        NatvisContext ctx = new NatvisContext(map.Value.nsManager, origExp, eval, m_basicTokenizer);

        // FindElement skips elements whose Condition evaluates false, so the first applicable
        // DisplayString is used.
        XmlElement disp = ctx.FindElement(map.Value.node, "DisplayString");
        if (disp != null)
            adapter.ValueOverride = new ExpressionValue.Custom(ctx.FormatDisplayString(disp.InnerText));

        XmlElement sv = ctx.FindElement(map.Value.node, "StringView");
        if (sv != null)
            adapter.RawStringValueOverride = ctx.FormatDisplayString(sv.InnerText);

        // Expand is fetched with SelectSingleNode rather than FindElement, so a Condition
        // attribute on Expand itself is not evaluated.
        XmlElement expand = map.Value.node.SelectSingleNode("nv:Expand", map.Value.nsManager) as XmlElement;
        if (expand != null)
            adapter.ChildrenOverride = HandleExpandNodes(origExp, eval, map.Value, ctx, expand);

        return adapter;
    }

    /// <summary>
    /// Splits a trailing ",format" off an item expression. The last comma counts only if no
    /// bracket, brace, parenthesis or angle bracket follows it. For example, "buf[i], su" gives
    /// "buf[i]" and "su", while "f(a,b)" stays whole with a null format.
    /// </summary>
    static ItemFormatSpec SplitDottedExpression(string str)
    {
        ItemFormatSpec pts = new ItemFormatSpec() {expression = str};
        int idx = str.LastIndexOf(",");
        if (idx == -1)
            return pts;

        int otherIdx = str.LastIndexOfAny(new char[] { '<', '>', '{', '}', '(', ')', '[', ']' });
        if (otherIdx != -1)
            if (otherIdx >= idx)
                return pts;

        pts.expression = str.Substring(0, idx);
        pts.format = str.Substring(idx + 1).Trim();

        return pts;
    }

    /// <summary>
    /// The keyword list is split on newlines into a Lexer. That Lexer is shared by every
    /// NatvisContext this resolver creates and is used for qualifying expressions and parsing
    /// template arguments.
    /// </summary>
    Lexer m_basicTokenizer = new Lexer("-sizeof\n-int\n-signed\n-unsigned\n-char\n-wchar_t\n-float\n-double\n-long\n-short\n-void\n+reinterpret_cast\n+static_cast\n+dynamic_cast".Split('\n'), false);

    /// <summary>
    /// Walks the direct child elements of an Expand in document order and skips those whose
    /// Condition is false. Each recognized element adds one IChildItem, so the displayed children
    /// follow the XML order; unrecognized element names add nothing. A Raw View node exposing the
    /// parent's own children is appended last unless HideRawView is "1" or, ignoring case, "true".
    /// </summary>
    IExpressionChildProvider HandleExpandNodes(IExpression parent, IExpressionEvaluator eval, TypeVisualizerEntry map, NatvisContext ctx, XmlElement expand)
    {
        List<IChildItem> expandedNodes = new List<IChildItem>();

        string sHideRawView = expand.GetAttribute("HideRawView");
        
        foreach (XmlNode exp in expand.ChildNodes)
        {
            XmlElement ele = exp as XmlElement;
            if (ele == null || ctx.IsConditionFalse(ele))
                continue;

            if (ele.Name == "Item")
            {
                // For an Item, the format suffix is removed and only "c" and "d" survive, as casts
                // added by ApplyFormat. The Name attribute becomes the displayed name.
                ItemFormatSpec item = SplitDottedExpression(ele.InnerText);
                
                IExpression dispVal = eval.CreateExpression(item.ApplyFormat(ctx.QualifyExpression(item.expression)), false);
                if (dispVal != null)
                    expandedNodes.Add(new SingleExpressionItem(new StaticExpressionFilter(dispVal){ ShortNameOverride = ele.GetAttribute("Name")}));
            }
            else if (ele.Name == "ArrayItems")
            {
                // ArrayItems needs both Size and ValuePointer. ValuePointer only gets template
                // substitution here; ArrayItemsProvider qualifies it later, each time an element
                // is built.
                XmlElement size = ctx.FindElement(ele, "Size");
                XmlElement ptr = ctx.FindElement(ele, "ValuePointer");

                if (size != null && ptr != null)
                {
                    ExpressionValue.Integral numItems = eval.EvaluateExpression(ctx.QualifyExpression(size.InnerText), "int") as ExpressionValue.Integral;
                    // A Size that does not evaluate to an integral, or evaluates to zero, adds
                    // nothing. The count is then cast to int.
                    if ((numItems != null ? numItems.Value : 0ul) > 0)
                        expandedNodes.Add(new ArrayItemsProvider(eval, ctx, ctx.SubstituteTemplateArgs(ptr.InnerText), (int)numItems.Value, false));
                }
            }
            else if (ele.Name == "IndexListItems")
            {
                // IndexListItems uses ValueNode as a per-index expression containing $i, so the
                // provider is created in indirect mode.
                XmlElement size = ctx.FindElement(ele, "Size");
                XmlElement ptr  = ctx.FindElement(ele, "ValueNode");

                if (size != null && ptr != null)
                {
                    ExpressionValue.Integral numItems = eval.EvaluateExpression(ctx.QualifyExpression(size.InnerText), "int") as ExpressionValue.Integral;
                    if ((numItems != null ? numItems.Value : 0ul) > 0)
                        expandedNodes.Add(new ArrayItemsProvider(eval, ctx, ctx.SubstituteTemplateArgs(ptr.InnerText), (int)numItems.Value, true));
                }
            }
            else if (ele.Name == "LinkedListItems")
            {
                XmlElement size = ctx.FindElement(ele, "Size");
                // Only Size is checked for a Condition. HeadPointer is qualified against the
                // parent. NextPointer and ValueNode are kept raw because they are appended after
                // "->" to each node's pointer.
                string head = ele.SelectSingleNode("nv:HeadPointer", map.nsManager)?.InnerText;
                string next = ele.SelectSingleNode("nv:NextPointer", map.nsManager)?.InnerText;
                string valueNode = ele.SelectSingleNode("nv:ValueNode", map.nsManager)?.InnerText;

                if (size != null && head != null && next != null && valueNode != null)
                {
                    ExpressionValue.Integral numItems = eval.EvaluateExpression(ctx.QualifyExpression(size.InnerText), "int") as ExpressionValue.Integral;
                    if ((numItems != null ? numItems.Value : 0ul) > 0)
                        expandedNodes.Add(new LinkedListItemsProvider(eval, ctx.QualifyExpression(head), (int)numItems.Value, valueNode, next));
                }
            }
            else if (ele.Name == "TreeItems")
            {
                // Tree nodes are walked eagerly in order, up to Size values, and stored as a flat
                // list. Large trees are therefore evaluated in full when the Expand is built.
                XmlElement size = ctx.FindElement(ele, "Size");
                string head = ele.SelectSingleNode("nv:HeadPointer", map.nsManager)?.InnerText;
                string left = ele.SelectSingleNode("nv:LeftPointer", map.nsManager)?.InnerText;
                string right = ele.SelectSingleNode("nv:RightPointer", map.nsManager)?.InnerText;
                string valueNode = ele.SelectSingleNode("nv:ValueNode", map.nsManager)?.InnerText;

                if (size != null && head != null && left != null && right != null && valueNode != null)
                {
                    ExpressionValue.Integral numItems = eval.EvaluateExpression(ctx.QualifyExpression(size.InnerText), "int") as ExpressionValue.Integral;
                    if ((numItems != null ? numItems.Value : 0ul) > 0)
                    {
                        IExpression treeHead = eval.CreateExpression(ctx.QualifyExpression(head), false);
                        // Shared across the recursion. It both numbers the items and stops the
                        // walk once it reaches Size.
                        int redirectCounter = 0;
                        if(treeHead != null)
                        {
                            List<IExpression> linearList = new List<IExpression>();
                            // The value expression is template-substituted but not qualified,
                            // because it is resolved relative to each tree node rather than the
                            // parent.
                            ctx.AppendPointerChain(treeHead, ref redirectCounter, (int)numItems.Value, eval, left, right, ctx.SubstituteTemplateArgs(valueNode), linearList);

                            expandedNodes.Add(new ExpressionListItems(linearList));
                        }
                    }
                }
            }
            else if (ele.Name == "ExpandedItem")
            {
                // InnerText is used as the expression text, and its children are spliced directly
                // into this list.
                string item = ele.InnerText;
                // The children of the evaluated expression are spliced in as one range piece, but
                // only when their count is positive; the range that is returned is not used.
                if (!string.IsNullOrEmpty(item))
                {
                    IExpression child = eval.CreateExpression(ctx.QualifyExpression(item.ToString()), true);
                    if (child != null && child.Children != null)
                    {
                        ExpressionChildRange range;
                        int numChildren = child.Children.QueryChildrenCount(out range);
                        if (numChildren > 0)
                            expandedNodes.Add(new ChildRangeItems(child.Children, numChildren));
                    }
                }
            }
            else if (ele.Name == "Synthetic")
            {
                // A Synthetic without a Name is skipped. Otherwise a virtual node gets its value,
                // string view and children from its own DisplayString, StringView and nested
                // Expand.
                string name = ele.GetAttribute("Name");
                if (!string.IsNullOrEmpty(name))
                {
                    VirtualExpressionNode vNode = new VirtualExpressionNode(name, "???", null);
                    XmlElement dispStr = ctx.FindElement(ele, "DisplayString");
                    if(dispStr != null)
                        vNode.FixedValue = new ExpressionValue.Custom(ctx.FormatDisplayString(dispStr.InnerText));

                    XmlElement sv = ctx.FindElement(ele, "StringView");
                    if (sv != null)
                        vNode.RawStringValue = ctx.FormatDisplayString(sv.InnerText);

                    // The nested Expand is handled with the same parent and context, so bare
                    // identifiers in it still refer to the parent's members.
                    XmlElement expTmp = ele.SelectSingleNode("nv:Expand", map.nsManager) as XmlElement;
                    if(expTmp != null)
                        vNode.FixedChildren = HandleExpandNodes(parent, eval, map, ctx, expTmp);

                    expandedNodes.Add(new SingleExpressionItem(vNode));
                }
            }
        }

        if (sHideRawView != "1" && (sHideRawView == null || sHideRawView.ToLower() != "true"))
            expandedNodes.Add(new SingleExpressionItem(new VirtualExpressionNode("[Raw View]", "{...}", parent.Children){FixedValue = new ExpressionValue.Composite("{...}")}));

        return new CompositeChildProvider(expandedNodes);
    }

    /// <summary>
    /// Null gives false. The literal text "true" gives true. Otherwise only a non-zero integral
    /// counts as true, so "false" and non-integral values are false.
    /// </summary>
    static bool ConditionIsTrue(ExpressionValue val)
    {
        if (val == null)
            return false;

        if (val.ToString() == "true")
            return true;

        return ((val as ExpressionValue.Integral)?.Value ?? 0) != 0;
    }

    /// <summary>
    /// Holds an item expression and its format. ApplyFormat wraps the expression in a cast only for
    /// "c" and "d"; for example, "x" with "c" becomes "(wchar_t)(x)". Other formats leave the
    /// expression unchanged.
    /// </summary>
    struct ItemFormatSpec
    {
        public string expression;
        public string format;

        public string ApplyFormat(string unmod)
        {
            if (format == "c")
                unmod = string.Format("(wchar_t)({0})", unmod);
            else if (format == "d")
                unmod = string.Format("(int)({0})", unmod);
            return unmod;
        }

        public override string ToString()
        {
            return expression + ", " + format;
        }
    }

    //
    // Handles interpretation of individual natvis node
    //       

    class NatvisContext
    {
        readonly XmlNamespaceManager natvis;
        readonly IExpression parent;
        readonly IExpressionEvaluator eval;
        readonly Lexer basicTokenizer;
        /// <summary>
        /// Null until the first $T substitution. LoadTemplateArguments then fills it once for the
        /// lifetime of this context.
        /// </summary>
        string[] templateArguments;

        /// <summary>
        /// Finds the word "this" in a TreeItems value expression. Its first occurrence is replaced
        /// by the node's address.
        /// </summary>
        Regex dollarAtRegex = new Regex(@"\b(this)\b");

        public NatvisContext(XmlNamespaceManager natvis, IExpression parent, IExpressionEvaluator eval, Lexer tok)
        {
            this.natvis = natvis;
            this.parent = parent;
            this.eval = eval;
            this.basicTokenizer = tok;
        }

        /// <summary>
        /// Returns the first nv:childName child whose Condition is not false. Conditions are
        /// evaluated in order, so later ones are evaluated only when earlier ones fail.
        /// </summary>
        public XmlElement FindElement(XmlElement parent, string childName)
        {
            foreach (XmlElement child in parent.SelectNodes("nv:" + childName, natvis))
                if (!IsConditionFalse(child))
                    return child;
            return null;
        }

        /// <summary>
        /// A missing or empty Condition means the element applies. Otherwise the condition is
        /// qualified and evaluated as int, and a null, non-integral or zero result makes it false.
        /// </summary>
        public bool  IsConditionFalse(XmlElement condElement)
        {
            string condition = condElement.GetAttribute("Condition");
            if (!string.IsNullOrEmpty(condition))
                return !ConditionIsTrue(eval.EvaluateExpression(QualifyExpression(condition), "int"));

            return false;
        }

        /// <summary>
        /// Replaces $T1, $T2 and so on with the parent type's template arguments; for a parent type
        /// A&lt;int,Foo&gt;, "$T2*" becomes "Foo*". Matches are replaced from last to first, so
        /// earlier match indexes stay valid. Numbers that are zero or out of range are left as
        /// written.
        /// </summary>
        public string SubstituteTemplateArgs(string input)
        {
            if (input.Contains("$T"))
            {
                LoadTemplateArguments();

                Regex tArgMatch = new Regex(@"\$T([0-9]+)");
                foreach (Match mat in tArgMatch.Matches(input).OfType<Match>().OrderByDescending(x => x.Index))
                {
                    int num;
                    // Groups[1].Index - 2 is where the "$T" prefix starts, so the whole token is
                    // replaced.
                    if(templateArguments != null && int.TryParse(mat.Groups[1].Value, out num) && num <= templateArguments.Length && num > 0)
                        input = input.Substring(0, mat.Groups[1].Index - 2) + templateArguments[num -1] + input.Substring(mat.Groups[1].Index + mat.Groups[1].Length);
                }
            }
            return input;
        }

        /// <summary>
        /// Substitutes template arguments, then prefixes each bare identifier with the parent's
        /// access path. For a parent "obj", "m_size" becomes "(obj.m_size)"; a pointer parent "p"
        /// gives "(p-&gt;m_size)". A parent name containing * or &amp; is parenthesized first, so
        /// "*p" gives "((*p).m_size)".
        /// </summary>
        public string QualifyExpression(string orig)
        {
            if (orig == null)
                return null;

            orig = SubstituteTemplateArgs(orig);

            string parentExpressionForEvaluator = parent.FullNameForEvaluator;
            if (parentExpressionForEvaluator.IndexOfAny(new char[] { '*', '&' }) != -1)
                parentExpressionForEvaluator = "(" + parentExpressionForEvaluator + ")";

            string parentNameForNestedExpressions = parentExpressionForEvaluator + (parent.IsPointer ? "->" : ".");

            Lexer2.TokenType oldType = Lexer2.TokenType.Whitespace;
            Lexer2.Token[] toks = basicTokenizer.Tokenize(orig, ref oldType, true);
            StringBuilder sb = new StringBuilder();

            bool isPrevTokenDot = false;
            bool isPrevTokenIdentifier = false;
            bool isWaitingToken = true;
            bool isInsideParentheses = false;
            // -1 outside a cast, 0 right after a cast keyword, and then the depth of open angle
            // brackets. It returns to -1 when the matching ">" closes. Identifiers inside the
            // angle brackets are type names and are left unprefixed.
            int  isInsideStaticCast = -1;

            foreach (Lexer2.Token tok in toks)
            {
                string str = orig.Substring(tok.Start, tok.Length);

                if (str == "static_cast" || str == "dynamic_cast" || str == "reinterpret_cast")
                    isInsideStaticCast = 0;
                else if (str == ">" && isInsideStaticCast > 0)
                {
                    if (--isInsideStaticCast == 0)
                        isInsideStaticCast = -1;                        
                }
                else if (str == "<" && isInsideStaticCast >= 0)
                {
                    ++isInsideStaticCast;
                }

                // Identifiers after ".", "->" or "::", after another identifier, starting with a
                // digit, or inside cast brackets are not prefixed. When the setting is on, an
                // identifier directly after "(" while only "(" or "*" tokens have been seen is
                // kept as a cast type. For example, "(Foo*)m_p" becomes "(Foo*)(obj.m_p)".
                bool patchBareIdentifiers = !isPrevTokenDot && tok.Type == Lexer2.TokenType.Identifier && !isPrevTokenIdentifier && str.Length > 0 && str.Length > 0 && !char.IsDigit(str[0]) && isInsideStaticCast < 0 &&
                                                        (!isInsideParentheses || !isWaitingToken || !AppHost.ActionRunner.Settings.Common.Debug.TreatBracketedNatvisExpressionsAsCast);

                if (str != "(" && str != "*")
                    isWaitingToken = false;

                if (patchBareIdentifiers)
                {                                              
                    sb.Append("(");
                    sb.Append(parentNameForNestedExpressions);
                }
                else if (sb.Length > 0 && Lexer2.IsIdentifierChar(sb[sb.Length - 1]))
                    sb.Append(" ");

                sb.Append(str);

                if (patchBareIdentifiers)
                {                        
                    sb.Append(")");
                }

                isPrevTokenDot = str == "." || str == "->" || str == "::";
                isInsideParentheses = str == "(";
                isPrevTokenIdentifier = tok.Type == Lexer2.TokenType.Identifier;
            }

            return sb.ToString();
        }

        /// <summary>
        /// Collects the top-level arguments between the first "&lt;" of the parent's type and its
        /// matching "&gt;", split at top-level commas. Exceptions are swallowed, and the array is
        /// assigned even after a failure or when there is no "&lt;", so parsing is never retried in
        /// this context.
        /// </summary>
        void LoadTemplateArguments()
        {
            if (templateArguments != null)
                return;

            string typeName = parent.Type;
            Lexer2.TokenType oldType = Lexer2.TokenType.Whitespace;
            Lexer2.Token[] toks = basicTokenizer.Tokenize(typeName, ref oldType, true);

            List<string> args = new List<string>();
            try
            {
                bool isInsideTemplateArgs = false;
                int parenthesesLevel = 0;
                string curArg = "";

                foreach (Lexer2.Token tok in toks)
                {
                    string str = typeName.Substring(tok.Start, tok.Length);
                    if (!isInsideTemplateArgs)
                    {
                        if (str == "<")
                            isInsideTemplateArgs = true;

                        continue;
                    }

                    if (str == "<")
                        parenthesesLevel++;
                    else if (parenthesesLevel > 0)
                    {
                        if (str == ">")
                            parenthesesLevel--;
                    }
                    else
                    {
                        if (str == ">")
                            break;
                        else if (str == ",")
                        {
                            args.Add(curArg);
                            curArg = "";
                        }
                        else
                            curArg += (curArg.Length > 0 && Lexer2.IsIdentifierChar(curArg[curArg.Length - 1]) && str.Length > 0 && Lexer2.IsIdentifierChar(str[0]) ? " " : "") + str;
                    }
                }

                if (curArg != "")
                    args.Add(curArg);
            }
            catch
            {
            }

            templateArguments = args.ToArray();
        }

        /// <summary>
        /// Copies text through, turning "{{" and "}}" into single braces. Each "{expr,fmt}" is
        /// split at its first comma, qualified, evaluated and formatted by FormatValue; for
        /// example, "size={m_size}" becomes "size=" followed by the value. A null value or an
        /// exception produces "{ERROR}".
        /// </summary>
        public string FormatDisplayString(string input)
        {
            if (input == null)
                return null;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < input.Length; i++)
            {
                if (input[i] == '}' && i < input.Length - 1 && input[i + 1] == '}')
                {
                    sb.Append(input[i]);
                    i++;
                }
                else if (input[i] == '{' && i < input.Length - 1 && input[i + 1] == '{')
                {
                    sb.Append(input[i]);
                    i++;
                }
                else if (input[i] == '{')
                {
                    int end = input.IndexOf('}', i);
                    if (end != -1)
                    {
                        string eval = input.Substring(i + 1, end - i - 1);
                        i = end;
                        try
                        {
                            end = eval.IndexOf(',');
                            string format = null;

                            if (end != -1)
                            {
                                format = eval.Substring(end + 1);
                                eval = eval.Substring(0, end);
                            }

                            // No result type is requested. The evaluator's memory reader is passed
                            // so that the s formats can read strings at an address.
                            ExpressionValue val = this.eval.EvaluateExpression(QualifyExpression(eval), null);
                            if (val != null)
                                sb.Append(NatvisExpressionResolver.FormatValue(val, format, this.eval.ExamineMemoryAsString));
                            else
                                sb.Append("{ERROR}");
                        }
                        catch
                        {
                            sb.Append("{ERROR}");
                        }
                    }
                }
                else
                    sb.Append((input[i]));
            }

            return sb.ToString();
        }

        /// <summary>
        /// In-order walk: left subtree, then the node, then the right subtree. Each child is
        /// reached by casting the node's pointer value back to the node's type and following the
        /// left or right member. A null expression, a zero or non-integral pointer, or a counter
        /// that has reached maxItems ends that branch. Recursion depth follows the tree's height.
        /// </summary>
        public void AppendPointerChain(IExpression treeNode, ref int counter, int maxItems, IExpressionEvaluator eval, string leftRedirect, string rightRedirect, string string_value, List<IExpression> linearList)
        {
            if (treeNode == null || counter >= maxItems)
                return;

            ulong pointer = (treeNode.Value as ExpressionValue.Integral)?.Value ?? 0;
            if (pointer == 0)
                return;

            AppendPointerChain(eval.CreateExpression(string.Format("(({0})0x{1:x})->{2}", treeNode.Type, pointer, leftRedirect), false), ref counter, maxItems, eval, leftRedirect, rightRedirect, string_value, linearList);

            // With "this" present, the node address replaces it; node 0x1000 turns "this->key"
            // into "0x1000->key". Otherwise the value member is read through a cast, as in "((Node
            // *)0x1000)->value".
            Match m = dollarAtRegex.Match(string_value);
            string printedExpression;
            if (m.Success)
                printedExpression = string_value.Substring(0, m.Groups[1].Index) + string.Format("0x{0:x}", pointer) + string_value.Substring(m.Groups[1].Index + m.Groups[1].Length);
            else
                printedExpression = string.Format("(({0})0x{1:x})->{2}", treeNode.Type, pointer, string_value);

            IExpression printedExpressionValue = eval.CreateExpression(printedExpression, true);
            // The counter advances only when the value expression is created. A node whose value
            // fails to build is therefore not counted toward maxItems.
            if(printedExpressionValue != null)
                linearList.Add(new StaticExpressionFilter(printedExpressionValue) { ShortNameOverride = string.Format("[{0}]", counter++) });

            AppendPointerChain(eval.CreateExpression(string.Format("(({0})0x{1:x})->{2}", treeNode.Type, pointer, rightRedirect), false), ref counter, maxItems, eval, leftRedirect, rightRedirect, string_value, linearList);
        }
    }

    //
    // Child provider implementations
    //

    class ChildRangeItems : IChildItem
    {
        readonly IExpressionChildProvider child;
        readonly int numChildren;

        public int ChildCount {get { return numChildren;} }

        public ChildRangeItems(IExpressionChildProvider child, int numChildren)
        {
            this.child = child;
            this.numChildren = numChildren;
        }

        /// <summary>
        /// Returns the number of items added, which may be fewer than numItems. A range that starts
        /// after startPos yields no items.
        /// </summary>
        public int GetChildren(int startPos, int numItems, List<IExpression> items)
        {
            // The provider may return a range that starts before startPos. For example, with
            // startPos 5 and a range starting at 3 with 10 children, shift is 2 and up to 8 items
            // are copied.
            ExpressionChildRange rng = child.QueryChildren(startPos, numItems);
            if (rng?.Children == null)
                return 0;

            if (rng.FirstChildIndex > startPos)
                return 0;

            int shift = startPos - rng.FirstChildIndex;
            int numToFetch = Math.Min(Math.Max(0, rng.Children.Count - shift), numItems);

            items.AddRange(rng.Children.Skip(shift).Take(numToFetch));
            return numToFetch;
        }
    }

    /// <summary>
    /// Builds element expressions lazily and caches them per index. The count is fixed at
    /// construction, and ChildCount reports it.
    /// </summary>
    class ArrayItemsProvider : IChildItem
    {
        readonly NatvisContext ctx;
        readonly IExpression[] cachedItems;
        readonly IExpressionEvaluator eval;
        readonly ItemFormatSpec parts;
        readonly bool isIndirect;

        public ArrayItemsProvider(IExpressionEvaluator eval, NatvisContext ctx, string input, int count, bool isIndirect)
        {
            cachedItems = new IExpression[count];
            this.eval = eval;
            this.ctx = ctx;
            this.isIndirect = isIndirect;
            this.parts = SplitDottedExpression(input);
        }

        public int ChildCount { get { return cachedItems.Length; } }

        public int GetChildren(int startPos, int numItems, List<IExpression> items)
        {
            // Each index adds exactly one entry. CompositeChildProvider keeps the range within
            // ChildCount, which keeps the cache index in bounds.
            for (int i = startPos; i < startPos + numItems; i++)
            {                    
                if (cachedItems[i] == null)
                {
                    IExpression extraVal;
                    if (isIndirect)
                    {
                        // Indirect mode substitutes the index for $i before qualifying; index 3
                        // turns "m_data[$i]" into "m_data[3]". Direct mode qualifies the pointer
                        // and indexes it as "(ptr)[3]".
                        string name = ctx.QualifyExpression(parts.expression.Replace("$i", i.ToString()));
                        extraVal = eval.CreateExpression(parts.ApplyFormat(name), true);
                    }
                    else
                    {
                        string name = ctx.QualifyExpression(parts.expression);
                        extraVal = eval.CreateExpression(parts.ApplyFormat(string.Format("({0})[{1}]", name, i)), true);
                    }
                    if(extraVal != null)
                        cachedItems[i] = new StaticExpressionFilter(extraVal) { ShortNameOverride = string.Format("[{0}]", i )};
                    else
                        cachedItems[i] = new VirtualExpressionNode(string.Format("[{0}]", i), "ERROR", null);
                }

                items.Add(cachedItems[i]);
            }

            return numItems;
        }
    }

    /// <summary>
    /// Contract for one piece of an expanded child list. startPos is relative to the piece.
    /// GetChildren appends to items and returns how many it appended. ChildCount is the fixed size
    /// that CompositeChildProvider uses to place the piece.
    /// </summary>
    interface IChildItem
    {
        int ChildCount { get; }

        int GetChildren(int startPos, int numItems, List<IExpression> items);
    }

    class SingleExpressionItem : IChildItem
    {
        IExpression item;

        public int ChildCount { get { return 1; } }

        public SingleExpressionItem(IExpression item)
        {
            this.item = item;
        }

        /// <summary>
        /// Ignores its arguments. The composite only calls it with index 0 and a count of 1.
        /// </summary>
        public int GetChildren(int startPos, int numItems, List<IExpression> items)
        {
            items.Add(item);
            return 1;
        }
    }

    class ExpressionListItems : IChildItem
    {
        readonly List<IExpression> children;
        public int ChildCount { get { return children.Count; } }

        public ExpressionListItems(List<IExpression> children)
        {
            this.children = children;
        }

        /// <summary>
        /// Indexes the list directly, relying on the caller to keep startPos + numItems within the
        /// list's count.
        /// </summary>
        public int GetChildren(int startPos, int numItems, List<IExpression> items)
        {
            for (int i = 0; i < numItems;i++)
                items.Add(children[startPos + i]);
            return numItems;
        }
    }

    /// <summary>
    /// Follows next pointers lazily and caches the value expressions only as far as requests reach.
    /// cachedCur holds the pointer expression for the next node to visit.
    /// </summary>
    class LinkedListItemsProvider : IChildItem
    {
        IExpressionEvaluator inferiors;
        string firstPtr;
        int size;
        string valueExp;
        string nextExp;
        IExpression cachedCur;
        List<IExpression> cached = new List<IExpression>();

        public int ChildCount { get { return size; } }

        public LinkedListItemsProvider(IExpressionEvaluator inferiors, string headPtr, int size, string valueExp, string nextExp)
        {
            this.inferiors = inferiors;
            this.firstPtr = headPtr;
            this.size = size;
            this.valueExp = valueExp;
            this.nextExp = nextExp;
        }

        public int GetChildren(int startPos, int numItems, List<IExpression> items)
        {
            // The walk starts from the head when nothing has been cached yet, including after
            // earlier calls that produced no items.
            if(cached.Count == 0)
                cachedCur = inferiors.CreateExpression(firstPtr, false);

            if (cachedCur == null)
                return 0;

            // The walk stops at a null expression, a zero or non-integral pointer, or once enough
            // items are cached for this request.
            while (cachedCur != null && cached.Count < startPos + numItems)
            {
                ulong ptr = (cachedCur.Value as ExpressionValue.Integral)?.Value ?? 0;
                if (ptr == 0)
                    break;

                IExpression extraVal = inferiors.CreateExpression(string.Format("(({0})0x{1:x})->{2}", cachedCur.Type, ptr, valueExp), true);
                if(extraVal != null)
                    cached.Add(new StaticExpressionFilter(extraVal) { ShortNameOverride = string.Format("[{0}]", cached.Count)});

                // The next node is read through the current node's own type, cast from its pointer
                // value.
                cachedCur = inferiors.CreateExpression(string.Format("(({0})0x{1:x})->{2}", cachedCur.Type, ptr, nextExp), false);
            }

            // May return fewer items than requested when the list ends before the declared size.
            // The composite pads the shortfall.
            IExpression[] returnedItems = cached.Skip(startPos).Take(numItems).ToArray();
            items.AddRange(returnedItems);
            return returnedItems.Length;
        }
    }

    /// <summary>
    /// Joins IChildItem pieces into a single child sequence in list order.
    /// </summary>
    class CompositeChildProvider : IExpressionChildProvider
    {
        List<IChildItem> linearList;

        public CompositeChildProvider(List<IChildItem> children)
        {
            this.linearList = children;
        }

        public bool ChildrenAvailable { get { return linearList.Count > 0; } }

        /// <summary>
        /// curPos is the global index of the current piece's first child. Pieces entirely before
        /// the window are skipped. Each overlapping piece supplies up to the rest of the window,
        /// and extra items are trimmed while missing ones are padded with "*ERROR*" nodes. For
        /// example, with counts [1,5,1], QueryChildren(2,3) skips the first piece and takes indexes
        /// 1 to 3 of the second, with FirstChildIndex 2.
        /// </summary>
        public ExpressionChildRange QueryChildren(int firstChild, int numChildren)
        {
            int curPos = 0;

            int startPos = firstChild;
            int endPos = firstChild + numChildren;

            bool hasStartIndex = false;

            ExpressionChildRange res = new ExpressionChildRange() { Children = new List<IExpression>() };
            foreach (IChildItem child in linearList)
            {
                if (startPos >= endPos)
                    break;

                if (curPos + child.ChildCount <= startPos)
                {
                    curPos += child.ChildCount;
                    continue;
                }

                if (curPos > startPos)
                    break;

                int startSource = startPos - curPos;
                int numRetrieveFromSource = Math.Min(endPos - startPos, child.ChildCount - startSource);

                if (numRetrieveFromSource > 0 && !hasStartIndex)
                {
                    res.FirstChildIndex = startPos;
                    hasStartIndex = true;
                }

                int numRetrieved = child.GetChildren(startSource, numRetrieveFromSource, res.Children);
                if(numRetrieved > numRetrieveFromSource)
                    res.Children.RemoveRange(res.Children.Count - (numRetrieved - numRetrieveFromSource), numRetrieved - numRetrieveFromSource);
                else
                    while(numRetrieved < numRetrieveFromSource)
                    {
                        res.Children.Add(new VirtualExpressionNode("*ERROR*", "*ERROR*", null));
                        numRetrieved++;
                    }

                startPos += numRetrieved;
                curPos += child.ChildCount;
            }

            return res;
        }

        /// <summary>
        /// Reports the sum of the piece counts without computing any children, so computedChildren
        /// is null.
        /// </summary>
        public int QueryChildrenCount(out ExpressionChildRange computedChildren)
        {
            computedChildren = null;
            return linearList.Sum(x => x.ChildCount);
        }
    }
}
