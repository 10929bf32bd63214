/*
 * Describes one configurable command-line option. ApplyAttribute fills its fields from name/value
 * attribute pairs. ConfigureEntries then derives the selectable values from a list of key/label
 * filters, and GetEffectiveType reports the type the option is shown as. The nested ClassReference
 * adds a prefix or pre-token and a ReferenceBase binding that is chosen in ConfigureEntries, so
 * its attributes must be applied before ConfigureEntries, and ConfigureEntries must run before
 * GetEffectiveType relies on Binding. FilePathOption and ClassReference treat values that start
 * with '@' as non-literal, and OptionType lists the kinds an option can take.
 */
using MeldeTia.Tools;
using ZalmeZa.CodeModel;
using Dravidor.PropertyEngine;
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.IO;

public abstract partial class CommandOption
{
    public string Name;
    public string Syntax;
    public int Priority;
    public string Help;
    public string Summary;
    /// <summary>
    /// Stays '\0' unless a 'separator' attribute that reduces to exactly one character is applied.
    /// </summary>
    public char Separator;
    public TargetBacktraceEntry Origin;

    /// <summary>
    /// Unspecified lets GetEffectiveType infer the type from Values instead of using an explicit
    /// one.
    /// </summary>
    public OptionType Type = OptionType.Unspecified;

    public VariableModel.VariableSpec[] Values;

    public IDescriptorMapper ValueProvider;
    public bool IsHidden;
    public bool IsCodeSense;

    public virtual bool IsLiteral => true;

    /// <summary>
    /// When no type was given, the option counts as Enum if Values has entries and as String
    /// otherwise; an explicit Type is returned unchanged.
    /// </summary>
    public virtual OptionType GetEffectiveType()
    {
        if (Type == OptionType.Unspecified)
        {
            if (!Values.IsNullOrEmpty())
                return OptionType.Enum;
            return OptionType.String;
        }

        return Type;
    }

    /// <summary>
    /// Returns true when the name is recognized and, for type and separator, the value is accepted;
    /// false tells the caller the pair was not consumed. Recognized names with an unusable value,
    /// such as a non-numeric priority, still return true and leave the field untouched.
    /// </summary>
    public virtual bool ApplyAttribute(string name, string value)
    {
        switch (name)
        {
            case "type":
                // Any type value that begins with enum lands here. For 'enum: a b' the
                // four-character tag is cut off and the leading colon and whitespace are trimmed,
                // so ParseList receives 'a b'.
                if (value.StartsWith("enum"))
                {
                    Type = OptionType.Enum;
                    Values = VariableModel.VariableSpec.ParseList(value.Substring(4).TrimStart(':', ' ', '\t'));
                }
                else
                {
                    switch (value)
                    {
                        case "dirlist":
                            Type = OptionType.DirList;
                            break;
                        case "filelist":
                            Type = OptionType.FileList;
                            break;
                        case "bool":
                            Type = OptionType.Bool;
                            break;
                        case "int":
                            Type = OptionType.Int;
                            break;
                        case "dir":
                            Type = OptionType.Dir;
                            break;
                        case "file":
                            Type = OptionType.File;
                            break;
                        case "list":
                            Type = OptionType.List;
                            break;
                        case "string":
                            Type = OptionType.String;
                            break;
                        // A 'warning' option is an enum whose choices come later from the
                        // provider, in ClassReference.ConfigureEntries, rather than from a list in
                        // the attribute.
                        case "warning":
                            Type = OptionType.Enum;
                            ValueProvider = BSPCommandLineInfo.DefaultSyntaxCheck;
                            break;
                        default:
                            return false;
                    }
                }
                return true;
            case "help":
                Help = value;
                return true;
            case "priority":
                if (int.TryParse(value, out int v))
                    Priority = v;
                return true;
            case "hidden":
                // The comparison ignores case; any other value leaves IsHidden as it was rather
                // than clearing it.
                if (value.ToLower() == "true")
                    IsHidden = true;
                return true;
            case "separator":
                // Surrounding single or double quotes are stripped first, so a quoted comma gives
                // ','; an empty or multi-character result is rejected.
                value = value.Trim('\'', '"');
                if (value.Length != 1)
                    return false;
                Separator = value[0];
                return true;
            case "codesense":
                if (value.ToLower() == "true")
                    IsCodeSense = true;
                return true;
        }

        return false;
    }

