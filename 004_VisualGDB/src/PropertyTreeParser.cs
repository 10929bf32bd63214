/*
 * Parses an indented text description of properties into a PropertyDescriptorSet. Lines with none
 * of the separators ':', '->' or '=' build a stack of names. The first separator line after them
 * starts a run of property definitions, which ParseProperties consumes. The first two stacked
 * names form the group name, and any deeper names form a summary that is copied onto each
 * property. Each PropertyGroup2 merges definitions that share a Syntax key, and groups are emitted
 * in the order they were first seen.
 */
using Dravidor;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using MeldeTia.Tools;

public class PropertyTreeParser : ParserBase
{
	public PropertyDescriptorSet ParseText(string source)
	{
		if (source == null)
			return null;
		var groups = new List<PropertyGroup2>();
		var groupsByName = new Dictionary<string, PropertyGroup2>();
		var lines = b(source);
		var names = new List<string>();

		for (int i = 0; i < lines.Length; i++)
			if (lines[i].c.StartsWith("%"))
			{
				m("Invalid directive", lines[i].b);
			}
			else if (!HasSeparator(lines[i].c))
			{
				// names keeps one entry per level of a. When a line skips levels, each missing
				// level is filled with "Unknown" after the message is passed to m. For example, a
				// of 2 with one stacked name adds "Unknown" and then the line.
				while (lines[i].a > names.Count)
				{
					m("Inconsistent name indentation", lines[i].b);
					names.Add("Unknown");
				}

				// A smaller a drops the deeper names before pushing, so a of 0 leaves just this
				// line's text.
				if (lines[i].a < names.Count)
					names.RemoveRange(lines[i].a, names.Count - lines[i].a);

				names.Add(lines[i].c);
            }
			else
			{
                var properties = ParseProperties(lines, ref i);
                // With names [Core, Debug, Flags, Extra], the group is "Core\Debug" and the
                // summary is "Flags->Extra".
                var groupName = string.Join("\\", names.Take(2).ToArray());
                var summary = string.Join("->", names.Skip(2).ToArray());
                PropertyGroup2 group;

                if (!groupsByName.TryGetValue(groupName, out group))
                {
                    group = new PropertyGroup2(groupName);
                    groupsByName[groupName] = group;
                    groups.Add(group);
                }

                foreach (var p in properties)
                {
                    if (summary != "")
                        p.Summary = summary;

                    group.AddDefinition(p);
                }

                // ParseProperties leaves i on the first line it did not consume, and stepping back
                // cancels the loop's increment so that line is examined next.
                i--;
            }

        var location = new Dravidor.PropertyEngine.TargetBacktraceEntry{RawFilePath = source};
        location.LineNumber = 0;
        return new PropertyDescriptorSet(location, groups.ArraySelect(g => g.ToGroupData()), h.ToArray(), new InputSource[] { InputSource.d(source) });
    }

	/// <summary>
	/// The match is greedy: "Level[opt]" gives name "Level" and syntax "opt", while "a[b][c]" gives
	/// "a[b]" and "c".
	/// </summary>
	Regex nameRegex = new Regex("(.*)\\[(.*)\\]");
    readonly string[] separators = { ":", "->", "=" };
    public PropertyTreeParser(HashSet<string> names, BSPEngine.IVariableExpander host, bool option = false) : base(names, host, option)
    {
    }
    bool HasSeparator(string text)
    {
	    foreach (var separator in separators)
	    {
            if (text.Contains(separator))
                return true;
        }

        return false;
    }
	/// <summary>
	/// Turns text such as "Level (O0 O1 O2)" into Label "Level" and Items [O0, O1, O2]. Returns
	/// null unless the text is an identifier followed by a parenthesised, space-separated list.
	/// </summary>
	public static CommandOption.MultiValueOption ParseHeader(string text)
	{
        var match = headerRegex.Match(text);

        if (!match.Success)
            return null;

        var description = new CommandOption.MultiValueOption();
        description.Label = match.Groups[1].Value.Trim();
        description.Items = match.Groups[2].Value.Trim().Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

        return description;
	}

