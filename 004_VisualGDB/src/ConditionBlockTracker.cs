/*
 * Tracks nested IF/ELSEIF/ELSE/ENDIF statements on a stack, where the top entry is the branch
 * currently in effect. Branches of one block share a ConditionalBlock, which collects every branch
 * as it is created.
 */
using System;
using System.Collections.Generic;

public class ConditionBlockTracker
{
    public bool HasOpenBlocks => myEntries.Count > 0;

    public ConditionalEntry[] GetOpenEntries() => myEntries.ToArray();

    /// <summary>
    /// Returns true only when the statement opened a branch. An ELSE or ELSEIF with no open block,
    /// every ENDIF and any other statement return false.
    /// </summary>
    public bool TrackStatement(DefinitionSource def)
    {
        var symbol = def.SimpleName;

        // Matching ignores case, so "If" and "ENDIF" are recognized.
        switch (symbol.ToLower())
        {
            case "if":
                myEntries.Push(new ConditionalEntry(def));
                return true;

            case "else":
            case "elseif":
                if (myEntries.Count > 0)
                {
                    var previous = myEntries.Pop();
                    ConditionalEntry next;
                    // The branch replaces the previous one on the stack but reuses its block. For
                    // example, IF, ELSEIF, ENDIF gives one block with two entries and leaves the
                    // stack empty.
                    if (def.SimpleName.ToLower() == "else")
                        next = new ConditionalEntry(default(DefinitionSource), previous.Block);
                    else
                        next = new ConditionalEntry(def, previous.Block);
                    myEntries.Push(next);
                    return true;
                }
                break;

            case "endif":
                if (myEntries.Count > 0)
                    myEntries.Pop();
                break;

            default:
                return false;
        }
        return false;
    }

    ///Represents a single branch (IF, ELSEIF or ELSE) of a conditional block. The ELSE branch has no statement.
    public class ConditionalEntry
    {
        public readonly DefinitionSource Statement;
        public readonly ConditionalBlock Block;
        /// <summary>
        /// Registering itself here is what fills Block.Entries.
        /// </summary>
        public ConditionalEntry(DefinitionSource statement, ConditionalBlock block = null) { Block = block ?? new ConditionalBlock(); Statement = statement; Block.Entries.Add(this); }
        public override string ToString() { return Statement.ToString(); }
    }

    ///Groups all branches that belong to the same IF...ENDIF block.
    public class ConditionalBlock
    {
        public List<ConditionalEntry> Entries = new List<ConditionalEntry>();
    }

    /// <summary>
    /// Nesting depth equals the stack count.
    /// </summary>
    private Stack<ConditionalEntry> myEntries = new Stack<ConditionalEntry>();
}