    public virtual void ConfigureEntries(List<KeyValuePair<string, string>> filters)
    {

    }

    public override string ToString()
    {
        return Name;
    }

    public class MultiValueOption : CommandOption
    {
        public string Label;
        public string[] Items;
    }

    public class FilePathOption : CommandOption
    {
        public string Path;
        /// <summary>
        /// A null Path compares as null, not false, so it counts as non-literal, just like an
        /// '@'-prefixed path.
        /// </summary>
        public override bool IsLiteral => Path?.StartsWith("@") == false;
    }

    public partial class ClassReference : CommandOption
    {
        public string Value;

        public override bool IsLiteral => Value?.StartsWith("@") == false;

        /// <summary>
        /// Picks Prefix, or PreToken plus a trailing space when Prefix is empty, and returns null
        /// if neither is set. With stripPrefix false, the chosen text must begin with '-' or an
        /// exception is thrown, and that first character is removed: Prefix '-I' gives 'I', while
        /// stripPrefix true gives '-I'.
        /// </summary>
        public string GetSwitchName(bool stripPrefix)
        {
            string prefix = null;
            if (!string.IsNullOrEmpty(Prefix))
                prefix = Prefix;
            else if (!string.IsNullOrEmpty(PreToken))
                prefix = PreToken + " ";

            if (prefix != null && !stripPrefix)
            {
                if (prefix[0] != '-')
                    throw new Exception($"{prefix} does not start with '-'");
                prefix = prefix.Substring(1);
            }

            return prefix;
        }

        /// <summary>
        /// Consumes prefix and pretoken itself and passes every other attribute to the base
        /// handler.
        /// </summary>
        public override bool ApplyAttribute(string name, string value)
        {
            switch (name)
            {
                case "prefix":
                    Prefix = value;
                    return true;
                case "pretoken":
                    PreToken = value;
                    return true;
                default:
                    return base.ApplyAttribute(name, value);
            }
        }

