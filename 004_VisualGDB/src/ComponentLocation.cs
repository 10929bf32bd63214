using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using BSPEngine;
using Dravidor.PropertyEngine;
using MeldeTia.Tools;

/// <summary>
/// The target definitions of one directory, layered over those of a parent set (a project's custom
/// directory over the kind's definitions over the base ones). A definition tells how targets made
/// by one build-script command are edited: it is the XML form of its Descriptor (one *.xml file a
/// definition), whose statement rules and property rules are the text files it names, read by
/// StatementDefinitionParser and PropertyTreeParser with the target's keywords. A definition of
/// this set hides one of the parent set for the same command.
/// </summary>
public class ComponentLocation
{
    public readonly string Directory;
    readonly Diagnostics2.DiagnosticLog _Log;
    readonly ComponentLocation _Parent;

    Dictionary<string, Definition> _DefinitionsByCommand;
    Dictionary<string, DateTime> _LoadedFiles;

    internal ComponentLocation(string directory, Diagnostics2.DiagnosticLog log, ComponentLocation parent)
    {
        Directory = directory;
        _Log = log;
        _Parent = parent;
        Reload();
    }

    /// <summary>
    /// The definitions, the rule files they read and the directory listing are what they were
    /// when loaded (in this set and in the parent sets).
    /// </summary>
    public bool IsUpToDate()
    {
        if (_Parent != null && !_Parent.IsUpToDate())
            return false;

        var files = ListDescriptorFiles();
        if (files.Length != _LoadedFiles.Keys.Count(f => f.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase)))
            return false;

