/*
 * Models the kinds of place a breakpoint can point at as nested subclasses of one abstract base: a
 * raw source location with a description, a file path and line, a memory address, a symbol name,
 * or an expression. Code handling a breakpoint target tells these kinds apart by their runtime
 * type.
 */
using VisualGDBExtensibility;
using System.Web.Script.Serialization;

public abstract class BreakpointTarget
{
    protected BreakpointTarget()
    {
    }

    public class SourceLocationTarget : BreakpointTarget
    {
        public readonly RawSourceLocation Location;
        public readonly string Description;

        public SourceLocationTarget(RawSourceLocation location, string description)
        {
            this.Location = location;
            this.Description = description;
        }
    }

    public class FileLineTarget : BreakpointTarget
    {
        public readonly string FilePath;

        public readonly int LineNumber;

        /// <summary>
        /// Only the file-line and address targets carry an enabled flag; the other kinds have none.
        /// </summary>
        public readonly bool IsEnabled;

        public FileLineTarget(string filePath, int lineNumber, bool isEnabled)
        {
            this.FilePath = filePath;
            this.LineNumber = lineNumber;
            this.IsEnabled = isEnabled;
        }
    }

    public class AddressTarget : BreakpointTarget
    {
        public readonly ulong Address;
        public readonly bool IsEnabled;

        public AddressTarget(ulong address, bool isEnabled)
        {
            this.Address = address;
            this.IsEnabled = isEnabled;
        }
    }

    public class SymbolTarget : BreakpointTarget
    {
        /// <summary>
        /// Unlike the readonly fields of the first three targets, Symbol and Expression can be
        /// reassigned after construction.
        /// </summary>
        public string Symbol;

        public SymbolTarget(string symbol)
        {
            this.Symbol = symbol;
        }
    }

    public class ExpressionTarget : BreakpointTarget
    {
        public string Expression;

        public ExpressionTarget(string expression)
        {
            this.Expression = expression;
        }
    }
}