        /// <summary>
        /// Chooses Binding and, for filtered options, Values according to how many filters there
        /// are. Prefix and PreToken are tested against null here, so an empty string still counts
        /// as set.
        /// </summary>
        public override void ConfigureEntries(List<KeyValuePair<string, string>> filters)
        {
            base.ConfigureEntries(filters);
            if (filters.Count == 0)
            {
                // With no filters, an option with no prefix or pre-token binds as a plain string.
                // With either one, the raw Type must be a path, string or list kind, and an
                // Unspecified type throws.
                if (Prefix == null && PreToken == null)
                    Binding = new ReferenceBase.StringBinding();
                else
                    switch (Type)
                    {
                        case OptionType.Dir:
                        case OptionType.DirList:
                        case OptionType.File:
                        case OptionType.FileList:
                        case OptionType.String:
                        case OptionType.List:
                            Binding = new ReferenceBase.ListBinding(Prefix, PreToken);
                            break;
                        default:
                            throw new Exception("Properties with prefixes/pretokens must explicitly specify type");
                    }
                return;
            }

            if (filters.Count == 1)
            {
                // A single filter is a yes/no switch whose key may hold both states separated by
                // '/'. The filter's own value is not used in this branch.
                if (Prefix != null || PreToken != null)
                    throw new Exception("Bool filters cannot specify a prefix/pre-token");
                var kv = filters[0];
                string k = kv.Key;
                var pair = KeyValueSplitter.SplitAtNearestSeparator(k, '/', k, null);
                if (pair.Value == null)
                {
                    // With a provider, such as the one set by type 'warning', the choices come
                    // from FindCodes on the key instead of a yes/no pair.
                    if (ValueProvider != null)
                    {
                        Binding = new ReferenceBase.TypedReference(Prefix, PreToken);
                        Values = ValueProvider.FindCodes(pair.Key);
                        return;
                    }

                    // A leading '!' inverts the switch: for '!-nostdlib', Yes maps to an empty
                    // value and No maps to '-nostdlib'.
                    if (pair.Key.StartsWith("!"))
                    {
                        Binding = new ReferenceBase.NamedReference(null, pair.Key.TrimStart('!'));
                        Values = new[] { new VariableModel.VariableSpec("", "Yes", null), new VariableModel.VariableSpec(pair.Key.TrimStart('!'), "No", null) };
                        return;
                    }

                    // For a plain key, Yes emits the key and No emits nothing.
                    Binding = new ReferenceBase.NamedReference(pair.Key, null);
                    Values = new[] { new VariableModel.VariableSpec(pair.Key, "Yes", null), new VariableModel.VariableSpec("", "No", null) };
                    return;
                }

                // When both parts are present, each state emits its own text and neither is empty.
                Binding = new ReferenceBase.NamedReference(pair.Key, pair.Value);
                Values = new[] { new VariableModel.VariableSpec(pair.Key, "Yes", null), new VariableModel.VariableSpec(pair.Value, "No", null) };
                return;
            }

            // Two or more filters form an enumeration: each key becomes Prefix + key, labelled by
            // its value, or by the key when the value is null. With Prefix '-O' and filters ('0',
            // null) and ('2', 'Fast'), the values are '-O0' labelled '0' and '-O2' labelled
            // 'Fast'.
            Binding = new ReferenceBase.TypedReference(Prefix, PreToken);
            Values = filters.ArraySelect(i => new VariableModel.VariableSpec(Prefix + i.Key, i.Value ?? i.Key, null));
        }

        /// <summary>
        /// Fills in what this reference left open from another one. Binding is replaced only when
        /// it is the default StringBinding, and Prefix and PreToken are copied together only when
        /// neither is set here.
        /// </summary>
        public void MergeFrom(ClassReference other)
        {
            if (Binding is ReferenceBase.StringBinding)
                Binding = other.Binding;
            if (Prefix == null && PreToken == null)
            {
                Prefix = other.Prefix;
                PreToken = other.PreToken;
            }
        }

        /// <summary>
        /// An untyped reference takes its type from Binding, so Binding must already have been set
        /// by ConfigureEntries or MergeFrom.
        /// </summary>
        public override OptionType GetEffectiveType()
        {
            if (Type == OptionType.Unspecified)
                return Binding.Kind;
            return base.GetEffectiveType();
        }

        public abstract partial class ReferenceBase
        {
            /// <summary>
            /// The type this binding implies, used by ClassReference.GetEffectiveType when no type
            /// attribute was given.
            /// </summary>
            public abstract OptionType Kind
            {
                get;
            }

            public class ListBinding : ReferenceBase
            {
                public readonly string Prefix;
                public readonly string PreToken;

                public override OptionType Kind => OptionType.List;

                public ListBinding(string prefix, string preToken)
                {
                    Prefix = prefix;
                    PreToken = preToken;
                }
            }

            public class StringBinding : ReferenceBase
            {
                public override OptionType Kind => OptionType.String;
            }
        }

        private string Prefix;
        private string PreToken;
        public ReferenceBase Binding;
    }

    public enum OptionType
    {
        /// <summary>
        /// Unspecified is 0, the enum's default value, and means the type is still to be inferred.
        /// </summary>
        Unspecified = 0,
        DirList = 1,
        Enum = 2,
        FileList = 3,
        Bool = 4,
        Int = 5,
        Dir = 6,
        List = 7,
        File = 8,
        String = 9,
    }
}