        foreach (var kv in _LoadedFiles)
        {
            if (!File.Exists(kv.Key) || File.GetLastWriteTimeUtc(kv.Key) != kv.Value)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Reads the definitions of this set again (and of the parent sets that changed). A
    /// definition that fails to load is logged and left out.
    /// </summary>
    public void Reload()
    {
        if (_Parent != null && !_Parent.IsUpToDate())
            _Parent.Reload();

        var definitions = new Dictionary<string, Definition>(StringComparer.InvariantCultureIgnoreCase);
        var loadedFiles = new Dictionary<string, DateTime>(StringComparer.InvariantCultureIgnoreCase);
        foreach (var file in ListDescriptorFiles())
        {
            try
            {
                loadedFiles[file] = File.GetLastWriteTimeUtc(file);
                var descriptor = XmlTools.LoadObject<Descriptor>(file);
                var definition = new Definition(this, Path.GetDirectoryName(file), descriptor);
                foreach (var command in descriptor.Commands.EnsureNotNull())
                    definitions[command] = definition;
            }
            catch (Exception ex)
            {
                _Log?.Error(ex, "failed to load the target definition " + file);
            }
        }

        _DefinitionsByCommand = definitions;
        _LoadedFiles = loadedFiles;
    }

    string[] ListDescriptorFiles()
    {
        if (Directory == null || !System.IO.Directory.Exists(Directory))
            return new string[0];
        return System.IO.Directory.GetFiles(Directory, "*.xml").OrderBy(f => f, StringComparer.InvariantCultureIgnoreCase).ToArray();
    }

    /// <summary>
    /// The definition for targets that the given build-script command makes (this set first, then
    /// the parent sets), or null.
    /// </summary>
    public Definition FindDefinition(string command)
    {
        if (command == null)
            return null;
        if (_DefinitionsByCommand.TryGetValue(command, out var definition))
            return definition;
        return _Parent?.FindDefinition(command);
    }

    /// <summary>
    /// A rule file named by a definition: under the definition's directory, else under the
    /// directories of the parent sets (a custom definition may use the base rules).
    /// </summary>
    internal string LocateRuleFile(string baseDirectory, string name)
    {
        if (Path.IsPathRooted(name))
            return name;
        string path = Path.Combine(baseDirectory, name);
        if (File.Exists(path))
            return path;
        for (var set = _Parent; set != null; set = set._Parent)
        {
            path = Path.Combine(set.Directory, name);
            if (File.Exists(path))
                return path;
        }
        throw new FileNotFoundException("Missing target definition rules: " + name);
    }

    internal void OnRuleFileRead(string path)
    {
        _LoadedFiles[path] = File.GetLastWriteTimeUtc(path);
    }

    /// <summary>
    /// What a definition file holds.
    /// </summary>
    [XmlRoot("TargetDefinition")]
    public class Descriptor
    {
        /// <summary>
        /// The definition's name, shown as the target's layout rule.
        /// </summary>
        public string Name;

        /// <summary>
        /// The build-script commands (such as add_executable) whose targets the definition
        /// describes.
        /// </summary>
        public string[] Commands;

        /// <summary>
        /// The statement rules (StatementDefinitionParser's text), relative to the definition.
        /// </summary>
        public string StatementRules;

        /// <summary>
        /// The target's property rules (PropertyTreeParser's text), relative to the definition.
        /// </summary>
        public string PropertyRules;

        /// <summary>
        /// The property rules of one source file of the target; null when files have no
        /// properties of their own.
        /// </summary>
        public string SingleFileTemplate;

        /// <summary>
        /// The name that the statements name the target by, when it is not the target's own.
        /// </summary>
        public string NameOverride;

        [XmlElement("NameRegex")]
        public string NameRegexText;

        /// <summary>
        /// Variables of the statement rules; {target} in a value is the target's name.
        /// </summary>
        public PropertyDictionary.KeyValue[] Variables;

        /// <summary>
        /// The properties that list the target's references (libraries it links).
        /// </summary>
        public string[] ReferenceProperties;

        /// <summary>
        /// The statements ("Label(arguments)") that take the target's references.
        /// </summary>
        [XmlElement("ReferenceStatement")]
        public string[] ReferenceStatementTexts;

        /// <summary>
        /// The first group of a match is the name that the statements name the target by.
        /// </summary>
        [XmlIgnore]
        public Regex NameRegex;

        [XmlIgnore]
        public CommandOption.MultiValueOption[] ReferenceStatements;
    }

    public class Definition
    {
        public readonly Descriptor Descriptor;
        readonly ComponentLocation _Set;
        readonly string _Directory;

        readonly Dictionary<string, StatementRouter<CMakeStatement, BuildRequest>> _Routers = new Dictionary<string, StatementRouter<CMakeStatement, BuildRequest>>();

        internal Definition(ComponentLocation set, string directory, Descriptor descriptor)
        {
            _Set = set;
            _Directory = directory;
            Descriptor = descriptor;
            if (!string.IsNullOrEmpty(descriptor.NameRegexText))
                descriptor.NameRegex = new Regex(descriptor.NameRegexText);
            descriptor.ReferenceStatements = descriptor.ReferenceStatementTexts?.Select(PropertyTreeParser.ParseHeader).Where(s => s != null).ToArray();
        }

        public string Name => Descriptor.Name;

        string ReadRules(string name)
        {
            string path = _Set.LocateRuleFile(_Directory, name);
            string text = File.ReadAllText(path);
            _Set.OnRuleFileRead(path);
            return text;
        }

        /// <summary>
        /// The statement rules for a target with the given keywords (EXECUTABLE, GCC, ...); the
        /// table made for a set of keywords is kept when cached is set.
        /// </summary>
        public StatementRouter<CMakeStatement, BuildRequest> GetStatementRouter(HashSet<string> keywords, bool cached)
        {
            if (Descriptor.StatementRules == null)
                return null;

            string key = string.Join(" ", keywords.OrderBy(k => k));
            if (cached && _Routers.TryGetValue(key, out var router))
                return router;

            router = StatementDefinitionParser.CreateStatementTable(ReadRules(Descriptor.StatementRules), new PassThroughVariableResolver(), keywords);
            if (cached)
                _Routers[key] = router;
            return router;
        }

        /// <summary>
        /// The property rules of the target (entry is null) or of one of its source files.
        /// </summary>
        public PropertyDescriptorSet GetParseResult(HashSet<string> keywords, ComponentEntry entry)
        {
            string rules = entry == null ? Descriptor.PropertyRules : Descriptor.SingleFileTemplate;
            if (rules == null)
                return null;
            return new PropertyTreeParser(keywords, new PassThroughVariableResolver(), false).ParseText(ReadRules(rules));
        }
    }
}
