using System.Globalization;
using VisualGDBExtensibility;

/// <summary>
/// Where the IDE asked a breakpoint to be bound (PendingBreakpoint.CreateLocation makes one from
/// the request); DebugSessionWrapper.CreateBreakpoint turns it into a GDB location.
/// </summary>
public abstract class BindLocation
{
	/// <summary>
	/// The location as GDB's -break-insert (or -break-watch for data) takes it.
	/// </summary>
	public abstract string ToGDBLocation();

	public override string ToString() => ToGDBLocation();

	/// <summary>
	/// A line in a source file; FileName is the path as the IDE named it.
	/// </summary>
	public class SourceLineLocation : BindLocation
	{
		public readonly RawSourceLocation Location;
		public readonly string FileName;

		public SourceLineLocation(RawSourceLocation location, string fileName)
		{
			Location = location;
			FileName = fileName;
		}

		public override string ToGDBLocation() => string.Format(CultureInfo.InvariantCulture, "\"{0}\":{1}", Location.File.Path.Replace('\\', '/'), Location.OneBasedLine);
	}

	/// <summary>
	/// A function, or a line counted from its first line.
	/// </summary>
	public class FunctionLocation : BindLocation
	{
		public readonly string Function;
		public readonly int LineOffset;
		public readonly bool IsQualified;

		public FunctionLocation(string function, int lineOffset, bool isQualified)
		{
			Function = function;
			LineOffset = lineOffset;
			IsQualified = isQualified;
		}

		public override string ToGDBLocation()
		{
			string function = IsQualified ? "-qualified " + Function : Function;
			return LineOffset == 0 ? function : string.Format(CultureInfo.InvariantCulture, "{0}:+{1}", function, LineOffset);
		}
	}

	/// <summary>
	/// A code address from one of the engine's memory contexts.
	/// </summary>
	public class CodeAddressLocation : BindLocation
	{
		public readonly ulong Address;
		public readonly bool IsValid;

		public CodeAddressLocation(ulong address, bool isValid)
		{
			Address = address;
			IsValid = isValid;
		}

		public override string ToGDBLocation() => string.Format(CultureInfo.InvariantCulture, "*0x{0:x}", Address);
	}

	/// <summary>
	/// A location expression typed by the user ("*0x8000", "main", "file.c:12").
	/// </summary>
	public class ExpressionLocation : BindLocation
	{
		public readonly string Expression;

		public ExpressionLocation(string expression)
		{
			Expression = expression;
		}

		public override string ToGDBLocation() => Expression;
	}

	/// <summary>
	/// A data breakpoint: GDB watches the expression for writes.
	/// </summary>
	public class DataAddressLocation : BindLocation
	{
		public readonly string Expression;

		public DataAddressLocation(string expression)
		{
			Expression = expression;
		}

		public override string ToGDBLocation() => Expression;
	}
}