	List<CommandOption> ParseProperties(SourceLine[] lines, ref int index)
	{
        var list = new List<CommandOption>();

        if (index >= lines.Length)
            return list;

	    // The first line's a sets the run's level. A later line with a smaller a ends the run, and
	    // deeper lines belong to the property above them.
	    var indent = lines[index].a;

	    while (index < lines.Length)
	    {
            if (lines[index].a < indent)
                break;

            int separatorIndex = -1;
            string separator = null;

            // The separator that occurs earliest in the line wins, so "A -> B=C" splits at "->"
            // with the value "B=C".
            for (int i = 0; i < separators.Length; i++)
            {
                var position = lines[index].c.IndexOf(separators[i]);

                if (position != -1)
                {
                    if (separatorIndex == -1 || position < separatorIndex)
                    {
                        separatorIndex = position;
                        separator = separators[i];
                    }
                }
            }

            // This can only happen after the first line, because ParseText calls this method on a
            // line that has a separator. index is not advanced here, so ParseText re-reads this
            // line as a name.
            if (separator == null)
            {
                m("Invalid property definition style", lines[index].b);
                return list;
            }

            var name = lines[index].c.Substring(0, separatorIndex).Trim();
            var definition = lines[index].c.Substring(separatorIndex + separator.Length).Trim();
            CommandOption p;

            switch (separator)
            {
                // ':' declares a new property through a header. A malformed header skips its line
                // and ends the run.
                case ":":
                    p = ParseHeader(definition);
                    if (p == null)
                    {
                        m("Invalid new property definition", lines[index].b);
                        index++;
                        return list;
                    }

                    break;
                case "=":
                    p = new CommandOption.FilePathOption { Path = definition };
                    break;
                case "->":
                    p = new CommandOption.ClassReference { Value = definition };
                    break;
                default:
                    throw new NotImplementedException("Unsupported separator: " + separator);
            }

            var match = nameRegex.Match(name);

            if (match.Success)
            {
                p.Name = match.Groups[1].Value.Trim();
                p.Syntax = match.Groups[2].Value.Trim();
            }
            else
            {
                p.Name = name;
                // Without brackets, the syntax is derived from the name, so "Debug level" becomes
                // "Debug_level".
                p.Syntax = MakeIdentifier(name);
            }

            p.Origin = lines[index].b;
            var entries = new List<KeyValuePair<string, string>>();
            var attributeIndent = lines[index].a + 1;

            index++;

            // Deeper lines are attributes. Lines at most one past the property line's a are split
            // at '=' and applied through ApplyAttribute. Still deeper lines are split at ':' and
            // collected for ConfigureEntries.
            while (index < lines.Length && lines[index].a > indent)
            {
                if (lines[index].a > attributeIndent)
                {
                    var entry = ParserBase.c(lines[index].c, ':', lines[index].c);
                    entries.Add(entry);
                }
                else
                {
                    var entry = ParserBase.c(lines[index].c, '=');

                    // Null parts are passed as empty strings. An attribute that ApplyAttribute
                    // rejects goes to m with its key and value, and parsing continues.
                    if (!p.ApplyAttribute(entry.Key ?? "", entry.Value ?? ""))
                    {
                        var key = entry.Key;
                        var value = entry.Value;
                        var message = "Unsupported property attribute: " + key + " = " + value;
                        m(message, lines[index].b);
                    }
                }

                index++;
            }

            // A failure in ConfigureEntries is passed to m with the property's Origin, and the
            // property is still added.
            try
            {
                p.ConfigureEntries(entries);
            }
            catch (Exception ex)
            {
                m(ex.Message, p.Origin);
            }

            index--;
            list.Add(p);
            index++;
        }
	    
        return list;
	}

	string MakeIdentifier(string ss)
	{
		var chars = ss.ToCharArray();

		for (int i = 0; i < chars.Length; i++)
		{
            if (chars[i] != '.' && chars[i] != '_' && !char.IsLetterOrDigit(chars[i]))
                chars[i] = '_';
		}

        return new string(chars);
	}

    static Regex headerRegex = new Regex("^[ \t]*([0-9a-zA-Z_]+)[ \t]*\\((.*)\\)[ \t]*$");

    class PropertyGroup2
    {
        readonly string name;
        readonly List<CommandOption> definitions = new List<CommandOption>();
        Dictionary<string, int> indices = new Dictionary<string, int>();

        public PropertyGroup2(string name)
        {
            this.name = name;
        }
        /// <summary>
        /// A repeated key replaces the earlier definition in its original position. The new
        /// definition inherits Summary, Type, Values and Help wherever it leaves them unset.
        /// </summary>
        public void AddDefinition(CommandOption p)
        {
            var key = p.Syntax ?? p.Name;
            int pos;

            if ((key != null) && indices.TryGetValue(key, out pos))
            {
                var existing = definitions[pos];

                // For example, "Debug_level" repeated after "Debug level[Debug_level]" keeps the
                // name "Debug level".
                if (p.Name == p.Syntax)
                    p.Name = existing.Name;

                if (p.Summary == null)
                    p.Summary = existing.Summary;

                if (p.Type == 0)
                    p.Type = existing.Type;

                if (p.Values == null)
                    p.Values = existing.Values;

                if (p.Help == null)
                    p.Help = existing.Help;


                if ((p is CommandOption.ClassReference reference) && (existing is CommandOption.ClassReference existingReference))
                    reference.MergeFrom(existingReference);

                this.definitions[pos] = p;
            }
            else
            {
                // Only a non-null Syntax is indexed, so a definition keyed by its Name alone is
                // never merged with later ones.
                if (p.Syntax != null)
                    indices[p.Syntax] = definitions.Count;

                this.definitions.Add(p);
            }
        }

        public PropertyGroupDefinition ToGroupData()
        {
            return new PropertyGroupDefinition(name == "@internal" ? null : name, definitions.ToArray());
        }
    }
}
