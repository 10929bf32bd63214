using System.Collections.Generic;
using System.Linq;

/// <summary>
/// One CMake statement: its command name and its entries (the names and values between the
/// parentheses), as ConditionBlockTracker and BspFlagsBuilder.ParseDefinition read them
/// </summary>
public class DefinitionSource
{
    public string SimpleName;
    public List<DefinitionEntry> Entries = new List<DefinitionEntry>();

    public override string ToString() => SimpleName + "(" + string.Join(" ", Entries.Select(e => e.Text)) + ")";

    public class DefinitionEntry
    {
        public string Text;

        /// <summary>
        /// True for a value (a quoted argument), false for a name
        /// </summary>
        public bool IsValue;
    }
}
