/*
 * Describes variables by name, type and prefix, parses specs of the form "name [type]" and lists
 * of them joined by '|', and declares the interfaces a property container can implement. Those
 * interfaces expose titles, descriptions, arrays, registries, processors and variable sources.
 * VariableSpec is an immutable value: Parse and ParseList build it, its constructor unescapes
 * quoted names, and ToString rebuilds a display label from its three fields.
 */
using MeldeTia.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

public static partial class VariableModel
{
    public struct VariableSpec
    {
        public readonly string Name;
        public readonly string Type;
        public readonly string Prefix;

        public VariableSpec(string name, string type, string prefix = null)
        {
            // Names that contain a double quote go through KeyValueSplitter.Unescape. All other names,
            // including null, are stored unchanged.
            if (name != null && name.Contains("\""))
                Name = KeyValueSplitter.Unescape(name);
            else
                Name = name;
            Prefix = prefix;
            Type = type;
        }

        /// <summary>
        /// Text before the first '[' becomes the trimmed Name. The rest, stripped of spaces, tabs
        /// and ']' at both ends, becomes Type, so "count [int]" gives Name "count" and Type "int".
        /// Without '[' the whole text is both Name and Type, and Parse always leaves Prefix null.
        /// </summary>
        public static VariableSpec Parse(string text)
        {
            if (text == null)
                return new VariableSpec(null, null, null);

            int index = text.IndexOf('[');
            if (index != -1)
                return new VariableSpec(text.Substring(0, index).Trim(), text.Substring(index + 1).Trim(' ', '\t', ']'), null);

            return new VariableSpec(text, text, null);
        }

        /// <summary>
        /// Parse("count [int]") prints "int (count)", with the null Prefix adding nothing.
        /// Parse("[int]") has an empty Name and prints "int". Parse("count") has Type equal to Name
        /// and prints "count".
        /// </summary>
        public override string ToString()
        {
            if (Type == Name || string.IsNullOrEmpty(Type))
                return Name;
            if (string.IsNullOrEmpty(Name))
                return Type;
            return Type + " (" + Prefix + Name + ")";
        }

        /// <summary>
        /// Each '|'-separated piece goes through Parse, so "a [int]|b" yields two specs, and an
        /// empty piece yields empty Name and Type. A null text throws NullReferenceException at
        /// Split, whereas Parse accepts null.
        /// </summary>
        public static VariableSpec[] ParseList(string text)
        {
            return DataExtensions.ArraySelect<string, VariableSpec>(text.Split('|'), Parse);
        }
    }

    /// <summary>
    /// Any property of a property set; what it holds is told by the interfaces below that it
    /// implements (IDisplayable, IDescribed, IArrayHolder, IRegistry, ...).
    /// </summary>
    public interface IPropertyContainer
    {
    }

    public interface IVariableSource
    {
        IEnumerable<ComponentReference> Modules { get; }
        IEnumerable<KeyValuePair<string, IPropertyContainer>> Registers { get; }
        /// <summary>
        /// When a caller omits create, it defaults to true.
        /// </summary>
        IPropertyContainer GetVariables(string name, bool create = true);
    }

    public interface IResolver
    {
        IProcessor Resolve(IRewriteLogger logger, IRegistry registry);
    }

    public interface IFlagged
    {
        bool IsEnabled { get; }
    }

    /// <summary>
    /// IToken reaches IPropertyContainer both directly and through IDisplayable; the repeat adds no
    /// members.
    /// </summary>
    public interface IToken : IDisplayable, IPropertyContainer
    {
        char Value { get; }
    }

    public interface INamed
    {
        string Label2 { get; set; }
    }

    public interface IDescribed : IPropertyContainer
    {
        string Description { get; set; }

        VariableSpec[] Children { get; }

        VariableSpec Parent { get; }
        bool IsExpandable { get; }
    }

    public interface IProcessor : IRegistry, IPropertyContainer
    {
        /// <summary>
        /// Because lines is passed by ref, an implementation may replace the caller's array itself,
        /// not only its elements.
        /// </summary>
        void Process(ref string[] lines, char separator);
    }

    public interface IRegistry : IPropertyContainer
    {
        IEnumerable<INamed> Entries { get; }
        bool Contains(INamed item);
        INamed Find(INamed item, InsertPosition position, string name);
        string[] Keys { get; }
        void Load(string[] keys);
    }

    /// <summary>
    /// A mutable struct with public fields, so a copy made by assignment changes independently of
    /// the original.
    /// </summary>
    public struct ParsedValue
    {
        public IPropertyContainer Owner;
        public string Name;
        public string Text;
        public char Separator;
        public string Detail;
    }

    /// <summary>
    /// IDescribed already brings in IPropertyContainer, so naming it again here changes nothing.
    /// </summary>
    public interface IToggleable : IDescribed, IPropertyContainer
    {
        bool Enabled { get; set; }
    }

    public interface IRunnable : INamed
    {
        void Run();
    }

    public interface IFormatter : IDisplayable, IPropertyContainer
    {
        string Template { get; }
        string Format(string text);
    }

    public interface IArrayHolder : IPropertyContainer
    {
        string[] Items { get; set; }
        string[] Labels { get; }
    }

    public interface IDisplayable : IPropertyContainer
    {
        string Title { get; set; }
        string Summary { get; }
    }
}
