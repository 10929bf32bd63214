/*
 * Turns component types into JSON function-calling tool schemas by reflection, then routes an
 * incoming call by its function name to code that runs it. A registered component contributes one
 * tool for each of its qualifying string-returning methods, with the arguments read before the
 * call and the context instance passed in front of them. A registered factory contributes a single
 * tool for its whole type: the public fields become the arguments, and they are written onto a
 * freshly created instance. Toolsets are cached in the registry, and their schemas are built once,
 * when the toolset is constructed. Each registrar keeps a composite resolver that asks its
 * resolvers in the order they were added, and the first non-null result wins.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JSONObject = ZalmeZa.FileFormats.JSONObject;
using Dictionary = ZalmeZa.FileFormats.JSONObject.Dictionary;
using List = ZalmeZa.FileFormats.JSONObject.List;

public class ToolRegistry
{
    /// <summary>
    /// This cache is filled lazily by GetMethodToolset, so the reflection scan runs once per
    /// (context type, implementing type) pair and is reused by every registrar of this registry.
    /// </summary>
    private readonly Dictionary<TargetKey, MethodToolset> methodToolsets = new Dictionary<TargetKey, MethodToolset>();
    /// <summary>
    /// Keyed by the forwarder type alone, because a field toolset is built without reference to any
    /// context type.
    /// </summary>
    private readonly Dictionary<Type, FieldToolset> fieldToolsets = new Dictionary<Type, FieldToolset>();

    /// <summary>
    /// These are the only CLR types the scanners accept. An unsupported parameter drops its whole
    /// method tool, while an unsupported field is skipped on its own.
    /// </summary>
    enum ParameterKind
    {
        String = 0,
        Integer = 1,
        Long = 2,
        Boolean = 3,
        Double = 4,
        Enum = 5
    }

    /// <summary>
    /// A value-type key that compares member-wise on both types, so two keys built from the same
    /// pair of types find the same cached toolset.
    /// </summary>
    struct TargetKey : IEquatable<TargetKey>
    {
        public TargetKey(Type contextType, Type implementing) { ContextType = contextType; ImplementingType = implementing; }
        public Type ContextType { [CodeMarker] get; set; }
        public Type ImplementingType { [CodeMarker] get; set; }

        [CodeMarker]
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("TargetKey");
            sb.Append(" { ");
            // PrintMembers always returns true, so the text always has the form "TargetKey {
            // ContextType = X, ImplementingType = Y }".
            if (PrintMembers(sb)) sb.Append(' ');
            sb.Append('}');
            return sb.ToString();
        }

        [CodeMarker]
        bool PrintMembers(System.Text.StringBuilder builder)
        {
            builder.Append("ContextType = ");
            builder.Append(ContextType);

            builder.Append(", ImplementingType = ");
            builder.Append(ImplementingType);
            return true;
        }


        public static bool operator !=(TargetKey left, TargetKey right) => !(left == right);

        public static bool operator ==(TargetKey left, TargetKey right) => left.Equals(right);

        [CodeMarker]
        public override int GetHashCode()
        {
            // Only the first hash is multiplied, so swapping the two types generally gives a
            // different hash.
            return EqualityComparer<Type>.Default.GetHashCode(ContextType) * -1521134295 + EqualityComparer<Type>.Default.GetHashCode(ImplementingType);
        }

        [CodeMarker]
        public override bool Equals(object obj)
        {
            // A null or any boxed value that is not a TargetKey compares unequal.
            return obj is TargetKey && Equals((TargetKey)obj);
        }

        [CodeMarker]
        public bool Equals(TargetKey other)
        {
            return EqualityComparer<Type>.Default.Equals(ContextType, other.ContextType) &&
                   EqualityComparer<Type>.Default.Equals(ImplementingType, other.ImplementingType);
        }

        [CodeMarker]
        public void Deconstruct(out Type contextType, out Type implementing)
        {
            contextType = ContextType;
            implementing = ImplementingType;
        }
    }

    /// <summary>
    /// Describes one tool parameter after the context argument, with enough data both to emit its
    /// schema and to read its value from the call arguments.
    /// </summary>
    sealed class ToolParameter
    {
        public readonly string ParameterName;
        public readonly ParameterKind Kind;
        public readonly bool Required;
        public readonly Type EnumType;
        public readonly string Description;

        public ToolParameter(string name, ParameterKind kind, bool required, Type enumType = null, string description = null)
        {
            ParameterName = name; Kind = kind; Required = required; EnumType = enumType; Description = description;
        }

        public Dictionary ToJsonSchema()
        {
            var fn = new Dictionary();
            // Enum names are lowercased in the schema, and ReadValue matches them
            // case-insensitively. For example, an enum member Red is advertised as "red", and
            // "red" maps back to Red.
            if (Kind == ParameterKind.Enum)
            {
                fn["type"] = "string";
                string[] all = Enum.GetNames(EnumType);
                fn["enum"] = new List(all.Select(m => (JSONObject)new JSONObject.String() { Value = m.ToLowerInvariant() }).ToList());
            }
            else
            {
                // Integer and Long both map to "integer", and any kind not tested here falls
                // through to "string".
                fn["type"] = Kind == ParameterKind.Boolean ? "boolean"
                    : Kind == ParameterKind.Double ? "number"
                    : Kind == ParameterKind.Integer || Kind == ParameterKind.Long ? "integer"
                    : "string";
            }

            if (Description != null)
                fn["description"] = Description;
            return fn;
        }

        /// <summary>
        /// Returns a value of the kind's CLR type or the kind's default. A null dictionary, a
        /// missing key, or a JSON node of the wrong type all fall back to that default; for
        /// example, a Boolean given a string yields false.
        /// </summary>
        public object ReadValue(Dictionary args)
        {
            if (args == null)
                return GetDefaultValue();

            JSONObject v = args.TryLookupValue(ParameterName);
            if (v == null)
                return GetDefaultValue();

            if (Kind == ParameterKind.Enum)
            {
                // A non-string JSON node is matched by its ToString text. A name that matches no
                // member yields the enum default.
                string name = (v as JSONObject.String)?.Value ?? v?.ToString();
                if (name != null)
                {
                    foreach (string n in Enum.GetNames(EnumType))
                        if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                            return Enum.Parse(EnumType, n);
                }

                return GetDefaultValue();
            }

            switch (Kind)
            {
                case ParameterKind.Boolean: return (v as JSONObject.Bool)?.Value ?? false;
                case ParameterKind.Integer: return (int)((v as JSONObject.Int)?.Value ?? 0L);
                case ParameterKind.Long: return (v as JSONObject.Int)?.Value ?? 0L;
                // A JSON float or a JSON integer is accepted here, and anything else gives 0.0.
                case ParameterKind.Double: return (v as JSONObject.Float)?.Value ?? (v as JSONObject.Int)?.Value ?? 0.0;
                // A String-kind value that is not a JSON string is passed on as the node's
                // ToString text.
                default: return (v as JSONObject.String)?.Value ?? v?.ToString();
            }
        }

        /// <summary>
        /// The enum default is the first value in Enum.GetValues order, which is sorted by
        /// underlying value rather than by declaration order. An enum with no members makes
        /// GetValue(0) throw.
        /// </summary>
        private object GetDefaultValue()
        {
            if (Kind == ParameterKind.Enum)
                return Enum.GetValues(EnumType).GetValue(0);
            switch (Kind)
            {
                case ParameterKind.Boolean: return false;
                case ParameterKind.Integer: return 0;
                case ParameterKind.Long: return 0L;
                case ParameterKind.Double: return 0.0;
                default: return null;
            }
        }
    }

    // One CLR method per tool function. First parameter is always the context instance.
    sealed class MethodTool
    {
        public readonly string Name;
        public readonly MethodInfo Method;
        public readonly ToolParameter[] Parameters;
        public readonly string Description;

        public MethodTool(string name, MethodInfo method, ToolParameter[] parameters, string description)
        {
            Name = name; Method = method; Parameters = parameters; Description = description;
        }

        /// <summary>
        /// The arguments sit under "function.arguments" and arrive either as a dictionary or as a
        /// JSON-encoded string that is parsed here. All values are read now, when the call is
        /// resolved, and not later in Process.
        /// </summary>
        public IContextHandler<TContext> CreateInvoker<TContext>(IComponent<TContext> target, ComponentContext contextArgs)
        {
            var jsonArgs = contextArgs.Data?.TryLookupByPath("function.arguments");

            Dictionary dict = jsonArgs as Dictionary;
            JSONObject.String s1 = jsonArgs as JSONObject.String;
            if (s1 != null)
                dict = JsonReader.ParseDocument(s1.Value) as Dictionary;

            // A parameterless tool needs no arguments at all. Any other tool throws if the
            // arguments are absent or do not parse to a dictionary.
            if (dict == null && Parameters.Length > 0)
                throw new Exception("Tool arguments should be a dictionary");

            List<object> values = new List<object>();
            for (int i = 0; i < Parameters.Length; ++i)
            {
                ToolParameter p = Parameters[i];
                object v = p.ReadValue(dict);
                // Index i + 1 skips the context parameter. A float parameter receives the double
                // narrowed with Convert.ToSingle, because Invoke needs the boxed type to match the
                // parameter type.
                values.Add(Method.GetParameters()[i + 1].ParameterType == typeof(float) ? Convert.ToSingle(v) : v);
            }

            return new MethodInvoker<TContext>(target, Method, values.ToArray(), contextArgs);
        }

        /// <summary>
        /// Produces {"type":"function","function":{"name","description","parameters":{...}}}. For
        /// example, Add(ctx, int a, int b = 0) lists both a and b as properties but only a under
        /// "required".
        /// </summary>
        public Dictionary ToJsonSchema()
        {
            Dictionary fn = new Dictionary();
            fn["name"] = Name;

            if (Description != null)
                fn["description"] = Description;

            Dictionary parameters = new Dictionary();
            parameters["type"] = "object";

            Dictionary properties = new Dictionary();
            List<JSONObject> required = new List<JSONObject>();

            for (int i = 0; i < Parameters.Length; ++i)
            {
                ToolParameter p = Parameters[i];
                properties[p.ParameterName] = p.ToJsonSchema();
                if (p.Required)
                    required.Add(new JSONObject.String() { Value = p.ParameterName });
            }

            parameters["properties"] = properties;
            // "required" is omitted entirely when no parameter is required, rather than emitted as
            // an empty list.
            if (required.Count > 0)
                parameters["required"] = new List(required);

            // Declares that the call may carry no keys other than the listed properties.
            parameters["additionalProperties"] = false;

            fn["parameters"] = parameters;
            Dictionary tool = new Dictionary();
            tool["type"] = "function";
            tool["function"] = fn;
            return tool;
        }
    }

    /// <summary>
    /// Describes a whole type as one tool, with its settable fields serving as the tool's
    /// arguments.
    /// </summary>
    sealed class TypeTool
    {
        public readonly string Name;
        public readonly Type ClassType;
        public readonly FieldTool[] Fields;
        public readonly string Description;

        public TypeTool(string name, Type inputType, FieldTool[] properties, string description)
        {
            Name = name; ClassType = inputType; Fields = properties; Description = description;
        }

        /// <summary>
        /// Unlike CreateInvoker, this does not throw when the arguments are absent or unparsable:
        /// every field then receives its kind default.
        /// </summary>
        public IContextSource<TContext> CreateTarget<TContext>(ComponentContext context, Func<ComponentContext, object> creator)
        {
            var jsonArgs = context.Data?.TryLookupByPath("function.arguments");

            Dictionary obj = jsonArgs as Dictionary;
            JSONObject.String s = jsonArgs as JSONObject.String;
            if (s != null)
                obj = JsonReader.ParseDocument(s.Value) as Dictionary;

            // The creator's result is cast to ContextForwarder<TContext>, so any other object
            // makes this cast throw.
            ContextForwarder<TContext> input = (ContextForwarder<TContext>)creator(context);
            for (int i = 0; i < Fields.Length; ++i)
            {
                FieldTool p = Fields[i];
                // Every listed field is written even when its key is missing. A value the creator
                // set on a schema field is therefore replaced by the parsed value or the kind
                // default.
                p.SetFieldValue(input, obj);
            }

            return input;
        }

        /// <summary>
        /// Produces the same JSON shape as MethodTool.ToJsonSchema: here fn is the outer wrapper
        /// and tool is the inner function object.
        /// </summary>
        public Dictionary ToJsonSchema()
        {
            Dictionary fn = new Dictionary();
            fn["type"] = "function";
            Dictionary tool = new Dictionary();
            tool["name"] = Name;

            if (Description != null)
                tool["description"] = Description;

            Dictionary parameters = new Dictionary();
            parameters["type"] = "object";

            Dictionary properties = new Dictionary();
            List<JSONObject> required = new List<JSONObject>();

            for (int i = 0; i < Fields.Length; ++i)
            {
                FieldTool p = Fields[i];
                properties[p.FieldName] = p.ToJsonSchema();
                if (p.Required)
                    required.Add(new JSONObject.String() { Value = p.FieldName });
            }

            parameters["properties"] = properties;
            if (required.Count > 0)
                parameters["required"] = new List(required);

            parameters["additionalProperties"] = false;

            tool["parameters"] = parameters;
            fn["function"] = tool;
            return fn;
        }
    }

    /// <summary>
    /// One settable public field exposed as a tool argument, parsed by the same rules as a method
    /// parameter.
    /// </summary>
    sealed class FieldTool
    {
        public readonly string FieldName;
        public readonly ParameterKind Kind;
        public readonly bool Required;
        public readonly Type EnumType;
        public readonly string Description;

        private readonly FieldInfo field;

        public FieldTool(FieldInfo field, ParameterKind kind, string description)
        {
            this.field = field;
            FieldName = field.Name;
            Kind = kind;
            // Value-type fields such as int, bool, double or an enum are marked required. A string
            // field is a class and so is optional; for example, int Count is required while string
            // Label is not.
            Required = !field.FieldType.IsClass && !field.FieldType.IsGenericType;
            // EnumType is non-null only for enum fields, and it is read only when Kind is Enum.
            EnumType = field.FieldType.IsEnum ? field.FieldType : null;
            Description = description;
        }

        public void SetFieldValue(object target, Dictionary args)
        {
            object v = ReadValue(args);
            // The boxed value must match the field type exactly: an int, long, bool, enum or
            // string goes straight in, while the double read for a float field is narrowed first.
            field.SetValue(target, field.FieldType == typeof(float) ? Convert.ToSingle(v) : v);
        }

        public Dictionary ToJsonSchema()
        {
            var fn = new Dictionary();
            if (Kind == ParameterKind.Enum)
            {
                fn["type"] = "string";
                string[] all = Enum.GetNames(EnumType);
                fn["enum"] = new List(all.Select(m => (JSONObject)new JSONObject.String() { Value = m.ToLowerInvariant() }).ToList());
            }
            else
            {
                fn["type"] = Kind == ParameterKind.Boolean ? "boolean"
                    : Kind == ParameterKind.Double ? "number"
                    : Kind == ParameterKind.Integer || Kind == ParameterKind.Long ? "integer"
                    : "string";
            }

            if (Description != null)
                fn["description"] = Description;
            return fn;
        }

        private object ReadValue(Dictionary args)
        {
            if (args == null)
                return GetDefaultValue();

            JSONObject v = args.TryLookupValue(FieldName);
            if (v == null)
                return GetDefaultValue();

            if (Kind == ParameterKind.Enum)
            {
                string name = (v as JSONObject.String)?.Value ?? v?.ToString();
                if (name != null)
                {
                    foreach (string n in Enum.GetNames(EnumType))
                        if (string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
                            return Enum.Parse(EnumType, n);
                }

                return GetDefaultValue();
            }

            switch (Kind)
            {
                case ParameterKind.Boolean: return (v as JSONObject.Bool)?.Value ?? false;
                case ParameterKind.Integer: return (int)((v as JSONObject.Int)?.Value ?? 0L);
                case ParameterKind.Long: return (v as JSONObject.Int)?.Value ?? 0L;
                case ParameterKind.Double: return (v as JSONObject.Float)?.Value ?? (v as JSONObject.Int)?.Value ?? 0.0;
                default: return (v as JSONObject.String)?.Value ?? v?.ToString();
            }
        }

        private object GetDefaultValue()
        {
            if (Kind == ParameterKind.Enum)
                return Enum.GetValues(EnumType).GetValue(0);
            switch (Kind)
            {
                case ParameterKind.Boolean: return false;
                case ParameterKind.Integer: return 0;
                case ParameterKind.Long: return 0L;
                case ParameterKind.Double: return 0.0;
                default: return null;
            }
        }
    }

    /// <summary>
    /// Holds arguments already parsed from JSON and runs the method once a context instance is
    /// supplied. The result or the error text is written into the originating ComponentContext.
    /// </summary>
    sealed class MethodInvoker<TContext> : IContextHandler<TContext>, IContextSource<TContext>
    {
        private readonly IComponent<TContext> target;
        private readonly MethodInfo method;
        private readonly object[] arguments;
        private readonly ComponentContext context;

        public ComponentContext Source => context;
        public MethodInvoker(IComponent<TContext> target, MethodInfo m, object[] args, ComponentContext context)
        { this.target = target; method = m; arguments = args; this.context = context; }
        public void Process(TContext contextInstance)
        {
            // Builds a fresh array on each call with the context in slot 0, so the stored
            // arguments are never modified and Process can be repeated.
            object[] a = new object[arguments.Length + 1];
            a[0] = contextInstance;
            Array.Copy(arguments, 0, a, 1, arguments.Length);
            // The cast to string holds because CollectTools keeps only methods returning string.
            // Any exception is turned into response text, its message wrapped in triple asterisks,
            // instead of propagating to the caller.
            try { context.Response = (string)method.Invoke(target, a); }
            catch (Exception e) { context.Response = "***" + e.Message + "***"; }
        }
    }

    /// <summary>
    /// Built once per type pair. The tools and their schemas are computed in the constructor, and
    /// the same schema array is shared by every resolver created from this toolset.
    /// </summary>
    sealed class MethodToolset
    {
        public readonly Type ContextType;
        public readonly Type ImplementingType;
        private readonly MethodTool[] tools;
        private readonly Dictionary[] schemas;

        public MethodToolset(Type inputType, Type implementing)
        {
            ContextType = inputType; ImplementingType = implementing;
            tools = CollectTools();
            // The schemas array has the same order as the tools array.
            schemas = tools.Select(p => p.ToJsonSchema()).ToArray();
        }

        private static ParameterKind? GetKind(Type t)
        {
            if (t == typeof(string)) return ParameterKind.String;
            if (t == typeof(int)) return ParameterKind.Integer;
            if (t == typeof(long)) return ParameterKind.Long;
            if (t == typeof(bool)) return ParameterKind.Boolean;
            // float parameters are described as "number" but are read as double; CreateInvoker
            // then narrows the double to float.
            if (t == typeof(double) || t == typeof(float)) return ParameterKind.Double;
            if (t.IsEnum) return ParameterKind.Enum;
            return null;
        }

        /// <summary>
        /// Returns the name unchanged, so tool names keep the CLR method's casing.
        /// </summary>
        private static string GetToolName(string pascal)
        {
            return pascal;
        }

        private static string GetPrefix(ICustomAttributeProvider member)
        {
            // The Instrument attribute's prefix, when non-empty, becomes a prefix joined with an
            // underscore; a null or empty value adds nothing.
            object attrObj = member.GetCustomAttributes(typeof(InstrumentAttribute), false)?.FirstOrDefault();
            string raw = ((InstrumentAttribute)attrObj)?.Prefix;
            if (!string.IsNullOrEmpty(raw))
                return raw + "_";
            return raw ?? "";
        }

        /// <summary>
        /// The first SymbolName attribute's Name supplies the description, and a member without one
        /// has a null description that is left out of the schema.
        /// </summary>
        private static string GetDescription(ICustomAttributeProvider member)
        {
            object[] attrs = member.GetCustomAttributes(typeof(SymbolNameAttribute), false);
            if (attrs == null || attrs.Length == 0) return null;
            return ((SymbolNameAttribute)attrs[0]).Name;
        }

        /// <summary>
        /// A method becomes a tool only if it is public, an instance method, returns string, is not
        /// declared by object, and takes the context type first. Every later parameter must have a
        /// supported kind, or the whole method is skipped.
        /// </summary>
        private MethodTool[] CollectTools()
        {
            string implPrefix = GetPrefix(ImplementingType);
            List<MethodTool> tools = new List<MethodTool>();

            MethodInfo[] methods = ImplementingType.GetMethods(BindingFlags.Instance | BindingFlags.Public);
            for (int mi = 0; mi < methods.Length; ++mi)
            {
                MethodInfo m = methods[mi];
                if (m.ReturnType != typeof(string))
                    continue;
                if (m.DeclaringType == typeof(object))
                    continue;

                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length < 1)
                    continue;
                // The first parameter must be exactly the context type; a method that takes a base
                // class or an interface of it is not picked.
                if (ps[0].ParameterType != ContextType)
                    continue;

                string methodPrefix = GetPrefix(m);
                string methodName = GetToolName(m.Name);
                // Example: an Instrument prefix "math" on the type, none on the method, and a method Add
                // give the tool name "math_Add".
                string name = implPrefix + methodPrefix + methodName;
                string description = GetDescription(m);
                List<ToolParameter> parameters = new List<ToolParameter>();

                bool skip = false;
                for (int pi = 1; pi < ps.Length; ++pi)
                {
                    ParameterInfo param = ps[pi];
                    ParameterKind? kind = GetKind(param.ParameterType);
                    if (kind == null) { skip = true; break; }
                    // An optional parameter that is missing from the call receives the kind
                    // default, not its declared default. For example, an absent int limit = 10 is
                    // passed as 0.
                    bool req = !param.IsOptional;
                    string pd = GetDescription(param);
                    parameters.Add(new ToolParameter(param.Name, kind.Value, req, param.ParameterType.IsEnum ? param.ParameterType : null, pd));
                }

                if (skip) continue;

                tools.Add(new MethodTool(name, m, parameters.ToArray(), description));
            }

            return tools.ToArray();
        }

        /// <summary>
        /// Binds this toolset's tools to one component instance, and each call yields a new
        /// resolver.
        /// </summary>
        public IContextSource2<TContext> CreateResolver<TContext>(IComponent<TContext> target)
        {
            return new MethodToolResolver<TContext>(target, tools, schemas);
        }

        sealed class MethodToolResolver<TContext> : IContextSource2<TContext>
        {
            private readonly IComponent<TContext> target;
            private readonly Dictionary<string, MethodTool> toolsByName;
            private readonly Dictionary[] schemas;

            public Dictionary[] Dictionaries => schemas;
            public MethodToolResolver(IComponent<TContext> target, MethodTool[] tools, Dictionary[] schemas)
            {
                this.target = target; this.schemas = schemas;
                // Lookup ignores case, so "math_add" finds "math_Add". Overloads or names that
                // differ only in case collapse into one entry, with the later tool in GetMethods
                // order replacing the earlier.
                toolsByName = new Dictionary<string, MethodTool>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0; i < tools.Length; ++i)
                    toolsByName[tools[i].Name] = tools[i];
            }

            /// <summary>
            /// Returning null means "not handled here", which lets CompositeResolver try the next
            /// resolver.
            /// </summary>
            public IContextSource<TContext> CreateContext(ComponentContext context)
            {
                if (context.FunctionName == null)
                    return null;

                MethodTool tool;
                if (!toolsByName.TryGetValue(context.FunctionName, out tool))
                    return null;

                return tool.CreateInvoker(target, context);
            }
        }
    }

    /// <summary>
    /// A toolset that always holds exactly one tool, so its schema array has a single element.
    /// </summary>
    sealed class FieldToolset
    {
        public readonly Type ClassType;
        private readonly TypeTool tool;
        private readonly Dictionary[] schemas;

        public FieldToolset(Type inputType)
        {
            ClassType = inputType;
            tool = CreateTool();
            schemas = new Dictionary[] { tool.ToJsonSchema() };
        }

        private static ParameterKind? GetKind(Type t)
        {
            if (t == typeof(string)) return ParameterKind.String;
            if (t == typeof(int)) return ParameterKind.Integer;
            if (t == typeof(long)) return ParameterKind.Long;
            if (t == typeof(bool)) return ParameterKind.Boolean;
            if (t == typeof(double) || t == typeof(float)) return ParameterKind.Double;
            if (t.IsEnum) return ParameterKind.Enum;
            return null;
        }

        private static string GetPrefix(ICustomAttributeProvider member)
        {
            object attrObj = member.GetCustomAttributes(typeof(InstrumentAttribute), false)?.FirstOrDefault();
            string raw = ((InstrumentAttribute)attrObj)?.Prefix;
            if (!string.IsNullOrEmpty(raw))
                return raw + "_";
            return raw ?? "";
        }

        private static string GetDescription(ICustomAttributeProvider member)
        {
            object[] attrs = member.GetCustomAttributes(typeof(SymbolNameAttribute), false);
            if (attrs == null || attrs.Length == 0) return null;
            return ((SymbolNameAttribute)attrs[0]).Name;
        }

        private TypeTool CreateTool()
        {
            // The tool name is the type's prefix plus the type's simple name, without its
            // namespace. For example, a type Move with prefix "ui" is exposed as "ui_Move". Fields
            // carry no prefix of their own.
            string implPrefix = GetPrefix(ClassType);
            Type implType = ClassType;
            string typeName = implType.Name;
            string name = implPrefix + typeName;
            string description = GetDescription(ClassType);
            List<FieldTool> properties = new List<FieldTool>();

            // Only public instance fields are considered, and properties are not. Readonly fields
            // and fields of unsupported type are skipped one by one, without dropping the tool.
            FieldInfo[] fields = implType.GetFields(BindingFlags.Instance | BindingFlags.Public);
            for (int fi = 0; fi < fields.Length; ++fi)
            {
                FieldInfo field = fields[fi];
                if (field.IsInitOnly) continue;
                ParameterKind? kind = GetKind(field.FieldType);
                if (kind == null)
                    continue;
                string pd = GetDescription(field);
                properties.Add(new FieldTool(field, kind.Value, pd));
            }

            return new TypeTool(name, ClassType, properties.ToArray(), description);
        }

        public IContextSource2<TContext> CreateResolver<TContext>(Func<ComponentContext, object> creator)
        {
            return new FieldToolResolver<TContext>(tool, schemas, creator);
        }

        sealed class FieldToolResolver<TContext> : IContextSource2<TContext>
        {
            private readonly TypeTool tool;
            private readonly Dictionary[] schemas;
            private readonly Func<ComponentContext, object> creator;

            public Dictionary[] Dictionaries => schemas;
            public FieldToolResolver(TypeTool desc, Dictionary[] schemas, Func<ComponentContext, object> fn)
            {
                tool = desc; this.schemas = schemas; creator = fn;
            }

            /// <summary>
            /// The function name is compared with the single tool name, ignoring case.
            /// </summary>
            public IContextSource<TContext> CreateContext(ComponentContext context)
            {
                if (context.FunctionName == null)
                    return null;

                if (!string.Equals(context.FunctionName, tool.Name, StringComparison.OrdinalIgnoreCase))
                    return null;

                return tool.CreateTarget<TContext>(context, creator);
            }
        }
    }

    /// <summary>
    /// Creates the toolset on first request and caches it, so later calls with the same pair reuse
    /// the same tools and schemas.
    /// </summary>
    private MethodToolset GetMethodToolset(Type contextType, Type implementingType)
    {
        TargetKey key = new TargetKey(contextType, implementingType);
        MethodToolset val;
        if (!methodToolsets.TryGetValue(key, out val))
        {
            val = new MethodToolset(contextType, implementingType);
            methodToolsets[key] = val;
        }

        return val;
    }

    private FieldToolset GetFieldToolset(Type classType)
    {
        FieldToolset val;
        if (!fieldToolsets.TryGetValue(classType, out val))
        {
            val = new FieldToolset(classType);
            fieldToolsets[classType] = val;
        }

        return val;
    }

    /// <summary>
    /// Each call returns a new registrar with its own empty root. All registrars share this
    /// registry's toolset caches.
    /// </summary>
    [ProvidesChunk]
    public IComponentHost<TContext> CreateRegistrar<TContext>()
    {
        return new ToolRegistrar<TContext>(this);
    }

    /// <summary>
    /// Chains resolvers in the order they were added, so when two components expose the same tool
    /// name, the one added first handles the call.
    /// </summary>
    private sealed class CompositeResolver<TContext> : IContextSource2<TContext>
    {
        private readonly List<IContextSource2<TContext>> resolvers = new List<IContextSource2<TContext>>();

        /// <summary>
        /// Concatenates every resolver's schemas on each read, so a new array is built every time
        /// the property is accessed.
        /// </summary>
        public Dictionary[] Dictionaries => resolvers.SelectMany(r => r.Dictionaries).ToArray();

        public void Add(IContextSource2<TContext> one) { resolvers.Add(one); }

        public IContextSource<TContext> CreateContext(ComponentContext context)
        {
            for (int i = 0; i < resolvers.Count; i++)
            {
                IContextSource<TContext> result = resolvers[i].CreateContext(context);
                if (result != null)
                    return result;
            }

            return null;
        }
    }

    private sealed class ToolRegistrar<TContext> : IComponentHost<TContext>
    {
        private readonly CompositeResolver<TContext> root = new CompositeResolver<TContext>();
        private readonly ToolRegistry registry;

        public ToolRegistrar(ToolRegistry registry)
        {
            this.registry = registry;
        }

        [ProvidesChunk]
        public void AddComponent<Ty>(Ty transform) where Ty : class, IComponent<TContext>
        {
            // The scan uses the static type Ty, not the runtime type of transform. If Ty is a base
            // type, only the public methods visible on Ty become tools.
            MethodToolset val = registry.GetMethodToolset(typeof(TContext), typeof(Ty));
            IContextSource2<TContext> rule = val.CreateResolver<TContext>(transform);
            root.Add(rule);
        }

        [ProvidesChunk]
        public void AddFactory<Ty>(Func<ComponentContext, Ty> creator) where Ty : ContextForwarder<TContext>
        {
            FieldToolset val = registry.GetFieldToolset(typeof(Ty));
            // Wraps the typed factory so the toolset can call it as a function returning object.
            // Registration adds a resolver; the factory itself runs only when a matching call
            // arrives.
            IContextSource2<TContext> rule = val.CreateResolver<TContext>((ComponentContext ctx) => creator(ctx));
            root.Add(rule);
        }

        /// <summary>
        /// Returns the live composite, so components added after this call are still seen through
        /// it.
        /// </summary>
        public IContextSource2<TContext> GetRoot() { return root; }
    }
}
